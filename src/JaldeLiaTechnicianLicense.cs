using System;
using System.Windows.Forms;

namespace OblaVan
{
    public sealed partial class RemoteForm : Form
    {
        // Lizenzprüfung der Fernwartung beim Programmstart: Ohne gültige Firmenlizenz (Firmenname und
        // vollständiger Firmen-Public-Hash) startet die Technikeransicht nicht.
        private static class JaldeLiaTechnicianLicense
        {
            internal static bool CheckAtStartup(RemoteForm owner, string version)
            {
                if (owner == null || owner.IsDisposed) return false;
                if (HasValidLicense(owner)) return true;
                owner.ShowModernMessage("Firmenlizenz erforderlich", "JaldeLia Fernwartung v" + version + " ist nur mit einer gültigen Firmenlizenz nutzbar. Bitte im folgenden Dialog Firmenname und Firmen-Public-Hash (P-Hash) hinterlegen.", true);
                owner.OpenTechnicianLicenseSettings();
                if (HasValidLicense(owner)) return true;
                owner.ShowModernMessage("Keine gültige Firmenlizenz", "Ohne gültige Firmenlizenz kann JaldeLia Fernwartung nicht gestartet werden. Das Programm wird beendet.", true);
                return false;
            }

            private static bool HasValidLicense(RemoteForm owner)
            {
                string hash = (owner.technicianCompanyHash ?? "").Trim().ToLowerInvariant();
                string company = (owner.technicianCompanyName ?? "").Trim();
                return IsHash(hash) && company.Length > 0 && !string.Equals(company, "Keine Firmenlizenz", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
