using System;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>Remote input and Ctrl+Alt+Del over a running session (jobs C1–C4).</summary>
    [Collection("ui")]
    public class InputTests
    {
        private static readonly string DiagnoseLog = Path.Combine(Ui.Home, ".local", "share", "JaldeLia", "Diagnose.log");

        /// <summary>
        /// What the host has reported about the input messages since the given log length. The log is read sharing
        /// writes: under Mono, a plain read makes the program's append at that moment fail, and its line would be lost.
        /// </summary>
        private static string HostReports(long since)
        {
            if (!File.Exists(DiagnoseLog)) return "";
            byte[] all;
            using (FileStream log = new FileStream(DiagnoseLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MemoryStream copy = new MemoryStream())
            {
                log.CopyTo(copy);
                all = copy.ToArray();
            }
            string text = Encoding.UTF8.GetString(all, (int)Math.Min(since, all.Length), (int)Math.Max(0, all.Length - since));
            return string.Join("\n", text.Split('\n').Where(line => line.Contains(" · Support · ")));
        }

        private static long LogLength()
        {
            return File.Exists(DiagnoseLog) ? new FileInfo(DiagnoseLog).Length : 0;
        }

        private static void AssertPointer(string reports, string type, double x, double y)
        {
            bool found = System.Text.RegularExpressions.Regex.Matches(reports, "\\{\"type\":\"" + type + "\",(\"button\":\"left\",)?\"x\":([0-9.E-]+),\"y\":([0-9.E-]+)\\}")
                .Cast<System.Text.RegularExpressions.Match>()
                .Any(m => Math.Abs(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) - x) < 0.01
                    && Math.Abs(double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture) - y) < 0.01);
            Assert.True(found, type + " bei " + x + "/" + y + " fehlt: " + reports);
        }

        private static Form SessionWindow(Sessions s)
        {
            Form window = Ui.Run(() => Priv.Get<Form>(s.Technician, "technicianSessionWindow"));
            Ui.Run(() => { window.Activate(); Priv.Get<AspectRatioPictureBox>(s.Technician, "screen").Focus(); });
            return window;
        }

        [Fact]
        public void C1_ClickDragWheelAndKeysReachTheHostInputHandler()
        {
            using (Sessions s = Sessions.Connect())
            {
                Form window = SessionWindow(s);
                AspectRatioPictureBox screen = Priv.Get<AspectRatioPictureBox>(s.Technician, "screen");
                Rectangle image = Ui.Run(() => screen.GetFittedImageRectangle());
                Point from = new Point(image.Left + image.Width / 4, image.Top + image.Height / 2);
                Point to = new Point(image.Left + image.Width * 3 / 4, image.Top + image.Height / 4);
                long mark = LogLength();
                Ui.Run(() =>
                {
                    Priv.Call(screen, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, from.X, from.Y, 0));
                    Priv.Call(screen, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, to.X, to.Y, 0));
                });
                // Eine noch nicht gesendete Bewegung ersetzt das Loslassen an derselben Stelle; deshalb erst danach loslassen.
                Assert.True(Ui.WaitFor(() => HostReports(mark).Contains("{\"type\":\"move\",\"x\":0.7"), 8000), HostReports(mark));
                Ui.Run(() =>
                {
                    Priv.Call(screen, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, to.X, to.Y, 0));
                    Priv.Call(screen, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, to.X, to.Y, -120));
                    Priv.Call(window, "OnKeyDown", new KeyEventArgs(Keys.ShiftKey | Keys.Shift));
                    Priv.Call(window, "OnKeyDown", new KeyEventArgs(Keys.A | Keys.Shift));
                    Priv.Call(window, "OnKeyUp", new KeyEventArgs(Keys.A | Keys.Shift));
                    Priv.Call(window, "OnKeyUp", new KeyEventArgs(Keys.ShiftKey));
                });
                Assert.True(Ui.WaitFor(() => HostReports(mark).Contains("\"type\":\"key-up\",\"key\":16"), 8000), HostReports(mark));
                string reports = HostReports(mark);
                // Der Host rechnet 0 … 1 auf seinen Bildschirm um; user32 fehlt unter Mono, das meldet er mit seiner eigenen Meldung.
                AssertPointer(reports, "down", 0.25, 0.5);
                AssertPointer(reports, "move", 0.75, 0.25);
                AssertPointer(reports, "up", 0.75, 0.25);
                Assert.Contains("{\"type\":\"wheel\",\"delta\":-120}", reports);
                Assert.Contains("{\"type\":\"key-down\",\"key\":16,", reports);
                Assert.Contains("{\"type\":\"key-down\",\"key\":65,", reports);
                Assert.Contains("{\"type\":\"key-up\",\"key\":65,", reports);
                Assert.Contains("EntryPointNotFoundException: SetCursorPos", reports);
                Assert.StartsWith("Nachricht der Gegenstelle konnte nicht ausgeführt werden: ", Ui.Run(() => Priv.Get<Label>(s.Support, "status").Text));
                Assert.True(Ui.Run(() => Priv.Get<bool>(s.Support, "connected") && Priv.Get<bool>(s.Technician, "connected")));
            }
        }

        [Fact]
        public void C2_KeyboardHookFailsCleanlyAndItsWindowsKeysReachTheHost()
        {
            using (Sessions s = Sessions.Connect())
            {
                Form window = SessionWindow(s);
                // SetWindowsHookEx gibt es unter Mono nicht: kein Hook, keine Ausnahme.
                Ui.Run(() => Priv.Call(s.Technician, "InstallTechnicianKeyboardHook"));
                Assert.Equal(IntPtr.Zero, Ui.Run(() => Priv.Get<IntPtr>(s.Technician, "technicianKeyboardHook")));
                long mark = LogLength();
                Ui.Await(() => Priv.CallAsync(s.Technician, "ForwardTechnicianHookKey", true, 0x5B, 0x5B, true));
                // The A goes to the live image that has the focus (a closing window of another test may have taken it meanwhile).
                Ui.Await(() => { Priv.Get<AspectRatioPictureBox>(s.Technician, "screen").Focus(); return Priv.CallAsync(s.Technician, "ForwardTechnicianHookKey", true, 0x41, 0x1E, false); });
                // Verliert das Sitzungsfenster den Fokus, werden die noch gedrückten Tasten am Ziel-PC gelöst.
                Ui.Run(() => Priv.Call(s.Technician, "RemoveTechnicianKeyboardHook", true));
                Assert.True(Ui.WaitFor(() => new[] { "key-down\",\"key\":65,", "key-up\",\"key\":91,", "key-up\",\"key\":65," }.All(HostReports(mark).Contains), 8000), HostReports(mark));
                string reports = HostReports(mark);
                Assert.Contains("{\"type\":\"key-down\",\"key\":91,\"scan\":91,\"extended\":true}", reports);
                Assert.Contains("{\"type\":\"key-down\",\"key\":65,", reports);
                Assert.Contains("{\"type\":\"key-up\",\"key\":65,", reports);
                Assert.Empty(Ui.Run(() => Priv.Get<System.Collections.Generic.HashSet<int>>(s.Technician, "technicianPressedKeys")));
            }
        }

        [Fact]
        public void C3_CtrlAltDelFromTheToolbarAndAltDownComesBackWithItsResult()
        {
            Dialogs.Clear();
            Dialogs.AnswerAll("OK");
            try
            {
                using (Sessions s = Sessions.Connect())
                {
                    Form window = SessionWindow(s);
                    Ui.Run(() => Priv.Get<Button>(s.Technician, "technicianToolbarSecureAttention").PerformClick());
                    Assert.True(Ui.WaitFor(() => Dialogs.Saw("Strg+Alt+Entf nicht verfügbar"), 10000), string.Join(" || ", Dialogs.Texts) + " STATE " + Ui.Run(() => Priv.Get<Label>(s.Technician, "technicianToolbarState").Text) + " HOST " + Ui.Run(() => Priv.Get<Label>(s.Support, "status").Text));
                    Assert.True(Dialogs.Saw("JALDELIA Supportdienst"), string.Join(" || ", Dialogs.Texts));
                    Assert.Equal("● Strg+Alt+Entf nicht verfügbar", Ui.Run(() => Priv.Get<Label>(s.Technician, "technicianToolbarState").Text));
                    Dialogs.Texts.Clear();
                    window = SessionWindow(s);
                    Ui.Run(() => { Priv.Get<AspectRatioPictureBox>(s.Technician, "screen").Focus(); Priv.Call(window, "OnKeyDown", new KeyEventArgs(Keys.Down | Keys.Alt)); });
                    Assert.True(Ui.WaitFor(() => Dialogs.Saw("Strg+Alt+Entf nicht verfügbar"), 10000), "ALT " + string.Join(" || ", Dialogs.Texts));
                    Assert.True(Ui.Run(() => Priv.Get<bool>(s.Technician, "connected")));

                    // With the support service's pipe answering OK, the technician hears that Windows has the sequence.
                    using (NamedPipeServerStream service = new NamedPipeServerStream(Priv.Get<string>(typeof(RemoteForm), "SecureAttentionPipeName"), PipeDirection.InOut))
                    {
                        Task.Run(() =>
                        {
                            service.WaitForConnection();
                            if (new StreamReader(service).ReadLine() == "SEND_SAS") new StreamWriter(service) { AutoFlush = true }.WriteLine("OK|Strg+Alt+Entf wurde an den Windows-Dienst übergeben.");
                        });
                        Ui.Run(() => Priv.Get<Button>(s.Technician, "technicianToolbarSecureAttention").PerformClick());
                        Assert.True(Ui.WaitFor(() => Priv.Get<Label>(s.Technician, "technicianToolbarState").Text == "● Strg+Alt+Entf wurde gesendet", 10000), string.Join(" || ", Dialogs.Texts));
                    }
                }
            }
            finally { Dialogs.Clear(); }
        }

        [Fact]
        public void C4_OperatorPanelMovesWithAltShiftArrows()
        {
            using (Sessions s = Sessions.Connect())
            {
                Form window = SessionWindow(s);
                Ui.Run(() => Priv.Call(window, "OnKeyDown", new KeyEventArgs(Keys.Left | Keys.Alt | Keys.Shift)));
                Assert.True(Ui.WaitFor(() => Priv.Get<TechnicianOperatorPanel>(s.Technician, "currentOperatorPanel") != null, 5000));
                TechnicianOperatorPanel panel = Ui.Run(() => Priv.Get<TechnicianOperatorPanel>(s.Technician, "currentOperatorPanel"));
                Assert.Same(window, Ui.Run(() => panel.FindForm()));
                Assert.Equal(ContentAlignment.TopCenter, Ui.Run(() => panel.Placement));
                Assert.True(Ui.Run(() => panel.Locked));
                for (int i = 0; i < 3; i++) Ui.Run(() => Priv.Call(window, "OnKeyDown", new KeyEventArgs(Keys.Down | Keys.Alt | Keys.Shift)));
                Assert.True(Ui.WaitFor(() => panel.Placement == ContentAlignment.BottomCenter, 5000));
                Assert.Same(panel, Ui.Run(() => Priv.Get<TechnicianOperatorPanel>(s.Technician, "currentOperatorPanel")));
                Rectangle area = Ui.Run(() => panel.Parent.ClientRectangle);
                Assert.Equal(area.Bottom - 12, Ui.Run(() => panel.Bottom));
            }
        }
    }
}
