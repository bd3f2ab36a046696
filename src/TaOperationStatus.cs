namespace OblaVan
{
    // Status eines TA-Neustarts, wie ihn der Relay unter /api/tankautomat/restart/status meldet.
    internal sealed class TaOperationStatus
    {
        public string Event = "";
        public string Message = "";
        public string Progress = "";
        public bool Found;
    }
}
