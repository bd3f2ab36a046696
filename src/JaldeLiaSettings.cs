using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace OblaVan
{
    // Die systemweiten Support-Zugangsdaten, die der Dienst mit JALDELIA Support teilt
    // (dieselben Schlüssel, die SaveSettings/AddModeSettings schreiben).
    internal sealed class JaldeLiaSettings
    {
        public string SupportDeviceId { get; private set; }
        public string SupportAccessPassword { get; private set; }

        public static JaldeLiaSettings Load()
        {
            byte[] clear;
            string error;
            if (!JaldeLiaMachineSettings.TryLoad(out clear, out error)) throw new InvalidOperationException(error);
            Dictionary<string, object> values = new JavaScriptSerializer { MaxJsonLength = 8388608 }.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(clear));
            if (values == null) throw new InvalidOperationException("Die systemweiten Einstellungen sind leer.");
            return new JaldeLiaSettings
            {
                SupportDeviceId = Value(values, "supportDeviceId"),
                SupportAccessPassword = Value(values, "supportAccessPassword")
            };
        }

        private static string Value(Dictionary<string, object> values, string key)
        {
            object value;
            return values.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }
    }
}
