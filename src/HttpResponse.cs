using System.Collections.Generic;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        // Antwort einer JALDELIA-Anfrage über JaldeLiaRequest: der Antworttext und das gelesene JSON
        // (null, wenn die Antwort kein JSON war).
        private sealed class HttpResponse
        {
            public string Body = "";
            public JsonNode Json;
        }

        // Ein Knoten der JSON-Antwort: Has(...) prüft ein Feld, der Indexer liefert den Unterknoten.
        // NodeText(...) gibt den Wert eines Knotens als Text zurück.
        private sealed class JsonNode
        {
            public readonly object Value;

            public JsonNode(object value)
            {
                Value = value;
            }

            public bool Has(string key)
            {
                Dictionary<string, object> fields = Value as Dictionary<string, object>;
                return fields != null && fields.ContainsKey(key) && fields[key] != null;
            }

            public JsonNode this[string key]
            {
                get
                {
                    Dictionary<string, object> fields = Value as Dictionary<string, object>;
                    object child;
                    return new JsonNode(fields != null && fields.TryGetValue(key, out child) ? child : null);
                }
            }
        }
    }
}
