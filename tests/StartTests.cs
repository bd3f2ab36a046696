using System.Linq;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    [Collection("ui")]
    public class StartTests
    {
        [Fact]
        public void A1_TechnicianProgramBuildsItsShell()
        {
            RemoteForm form = Ui.NewForm(false);
            try
            {
                string[] navigation = Ui.Run(() => Dialogs.AllControls(form).Select(c => c.Text.Trim()).ToArray());
                foreach (string item in new[] { "Verbinden", "Bekannte Geräte", "Screenshots", "Videos", "Start-Screenshots", "Techniker-Log", "JALDELIA Web", "Einstellungen" })
                    Assert.Contains(navigation, text => text.EndsWith(item));
                Assert.StartsWith("JaldeLia Fernwartung", Ui.Run(() => form.Text));
                Assert.False(Priv.Get<bool>(form, "supportMode"));
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void A2_SupportProgramShowsItsIdAndPassword()
        {
            RemoteForm form = Ui.NewForm(true);
            try
            {
                Assert.StartsWith("JaldeLia Support", Ui.Run(() => form.Text));
                string id = Ui.Run(() => Priv.Get<TextBox>(form, "supportDeviceIdBox").Text);
                string password = Ui.Run(() => Priv.Get<TextBox>(form, "supportPasswordBox").Text);
                Assert.Matches("^CT-[0-9]{3}-[0-9]{3}-[0-9]{3}$", id);
                Assert.True(password.Length >= 8);
                string[] buttons = Ui.Run(() => Dialogs.AllControls(form).OfType<Button>().Select(b => b.Text).ToArray());
                foreach (string label in new[] { "Kopieren", "Neu", "Datei", "Ordner", "Downloads", "Logs" })
                    Assert.Contains(label, buttons);
            }
            finally { Ui.Close(form); }
        }

        [Fact]
        public void A3_SettingsComeBackAtTheNextStart()
        {
            RemoteForm first = Ui.NewForm(true);
            string id;
            try
            {
                id = Ui.Run(() => Priv.Get<TextBox>(first, "supportDeviceIdBox").Text);
                Ui.Run(() =>
                {
                    Priv.Get<TextBox>(first, "relay").Text = "ws://127.0.0.1:8780/ws";
                    Priv.Get<TextBox>(first, "deviceName").Text = "Kasse 2";
                    Priv.Call(first, "SaveSettings");
                });
            }
            finally { Ui.Close(first); }
            RemoteForm second = Ui.NewForm(true);
            try
            {
                Assert.Equal("ws://127.0.0.1:8780/ws", Ui.Run(() => Priv.Get<TextBox>(second, "relay").Text));
                Assert.Equal("Kasse 2", Ui.Run(() => Priv.Get<TextBox>(second, "deviceName").Text));
                Assert.Equal(id, Ui.Run(() => Priv.Get<TextBox>(second, "supportDeviceIdBox").Text));
            }
            finally { Ui.Close(second); }
        }

        [Fact]
        public void A5_TechnicianLicenceCheckStopsTheStartWithoutLicence()
        {
            Dialogs.Clear();
            Dialogs.AnswerAll("Abbrechen", "OK", "Schließen");
            RemoteForm form = Ui.NewForm(false);
            try
            {
                Ui.Run(() => form.Show());
                Assert.True(Ui.WaitFor(() => form.IsDisposed || !form.Visible, 20000));
                Assert.True(Dialogs.Saw("Firmenlizenz erforderlich"));
                Assert.True(Dialogs.Saw("Keine gültige Firmenlizenz"));
            }
            finally { Dialogs.Clear(); Ui.Close(form); }
        }
    }
}
