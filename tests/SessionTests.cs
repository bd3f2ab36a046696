using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>Relay sessions between the two programs (jobs B1–B11), against the relay stand-in.</summary>
    [Collection("ui")]
    public class SessionTests
    {
        private static string Text(Control root, string field)
        {
            return Ui.Run(() => Priv.Get<Control>(root, field).Text);
        }

        private static bool Connected(RemoteForm form)
        {
            return !form.IsDisposed && Priv.Get<bool>(form, "connected");
        }

        [Fact]
        public void B1_SupportRegistersAtTheRelayAndWaits()
        {
            RemoteForm support = Sessions.StartSupport();
            try
            {
                Assert.Equal("Bereit · wartet auf Techniker", Text(support, "modernSupportSessionState"));
                Assert.Equal("JALDELIA Server · verbunden", Text(support, "modernSupportServerText"));
                Assert.Equal("Freigabe aktiv. Fernsteuerung ist standardmäßig erlaubt.", Text(support, "status"));
            }
            finally { Sessions.Stop(support); }
        }

        [Fact]
        public void B2_TechnicianLoadsTargetsAndTheCardShowsTheSupportPcOnline()
        {
            RemoteForm support = Sessions.StartSupport();
            RemoteForm main = Ui.NewForm(false);
            try
            {
                string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                Ui.Run(() => Priv.Get<TextBox>(main, "relay").Text = StandIns.RelayUrl);
                Ui.Await(() => Priv.CallAsync(main, "RefreshAvailableTargetsAsync"));
                AvailableTargetView target = Ui.Run(() => Priv.Get<ComboBox>(main, "availableTargets").Items.Cast<object>()
                    .Select(item => new AvailableTargetView(item)).FirstOrDefault(item => item.Session == id));
                Assert.NotNull(target);
                Assert.Equal(Environment.MachineName, target.ComputerName);
                string[] cardTexts = Ui.Run(() => Dialogs.AllControls(Priv.Get<Control>(main, "modernDeviceCards")).Select(c => c.Text).ToArray());
                Assert.Contains(cardTexts, t => t.EndsWith("SUPPORT-CLIENTS ONLINE"));
                Assert.Contains(cardTexts, t => t.StartsWith(id + " · JALDELIA v"));
                Assert.Equal("JALDELIA Server · verbunden", Text(main, "modernTechnicianServerText"));
            }
            finally { Sessions.Stop(support); Ui.Close(main); }
        }

        private sealed class AvailableTargetView
        {
            public readonly string Session, ComputerName;
            public AvailableTargetView(object target)
            {
                Session = Priv.Get<string>(target, "Session");
                ComputerName = Priv.Get<string>(target, "ComputerName");
            }
        }

        [Fact]
        public void B3_TechnicianConnectsByIdAndPasswordInADedicatedSessionWindow()
        {
            Dialogs.Clear();
            try
            {
                using (Sessions s = Sessions.Connect())
                {
                    Assert.True(Dialogs.Saw("Baue Verbindung zu Ziel-PC"), Dialogs.Seen());
                    Form window = Ui.Run(() => Priv.Get<Form>(s.Technician, "technicianSessionWindow"));
                    Assert.True(Ui.Run(() => window.Visible));
                    Assert.Contains(s.SupportId, Ui.Run(() => window.Text + " " + Priv.Get<Control>(s.Technician, "technicianToolbarTarget").Text));
                    Assert.True(Ui.WaitFor(() => Text(s.Support, "supportState").StartsWith("● TECHNIKER VERBUNDEN")));
                    // Der Haupt-Techniker bleibt frei für weitere Verbindungen.
                    Assert.False(Connected(s.Main));

                    // Endet die Sitzung, hat das Hauptfenster das gemerkte Gerät mit seinem Passwort, auch nach einem Neustart.
                    Ui.Run(() => Priv.Get<Button>(s.Technician, "technicianToolbarDisconnect").PerformClick());
                    Func<RemoteForm, object> device = form => Priv.Call(form, "FindKnownDevice", s.SupportId);
                    Assert.True(Ui.WaitFor(() => device(s.Main) != null));
                    Assert.Equal(s.Password, Ui.Run(() => Priv.Get<string>(device(s.Main), "Password")));
                    Ui.Await(() => Priv.CallAsync(s.Main, "LoadAvailableTargets"));
                    Assert.True(Ui.Run(() => Priv.Get<System.Collections.IDictionary>(s.Main, "modernDeviceCardBindings").Contains("K:" + s.SupportId)));
                    Ui.Run(() => Priv.Call(s.Main, "SaveSettings"));
                    RemoteForm restarted = Ui.NewForm(false);
                    try { Assert.NotNull(Ui.Run(() => device(restarted))); }
                    finally { Ui.Close(restarted); }
                }
            }
            finally { Dialogs.Clear(); }
        }

        [Fact]
        public void B4_SupportUserApprovesATechnicianWithoutPassword()
        {
            Dialogs.Clear();
            Sessions.AnswerApproval("Zulassen");
            try
            {
                using (Sessions s = Sessions.Connect(Sessions.StartSupport(), ""))
                {
                    Assert.True(Dialogs.Saw("möchte sich mit diesem Computer verbinden"));
                    Assert.False(Ui.Run(() => Priv.Get<bool>(s.Technician, "waitingForUserApproval")));
                    Assert.False(Ui.Run(() => (bool)Priv.Call(s.Support, "IsSupportUserAccessLocked")));
                }
            }
            finally { Dialogs.Clear(); }
        }

        [Fact]
        public void B4_RejectionLocksNewConnectionsForFiveMinutes()
        {
            Dialogs.Clear();
            Sessions.AnswerApproval("Ablehnen");
            Dialogs.AnswerAll("OK");
            RemoteForm support = Sessions.StartSupport();
            RemoteForm[] mains = new RemoteForm[2];
            try
            {
                string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                mains[0] = Sessions.Dial(id, "");
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Der Benutzer am Zielgerät hat die Verbindung abgelehnt.")), Dialogs.Seen());
                Assert.True(Ui.Run(() => (bool)Priv.Call(support, "IsSupportUserAccessLocked")));
                // Auch mit dem richtigen Passwort lässt das Relay während der Sperre niemanden zu.
                mains[1] = Sessions.Dial(id, Ui.Run(() => Priv.Get<string>(support, "supportAccessPassword")));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("hat neue Fernwartungen bis")));
                Assert.False(Connected(Sessions.LastSession(mains[1])));
            }
            finally { Dialogs.Clear(); Sessions.Stop(support); foreach (RemoteForm main in mains) { if (main == null) continue; Sessions.Stop(Sessions.LastSession(main)); Sessions.Stop(main); } }
        }

        [Fact]
        public void B5_LiveScreenArrivesAsCtd1DeltaAndAKeyFrameOnRequest()
        {
            using (Sessions s = Sessions.Connect())
            {
                Assert.True(Ui.Run(() => Priv.Get<bool>(s.Support, "deltaTransportEnabled")));
                AspectRatioPictureBox screen = Priv.Get<AspectRatioPictureBox>(s.Technician, "screen");
                System.Drawing.Size image = Ui.Run(() => screen.Image.Size);
                System.Drawing.Rectangle fitted = Ui.Run(() => screen.GetFittedImageRectangle());
                Assert.InRange(fitted.Width / (double)fitted.Height, image.Width / (double)image.Height - 0.01, image.Width / (double)image.Height + 0.01);
                Assert.True(Ui.Run(() => fitted.Width == screen.ClientSize.Width || fitted.Height == screen.ClientSize.Height));
                // Ohne Bildänderung sendet der Host nichts; ein angefordertes Schlüsselbild kommt trotzdem.
                Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(s.Support, "captureTimer").Stop());
                Thread.Sleep(500);
                int sequence = Ui.Run(() => Priv.Get<int>(s.Technician, "deltaReceivedSequence"));
                Assert.True(sequence > 0);
                Ui.Await(() => Priv.CallAsync(s.Technician, "CaptureAndSend"));
                Assert.True(Ui.WaitFor(() => Priv.Get<int>(s.Technician, "deltaReceivedSequence") > sequence, 5000));
            }
        }

        [Fact]
        public void B6_QualityPresetReachesTheHostAndASlowLineShowsTheOverlay()
        {
            using (Sessions s = Sessions.Connect())
            {
                // „Anzeige ▾ → Qualität → Geschwindigkeit“ im Sitzungsfenster stellt die Voreinstellung „Datenarm“ ein.
                Ui.Run(() => Priv.Get<ToolStripMenuItem>(s.Technician, "technicianQualitySpeed").PerformClick());
                Assert.True(Ui.WaitFor(() => Priv.Get<ComboBox>(s.Support, "qualityPreset").SelectedIndex == 0, 5000));
                Assert.Equal("speed", Ui.Run(() => Priv.Get<string>(s.Support, "adaptiveQualityMode")));
                Assert.True(Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(s.Technician, "screen").Image.Width <= 1024, 5000));
                // Zwei langsame Bilder: der Host reduziert und der Techniker sieht den Hinweis.
                Ui.Run(() => { Priv.Call(s.Support, "ObserveFrameDelivery", 2500.0, 400000); Priv.Call(s.Support, "ObserveFrameDelivery", 2500.0, 400000); });
                Assert.True(Ui.WaitFor(() => Priv.Get<Control>(s.Technician, "technicianQualityOverlay").Visible, 5000));
                Assert.StartsWith("REDUZIERTE QUALITÄT · ", Text(s.Technician, "technicianQualityOverlay"));
                Assert.StartsWith("Adaptive Bildqualität: ", Text(s.Technician, "status"));
            }
        }

        [Fact]
        public void B7_MonitorSwitchWithOneMonitorSaysSo()
        {
            using (Sessions s = Sessions.Connect())
            {
                Button monitor = Priv.Get<Button>(s.Technician, "technicianToolbarMonitor");
                Ui.Run(() => monitor.PerformClick());
                Assert.True(Ui.WaitFor(() => Text(s.Technician, "status") == "Bildschirm 1 von 1 wird angezeigt", 8000));
                ToolTip hints = Priv.Get<ToolTip>(s.Technician, "technicianToolbarHints");
                Assert.Equal("Zielbildschirm wechseln · aktuell 1 von 1", Ui.Run(() => hints.GetToolTip(monitor)));
            }
        }

        [Fact]
        public void B8_DisconnectGraceRotatesThePasswordAndTheKnownDeviceAsksForTheNewOne()
        {
            Dialogs.Clear();
            using (Sessions s = Sessions.Connect())
            {
                Ui.Run(() => Priv.Get<System.Windows.Forms.Timer>(s.Support, "peerReconnectGraceTimer").Interval = 500);
                Ui.Run(() => Priv.Get<Button>(s.Technician, "technicianToolbarDisconnect").PerformClick());
                Assert.True(Ui.WaitFor(() => !Connected(s.Technician)));
                Assert.True(Ui.WaitFor(() => Text(s.Support, "status") == "Letzter Techniker getrennt. Neues zufälliges Sitzungspasswort ist aktiv.", 8000), Text(s.Support, "status"));
                Assert.True(Connected(s.Support));
                string newPassword = Ui.Run(() => Priv.Get<string>(s.Support, "supportAccessPassword"));
                Assert.NotEqual(s.Password, newPassword);
                Assert.Equal(newPassword, Text(s.Support, "supportPasswordBox"));
                // Wieder verbinden: das gespeicherte alte Passwort wird abgelehnt, die Abfrage nimmt das neue.
                Dialogs.Handle(dialog =>
                {
                    if (dialog.Text != "Passwort erforderlich") return false;
                    Dialogs.AllControls(dialog).OfType<TextBox>().First().Text = newPassword;
                    return Dialogs.Click(dialog, "Verbinden");
                });
                Ui.Run(() => Priv.CallAsync(s.Main, "ConnectModernFromHeader"));
                RemoteForm again = Sessions.LastSession(s.Main);
                try
                {
                    Assert.True(Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(again, "screen").Image != null), Text(again, "status"));
                    Assert.True(Dialogs.Saw("Das hinterlegte Passwort wurde abgelehnt."));
                }
                finally { Sessions.Stop(again); Dialogs.Clear(); }
            }
        }

        [Fact]
        public void B8_SupportReconnectsAfterTheRelayConnectionDrops()
        {
            RemoteForm support = Sessions.StartSupport();
            try
            {
                object socket = Ui.Run(() => Priv.Get<object>(support, "socket"));
                Ui.Run(() => ((IDisposable)socket).Dispose());
                Assert.True(Ui.WaitFor(() => !ReferenceEquals(Priv.Get<object>(support, "socket"), socket) && Connected(support), 15000));
                Assert.Equal("Bereit · wartet auf Techniker", Text(support, "modernSupportSessionState"));
            }
            finally { Sessions.Stop(support); }
        }

        [Fact]
        public void B8_SessionEndedAtTheSupportPcAndTheRecoveryDialogLetsTheTechnicianBackIn()
        {
            Dialogs.Clear();
            Dialogs.Handle(dialog => dialog.Text == "Fernwartung beendet" && Dialogs.Click(dialog, "Techniker wieder zulassen"));
            try
            {
                using (Sessions s = Sessions.Connect())
                {
                    Assert.True(Ui.WaitFor(() => Text(s.Support, "supportEnd") == "Sitzung beenden"));
                    Ui.Run(() => Priv.Get<Button>(s.Support, "supportEnd").PerformClick());
                    Assert.True(Ui.WaitFor(() => Dialogs.Saw("Falls das Beenden versehentlich war")));
                    Assert.NotEqual(s.Password, Ui.Run(() => Priv.Get<string>(s.Support, "supportAccessPassword")));
                    // Der Support-Client meldet sich neu an; der zugelassene Techniker ist sofort wieder da.
                    Assert.True(Ui.WaitFor(() => Connected(s.Support) && Text(s.Support, "supportState").StartsWith("● TECHNIKER VERBUNDEN"), 10000));
                    Assert.False(Ui.Run(() => (bool)Priv.Call(s.Support, "IsSupportUserAccessLocked")));
                    Assert.True(Connected(s.Technician));
                    Assert.Equal("● Fernwartung aktiv", Text(s.Technician, "technicianToolbarState"));
                }
            }
            finally { Dialogs.Clear(); }
        }

        [Fact]
        public void B9_WrongPasswordShowsTheRelayFailureModal()
        {
            Dialogs.Clear();
            Dialogs.AnswerAll("OK");
            RemoteForm support = Sessions.StartSupport();
            RemoteForm main = null;
            try
            {
                main = Sessions.Dial(Ui.Run(() => Priv.Get<string>(support, "supportDeviceId")), "falsch");
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("PC-Passwort/PIN wurde abgelehnt")));
                Assert.True(Dialogs.Saw("Erwartetes Protokoll: JALDELIA Relay 4 / WebSocket"));
                Assert.False(Connected(Sessions.LastSession(main)));
                // Its "OK" (not "Protokoll kopieren") ends the modal.
                Assert.True(Ui.WaitFor(() => !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Verbindung nicht möglich"), 5000));
            }
            finally { Dialogs.Clear(); Sessions.Stop(support); if (main != null) Sessions.Stop(main); }
        }

        [Fact]
        public void B9_SupportConnectionFailureStopsAfterThreeAttemptsWithItsModal()
        {
            Dialogs.Clear();
            Dialogs.Handle(dialog => dialog.Text == "JALDELIA Verbindungsfehler" && Dialogs.Click(dialog, "Beenden"));
            RemoteForm support = Ui.NewForm(true);
            try
            {
                Ui.Run(() =>
                {
                    Priv.Get<TextBox>(support, "relay").Text = "ws://127.0.0.1:9/ws";
                    support.Show();
                });
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Die automatische Selbstheilung wurde nach drei Versuchen angehalten."), 25000));
                Assert.True(Ui.WaitFor(() => support.IsDisposed || !support.Visible, 5000));
            }
            finally { Dialogs.Clear(); Ui.Close(support); }
        }

        [Fact]
        public void B10_RelayTestInTheSettingsReportsSuccess()
        {
            Dialogs.Clear();
            Dialogs.Handle(dialog => (dialog.Text == "Einstellungen" || dialog.Text == "JaldeLia Support-Einstellungen") && Dialogs.Click(dialog, "Prüfen"));
            Dialogs.Handle(dialog =>
            {
                if (dialog.Text == "Einstellungen" || dialog.Text == "JaldeLia Support-Einstellungen") return false;
                dialog.Close();
                foreach (Form settings in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Einstellungen" || f.Text == "JaldeLia Support-Einstellungen").ToList()) settings.Close();
                return true;
            });
            RemoteForm main = Ui.NewForm(false);
            RemoteForm support = Ui.NewForm(true);
            try
            {
                Ui.Run(() => { Priv.Get<TextBox>(main, "relay").Text = StandIns.RelayUrl; Priv.Get<TextBox>(support, "relay").Text = StandIns.RelayUrl; });
                // Techniker: „Prüfen“ in den Einstellungen; Support-PC: „Prüfen“ in den Support-Einstellungen.
                Ui.Run(() => Priv.Call(main, "OpenTechnicianConnectionSettings"));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("JALDELIA Fernwartung")));
                Assert.True(Ui.Run(() => Priv.Get<bool>(main, "relayTestPassed")));
                Ui.Run(() => Priv.Call(support, "OpenSupportRelaySettings"));
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("Relay-Test erfolgreich")));
                Assert.False(Dialogs.Saw("fehlgeschlagen"));
            }
            finally { Dialogs.Clear(); Ui.Close(main, support); }
        }

        [Fact]
        public void B11_SharedTechnicianPcAcceptsAnotherTechnician()
        {
            RemoteForm main = Ui.NewForm(false);
            RemoteForm host = null;
            try
            {
                Ui.Run(() => Priv.Get<TextBox>(main, "relay").Text = StandIns.RelayUrl);
                Ui.Run(() => Priv.Call(main, "ToggleTechnicianShare"));
                host = Ui.Run(() => Priv.Get<RemoteForm>(main, "technicianShareHost"));
                Assert.True(Ui.WaitFor(() => Connected(host)));
                Assert.Equal("Freigabe beenden", Text(main, "modernShareButton"));
                Assert.Equal(Ui.Run(() => Priv.Get<string>(main, "technicianDeviceId")), Ui.Run(() => Priv.Get<string>(host, "supportDeviceId")));
                using (Sessions s = Sessions.Connect(host, Ui.Run(() => Priv.Get<string>(main, "technicianAccessPassword"))))
                {
                    host = null;
                    Assert.True(Connected(s.Technician));
                    Ui.Run(() => Priv.Call(main, "ToggleTechnicianShare"));
                    Assert.True(Ui.WaitFor(() => s.Support.IsDisposed && Text(s.Technician, "status").StartsWith("Verbindung zum Ziel-PC unterbrochen")));
                    Assert.Equal("PC freigeben", Text(main, "modernShareButton"));
                }
            }
            finally { Sessions.Stop(host); Ui.Close(main); }
        }

        [Fact]
        public void N1_OptionalTailscaleIsSkippedWhenOffAndReportedAsMissingWhenOn()
        {
            Dialogs.Clear();
            Dialogs.AnswerAll("OK");
            RemoteForm settings = Ui.NewForm(false);
            RemoteForm off = null, on = null;
            try
            {
                off = Sessions.Dial("CT-000-000-001", "x");
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("CT-000-000-001 ist nicht mit dem Relay verbunden")));
                Assert.False(Dialogs.Saw("Tailscale"));
                // Tailscale in den Einstellungen einschalten: tailscale.exe gibt es hier nicht, die Verbindung läuft direkt.
                Ui.Run(() => { Priv.Set(settings, "tailscaleEnabled", true); Priv.Call(settings, "SaveSettings"); });
                Dialogs.Texts.Clear();
                on = Sessions.Dial("CT-000-000-002", "x");
                Assert.True(Ui.WaitFor(() => Dialogs.Saw("CT-000-000-002 ist nicht mit dem Relay verbunden")));
                Assert.True(Dialogs.Saw("Optionales Tailscale-APN ist nicht aktiv; die Fernwartung läuft direkt über das Relay."));
                Assert.False(Ui.Run(() => Priv.Get<bool>(Sessions.LastSession(on), "tailscaleConnectedByJaldeLia")));
            }
            finally
            {
                Ui.Run(() => { Priv.Set(settings, "tailscaleEnabled", false); Priv.Call(settings, "SaveSettings"); });
                Dialogs.Clear();
                foreach (RemoteForm main in new[] { off, on }) if (main != null) { Sessions.Stop(Sessions.LastSession(main)); Sessions.Stop(main); }
                Ui.Close(settings);
            }
        }
    }
}
