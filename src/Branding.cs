namespace OblaVan
{
    // Produktnamen der Markenoberfläche (RemoteForm.Theme.cs).
    internal static class Branding
    {
        public const string AppTitle = "JaldeLia";
        public const string Product = "JaldeLia";
        public const string SupportNote = "JaldeLia Support";
    }
}
