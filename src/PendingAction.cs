using System;

namespace OblaVan
{
    // Antwort auf einen Auftrag an einen Ziel-PC (Steuerkanal der Geräteeinstellungen).
    internal sealed class PendingAction
    {
        public string Type = "";
        public string Session = "";
        public bool Ok;
        public DateTime ReceivedUtc;
    }
}
