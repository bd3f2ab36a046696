using System;

namespace OblaVan
{
    // Hilfen für die Gerätegruppen des Einstellungsdialogs (RemoteForm.TechnicianSettings.cs).
    internal static class RemoteGroupHelpers
    {
        // Sammelgruppe der Gerätekarten für Geräte ohne eigene Gruppe; sie ist keine anlegbare Gruppe.
        public const string NoGroupName = "Computer ohne Gruppe";

        public static bool IsReservedNoGroup(string groupName)
        {
            return string.Equals((groupName ?? "").Trim(), NoGroupName, StringComparison.CurrentCultureIgnoreCase);
        }

        public static bool StartsWithIgnoreCase(string value, string prefix)
        {
            return (value ?? "").StartsWith(prefix ?? "", StringComparison.OrdinalIgnoreCase);
        }
    }
}
