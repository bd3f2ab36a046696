namespace OblaVan
{
    // Ein Gerät, wie es die Fernwartung an den JALDELIA-Katalog meldet (catalog-sync, devices[]).
    internal sealed class NativeDevice
    {
        public string Id = "";
        public string Name = "";
        public string Type = "";
        public string Detail = "";
        public string Status = "";
        public string Product = "";
        public string Serial = "";
        public string Hardware = "";
        public string Port = "";
    }
}
