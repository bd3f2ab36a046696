namespace OblaVan
{
    // Überwachter Dienst oder überwachte Aufgabe, die direkt neu gestartet werden kann.
    internal sealed class DirectRestartTarget
    {
        public string Name = "";
        public string Kind = "";
        public string Display = "";

        public override string ToString()
        {
            return Display;
        }
    }
}
