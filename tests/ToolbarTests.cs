using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>The technician toolbar of a live session (issue 8: E1–E5), with the relay and JALDELIA stand-ins.</summary>
    [Collection("ui")]
    public class ToolbarTests
    {
        [Fact]
        public void E1_ScreenshotSavesPngOfTheSupportScreenCountsItAndSendsItToTheTicket()
        {
            string key = (string)Stand("/standin/program-key", new { email = "techniker@jaldelia.test" })["program_key"];
            string server = null;
            ChangeTechnicianSettings(main => { server = Priv.Get<string>(main, "jaldeLiaServerUrl"); Priv.Set(main, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl); Priv.Set(main, "jaldeLiaProgramKey", key); });
            Dialogs.Clear();
            Sessions.AnswerApproval("Zulassen");
            Dialogs.AnswerAll("OK");
            try
            {
                // With JALDELIA set up the technician connects without the password; the user at the support PC approves.
                using (Sessions s = Sessions.Connect())
                {
                    RemoteForm t = s.Technician;
                    List<string> host = Record(Ui.Run(() => Priv.Get<Label>(s.Support, "status")));
                    string pictures = Ui.Run(() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "JaldeLia"));
                    Assert.True(Ui.WaitFor(() => Files(Path.Combine(pictures, "Startfotos"), s.SupportId).Length == 1), "Kein Start-Screenshot gespeichert.");
                    Thread.Sleep(1500);
                    Assert.Single(Files(Path.Combine(pictures, "Startfotos"), s.SupportId));
                    Bitmap screen = CaptureScreen();
                    Ui.Run(() => Priv.Get<Button>(t, "technicianToolbarScreenshot").PerformClick());
                    Assert.True(Ui.WaitFor(() => Files(pictures, s.SupportId).Length == 1), "Kein Screenshot gespeichert.");
                    string png = Files(pictures, s.SupportId)[0];
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, File.ReadAllBytes(png).Take(8).ToArray());
                    using (Bitmap saved = new Bitmap(png)) AssertShowsScreen(saved, screen);
                    Assert.True(Seen(host, "Der Techniker hat einen Screenshot der Fernwartung erstellt."));
                    Assert.Equal(1, Ui.Run(() => Priv.Get<int>(t, "technicianLogScreenshotCount")));
                    Assert.True(Ui.Run(() => Priv.Get<bool>(t, "technicianLogStartScreenshot")));
                    long ticket = Ui.Run(() => Priv.Get<long>(t, "activeJaldeLiaTicketId"));
                    Assert.True(ticket > 0, "Kein JALDELIA-Ticket angelegt.");
                    Func<bool[]> attachments = () => ((IEnumerable)((Dictionary<string, object>)Stand("/standin/ticket?id=" + ticket)["ticket"])["attachments"]).Cast<Dictionary<string, object>>().Select(a => (bool)a["automatic"]).OrderBy(a => a).ToArray();
                    Assert.True(Ui.WaitFor(() => attachments().Length == 2), "Die Screenshots sind nicht am Ticket.");
                    Assert.Equal(new[] { false, true }, attachments());
                }
            }
            finally
            {
                Dialogs.Clear();
                ChangeTechnicianSettings(main => { Priv.Set(main, "jaldeLiaServerUrl", server); Priv.Set(main, "jaldeLiaProgramKey", ""); });
            }
        }

        [Fact]
        public void E2_VideoRecordsAnMjpegAviOfTheLiveFramesAndTellsTheHost()
        {
            using (Sessions s = Sessions.Connect())
            {
                RemoteForm t = s.Technician;
                List<string> host = Record(Ui.Run(() => Priv.Get<Label>(s.Support, "status")));
                string videos = Ui.Run(() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "JaldeLia"));
                Stopwatch watch = Stopwatch.StartNew();
                Ui.Run(() => Priv.Get<Button>(t, "technicianToolbarVideo").PerformClick());
                Assert.True(Seen(host, "Der Techniker hat die Videoaufzeichnung der Fernwartung gestartet."));
                Thread.Sleep(10000);
                Bitmap screen = CaptureScreen();
                double recorded = watch.Elapsed.TotalSeconds;
                Ui.Run(() => Priv.Get<Button>(t, "technicianToolbarVideo").PerformClick());
                double recordedAtMost = watch.Elapsed.TotalSeconds;
                Assert.True(Seen(host, "Der Techniker hat die Videoaufzeichnung beendet."));
                Assert.True(Ui.Run(() => Priv.Get<bool>(t, "technicianLogVideo")));
                string avi = Assert.Single(Files(videos, s.SupportId));
                double seconds;
                List<byte[]> frames = ReadAvi(avi, out seconds);
                Assert.InRange(seconds, recorded - 1.5, recordedAtMost + 0.5);
                using (Image last = Image.FromStream(new MemoryStream(frames[frames.Count - 1]))) AssertShowsScreen(last, screen);
            }
        }

        [Fact]
        public void E2_KnownDeviceThatAsksForItIsRecordedFromTheStart()
        {
            RemoteForm support = Sessions.StartSupport();
            string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
            try
            {
                ChangeTechnicianSettings(main =>
                {
                    object device = Activator.CreateInstance(typeof(RemoteForm).GetNestedType("KnownDevice", BindingFlags.NonPublic), true);
                    Priv.Set(device, "Id", id); Priv.Set(device, "Name", "Kasse mit Aufzeichnung"); Priv.Set(device, "AutoRecording", true);
                    Priv.Get<IList>(main, "knownDevices").Add(device);
                    Priv.Call(main, "SaveKnownDevices");
                });
                List<string> host = Record(Ui.Run(() => Priv.Get<Label>(support, "status")));
                using (Sessions s = Sessions.Connect(support, null))
                {
                    Assert.True(Ui.WaitFor(() => Priv.Get<object>(s.Technician, "videoRecordingWriter") != null), "Die Aufzeichnung startet nicht von selbst.");
                    Assert.True(Seen(host, "Der Techniker hat die Videoaufzeichnung der Fernwartung gestartet."));
                }
                string videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "JaldeLia");
                double seconds;
                Assert.NotEmpty(ReadAvi(Assert.Single(Files(videos, id)), out seconds));
            }
            finally
            {
                Sessions.Stop(support);
                ChangeTechnicianSettings(main =>
                {
                    IList devices = Priv.Get<IList>(main, "knownDevices");
                    foreach (object device in devices.Cast<object>().Where(d => Priv.Get<string>(d, "Id") == id).ToList()) devices.Remove(device);
                    Priv.Call(main, "SaveKnownDevices");
                });
            }
        }

        [Fact]
        public void E1_E2_WithoutSessionScreenshotAndVideoAreRefused()
        {
            Dialogs.Clear();
            Dialogs.AnswerAll("OK");
            RemoteForm form = Ui.NewForm(false);
            try
            {
                Ui.Run(() => Priv.Call(Priv.Get<Button>(form, "technicianToolbarScreenshot"), "OnClick", EventArgs.Empty));
                Ui.Run(() => Priv.Call(Priv.Get<Button>(form, "technicianToolbarVideo"), "OnClick", EventArgs.Empty));
                Assert.True(Dialogs.Saw("Es ist keine gültige Fernwartungssitzung aktiv."));
                Assert.True(Dialogs.Saw("Die Videoaufnahme kann erst gestartet werden, nachdem die Fernwartung verbunden ist."));
                Assert.Null(Priv.Get<object>(form, "videoRecordingWriter"));
            }
            finally { Dialogs.Clear(); Ui.Close(form); }
        }

        [Fact]
        public void E3_ViewMenuChangesQualityWallpaperRefreshAndFullScreen()
        {
            using (Sessions s = Sessions.Connect())
            {
                RemoteForm t = s.Technician;
                List<string> host = Record(Ui.Run(() => Priv.Get<Label>(s.Support, "status")));
                string mode = Ui.Run(() => Priv.Get<string>(t, "adaptiveQualityMode"));
                int preset = Ui.Run(() => Priv.Get<ComboBox>(t, "qualityPreset").SelectedIndex);
                try
                {
                    Ui.Run(() => Priv.Get<ToolStripMenuItem>(t, "technicianQualitySpeed").PerformClick());
                    Assert.True(Ui.WaitFor(() => Priv.Get<string>(s.Support, "adaptiveQualityMode") == "speed" && Priv.Get<ComboBox>(s.Support, "qualityPreset").SelectedIndex == 0));
                    Assert.True(Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(t, "screen").Image.Width == 1024), "Der Bildstrom hat die Qualität nicht gewechselt.");
                    Ui.Run(() => Priv.Get<Button>(t, "technicianToolbarQuickQuality").PerformClick());
                    Assert.True(Ui.WaitFor(() => Priv.Get<string>(s.Support, "adaptiveQualityMode") == "balanced" && Priv.Get<ComboBox>(s.Support, "qualityPreset").SelectedIndex == 1));
                    Assert.Equal("Ausgewogen", Ui.Run(() => Priv.Get<Button>(t, "technicianToolbarQuickQuality").Text));

                    ToolStripMenuItem wallpaper = Ui.Run(() => Priv.Get<ToolStripMenuItem>(t, "technicianHideWallpaper"));
                    Label state = Ui.Run(() => Priv.Get<Label>(t, "technicianToolbarState"));
                    Ui.Run(() => { if (wallpaper.Checked) wallpaper.PerformClick(); });
                    Assert.True(Ui.WaitFor(() => state.Text == "● Client-Hintergrund wiederhergestellt."), state.Text);
                    // Hiding needs SystemParametersInfo (user32): under Mono the host answers with the program's own message.
                    Ui.Run(() => wallpaper.PerformClick());
                    Assert.True(Ui.WaitFor(() => state.Text.StartsWith("● Client-Hintergrund konnte nicht geändert werden: ")), state.Text);

                    Ui.Run(() => Priv.Get<ToolStripMenuItem>(t, "technicianRefreshScreen").PerformClick());
                    Assert.True(Seen(host, "Bildschirm wurde angefordert und wird gesendet."));

                    Form window = Ui.Run(() => Priv.Get<Form>(t, "technicianSessionWindow"));
                    Ui.Run(() => Priv.Get<ToolStripMenuItem>(t, "technicianFullScreen").PerformClick());
                    Assert.Equal(FormBorderStyle.None, Ui.Run(() => window.FormBorderStyle));
                    Ui.Run(() => Priv.Get<ToolStripMenuItem>(t, "technicianFullScreen").PerformClick());
                    Assert.Equal(FormBorderStyle.Sizable, Ui.Run(() => window.FormBorderStyle));
                }
                finally { Ui.Await(() => Priv.CallAsync(t, "SetTechnicianQualityMode", mode, preset)); }
            }
        }

        [Fact]
        public void E4_SessionClockTargetCaptionAndStateFollowTheSession()
        {
            using (Sessions s = Sessions.Connect())
            {
                RemoteForm t = s.Technician;
                Label clock = Ui.Run(() => Priv.Get<Label>(t, "technicianToolbarClock"));
                Assert.Equal("Ziel-PC: " + s.SupportId + " · CT-ID: " + s.SupportId, Ui.Run(() => Priv.Get<Label>(t, "technicianToolbarTarget").Text));
                Assert.Matches("^[0-9]{2}:[0-9]{2}:[0-9]{2}\r\nSitzung 00:00:[0-5][0-9]$", Ui.Run(() => clock.Text));
                Func<TimeSpan> duration = () => TimeSpan.Parse(Ui.Run(() => clock.Text).Split(new[] { "Sitzung " }, StringSplitOptions.None)[1]);
                TimeSpan first = duration();
                Thread.Sleep(2100);
                Assert.InRange((duration() - first).TotalSeconds, 1, 4);
                Ui.Run(() => Priv.Get<Button>(t, "technicianToolbarDisconnect").PerformClick());
                Assert.True(Ui.WaitFor(() => !clock.Text.Contains("Sitzung")), Ui.Run(() => clock.Text));
                Assert.Equal("● Fernwartung aktiv", Ui.Run(() => Priv.Get<Label>(t, "technicianToolbarState").Text));
                Assert.False(Ui.Run(() => Priv.Get<bool>(t, "technicianLogActive")));
            }
        }

        [Fact]
        public void E5_MediaFoldersAreCreatedAndTheProgramReportsThatExplorerIsMissing()
        {
            string pictures = Path.Combine(Ui.Home, "E5-Bilder-" + Guid.NewGuid().ToString("N"));
            string before = Environment.GetEnvironmentVariable("XDG_PICTURES_DIR");
            Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", pictures);
            Dialogs.Clear();
            Dialogs.AnswerAll("OK");
            RemoteForm form = Ui.NewForm(false);
            try
            {
                Button startScreenshots = Ui.Run(() => Dialogs.AllControls(form).OfType<Button>().First(b => b.Text.EndsWith("Start-Screenshots")));
                Ui.Run(() => Priv.Call(startScreenshots, "OnClick", EventArgs.Empty));
                Assert.True(Directory.Exists(Path.Combine(pictures, "JaldeLia", "Startfotos")));
                Assert.True(Dialogs.Saw("Ordner konnte nicht geöffnet werden"));
            }
            finally { Dialogs.Clear(); Ui.Close(form); Environment.SetEnvironmentVariable("XDG_PICTURES_DIR", before); }
        }

        // ---------- helpers ----------

        /// <summary>Changes the technician program's saved settings (as its settings dialogs do) before a session starts.</summary>
        private static void ChangeTechnicianSettings(Action<RemoteForm> change)
        {
            RemoteForm main = Ui.NewForm(false);
            try { Ui.Run(() => { change(main); Priv.Call(main, "SaveSettings"); }); }
            finally { Ui.Close(main); }
        }

        /// <summary>Keeps every text a label shows, so short-lived status texts are not missed.</summary>
        private static List<string> Record(Label label)
        {
            List<string> texts = new List<string>();
            Ui.Run(() => label.TextChanged += delegate { lock (texts) texts.Add(label.Text); });
            return texts;
        }

        private static bool Seen(List<string> texts, string text)
        {
            return Ui.WaitFor(() => { lock (texts) return texts.Contains(text); });
        }

        private static string[] Files(string folder, string supportId)
        {
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*-" + supportId + "-*") : new string[0];
        }

        private static Bitmap CaptureScreen()
        {
            return Ui.Run(() =>
            {
                Rectangle bounds = Screen.PrimaryScreen.Bounds;
                Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height);
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                return bitmap;
            });
        }

        /// <summary>Compares a 20 x 20 grid of the image with the support PC's screen (both programs share this display).</summary>
        private static void AssertShowsScreen(Image image, Bitmap screen)
        {
            using (Bitmap bitmap = new Bitmap(image))
            {
                int close = 0;
                for (int i = 0; i < 20; i++)
                    for (int j = 0; j < 20; j++)
                    {
                        Color a = bitmap.GetPixel((2 * i + 1) * bitmap.Width / 40, (2 * j + 1) * bitmap.Height / 40);
                        Color b = screen.GetPixel((2 * i + 1) * screen.Width / 40, (2 * j + 1) * screen.Height / 40);
                        if (Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 90) close++;
                    }
                Assert.True(close >= 320, "Das Bild zeigt nicht den Bildschirm des Support-PCs (" + close + " von 400 Punkten gleich).");
            }
        }

        /// <summary>Checks the AVI layout RIFF 'AVI ' / LIST hdrl (avih, LIST strl: strh vids MJPG, strf) / LIST movi (00dc) / idx1; returns the JPEG frames and the playing time.</summary>
        private static List<byte[]> ReadAvi(string path, out double seconds)
        {
            byte[] d = File.ReadAllBytes(path);
            Func<int, string> fourCc = at => Encoding.ASCII.GetString(d, at, 4);
            Func<int, int> u32 = at => BitConverter.ToInt32(d, at);
            Assert.Equal("RIFF", fourCc(0)); Assert.Equal(d.Length - 8, u32(4)); Assert.Equal("AVI ", fourCc(8));
            Assert.Equal("LIST", fourCc(12)); Assert.Equal("hdrl", fourCc(20)); Assert.Equal("avih", fourCc(24));
            int totalFrames = u32(32 + 16), width = u32(32 + 32), height = u32(32 + 36);
            int strl = 32 + 56;
            Assert.Equal("LIST", fourCc(strl)); Assert.Equal("strl", fourCc(strl + 8)); Assert.Equal("strh", fourCc(strl + 12));
            Assert.Equal("vidsMJPG", fourCc(strl + 20) + fourCc(strl + 24)); Assert.Equal("strf", fourCc(strl + 20 + 56));
            int movi = 20 + u32(16);
            Assert.Equal("LIST", fourCc(movi)); Assert.Equal("movi", fourCc(movi + 8));
            int moviEnd = movi + 8 + u32(movi + 4);
            List<byte[]> frames = new List<byte[]>();
            List<int> offsets = new List<int>();
            for (int at = movi + 12; at < moviEnd; at += 8 + u32(at + 4) + (u32(at + 4) & 1))
            {
                Assert.Equal("00dc", fourCc(at));
                byte[] jpeg = d.Skip(at + 8).Take(u32(at + 4)).ToArray();
                Assert.True(jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[jpeg.Length - 2] == 0xFF && jpeg[jpeg.Length - 1] == 0xD9, "Kein JPEG-Bild im Videostrom.");
                using (Image image = Image.FromStream(new MemoryStream(jpeg))) Assert.True(image.Width > 0 && image.Width <= width && image.Height <= height);
                frames.Add(jpeg);
                offsets.Add(at - (movi + 8));
            }
            Assert.Equal("idx1", fourCc(moviEnd)); Assert.Equal(frames.Count * 16, u32(moviEnd + 4)); Assert.Equal(moviEnd + 8 + frames.Count * 16, d.Length);
            for (int i = 0; i < frames.Count; i++)
            {
                Assert.Equal("00dc", fourCc(moviEnd + 8 + 16 * i)); Assert.Equal(offsets[i], u32(moviEnd + 16 + 16 * i)); Assert.Equal(frames[i].Length, u32(moviEnd + 20 + 16 * i));
            }
            Assert.Equal(frames.Count, totalFrames);
            seconds = frames.Count * u32(32) / 1000000.0;
            return frames;
        }

        /// <summary>Calls a stand-in admin endpoint of the JALDELIA stand-in (GET without body, else POST JSON).</summary>
        private static Dictionary<string, object> Stand(string path, object body = null)
        {
            StandIns.Ensure();
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string answer = body == null ? client.DownloadString(StandIns.JaldeLiaUrl + path) : client.UploadString(StandIns.JaldeLiaUrl + path, new JavaScriptSerializer().Serialize(body));
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
            }
        }
    }
}
