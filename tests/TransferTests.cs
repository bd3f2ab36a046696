using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using OblaVan;
using Xunit;

namespace JaldeLia.Tests
{
    /// <summary>
    /// File transfer and clipboard over a running relay session (jobs D1–D5). Both programs run in this one test
    /// process, so they share one X11 clipboard: each clipboard test stops the receiving side's own poll and checks
    /// that the text or file list came over the relay (status text and the receiver's own last-seen value).
    /// Received files land in &lt;UserProfile&gt;/Downloads/JaldeLia Remote (under Mono: the real HOME, shared with
    /// other test runs), so every name carries the test's tag; every test removes the batch folders it made.
    /// </summary>
    [Collection("ui")]
    public class TransferTests : IDisposable
    {
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string source;
        private readonly string root;
        private readonly string[] before;

        public TransferTests()
        {
            source = Path.Combine(Ui.Home, "transfer-" + tag);
            Directory.CreateDirectory(source);
            root = Ui.Run(() => (string)Priv.Call(typeof(RemoteForm), "TransferBaseRoot"));
            Directory.CreateDirectory(root);
            before = Directory.GetDirectories(root);
        }

        public void Dispose()
        {
            foreach (string batch in NewBatches()) Directory.Delete(batch, true);
        }

        /// <summary>Batch folders made since the test began for this test's files (its tag in the folder or file names).</summary>
        private string[] NewBatches()
        {
            return Directory.GetDirectories(root).Except(before).Where(batch => batch.Contains(tag)
                || Directory.GetFileSystemEntries(batch, "*", SearchOption.AllDirectories).Any(entry => entry.Contains(tag))).ToArray();
        }

        private string Write(string relative, int size)
        {
            string path = Path.Combine(source, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] data = new byte[size];
            new Random(size).NextBytes(data);
            File.WriteAllBytes(path, data);
            return path;
        }

        private static string Status(RemoteForm form)
        {
            return Ui.Run(() => Priv.Get<Label>(form, "transferStatus").Text);
        }

        private static void Send(RemoteForm form, params string[] paths)
        {
            Ui.Run(() => Priv.CallAsync(form, "PrepareAndSend", paths, false, false));
        }

        private static bool Idle(RemoteForm form)
        {
            return Ui.WaitFor(() => !Priv.Get<bool>(form, "outgoingTransferWorkerRunning"), 60000);
        }

        /// <summary>The received copy of a file: the one file of that relative path in a new batch folder (null: not there yet).</summary>
        private string Received(string relative)
        {
            return NewBatches().Select(batch => Path.Combine(batch, relative)).SingleOrDefault(File.Exists);
        }

        private static string[] TransferLog()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JaldeLia", "RemoteTransfers.log");
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void D1_TechnicianDropsTwoFilesAndAFolderAndTheyArriveWhole()
        {
            string one = Write("eins-" + tag + ".txt", 10), two = Write("zwei-" + tag + ".bin", 1300000), folder = "Ordner-" + tag;
            Write(Path.Combine(folder, "c.txt"), 3);
            Write(Path.Combine(folder, "Unter", "d.txt"), 4);
            using (Sessions s = Sessions.Connect())
            {
                Control screen = Ui.Run(() => Priv.Get<Control>(s.Technician, "screen"));
                foreach (string[] dropped in new[] { new[] { one, two }, new[] { Path.Combine(source, folder) } })
                    Ui.Run(() => Priv.Call(screen, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.FileDrop, dropped), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
                Form queue = Ui.Run(() => Priv.Get<Form>(s.Technician, "transferQueueDialog"));
                Assert.True(Ui.Run(() => queue.Visible));
                Assert.Contains("    Quelle: " + Path.Combine(source, folder), Ui.Run(() => Priv.Get<ListBox>(s.Technician, "transferQueueList").Items.Cast<string>().ToArray()));
                Assert.True(Idle(s.Technician));
                Assert.Equal("Dateiübertragung abgeschlossen · " + folder + ".zip", Status(s.Technician));
                Assert.True(Ui.WaitFor(() => Status(s.Support).StartsWith("Übertragung abgeschlossen · gespeichert unter ") && Status(s.Support).Contains("_" + folder + ".zip_")));
                Assert.Matches(@"^7 B von 7 B · 100[.,]0 % · [0-9.,]+ [KM]?B/s · Restzeit 00:00$", Ui.Run(() => Priv.Get<Label>(s.Technician, "transferQueueMetrics").Text));
                foreach (string relative in new[] { Path.GetFileName(one), Path.GetFileName(two), Path.Combine(folder, "c.txt"), Path.Combine(folder, "Unter", "d.txt") })
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(source, relative)), File.ReadAllBytes(Received(relative)));
                    // sent (technician) and received (support PC) both log it, with the support PC's ID
                    Assert.Equal(2, TransferLog().Count(line => line.Contains("\t" + s.SupportId + "\tTechniker → Client\t" + relative + "\t") && line.EndsWith("\tErfolgreich")));
                }
            }
        }

        [Fact]
        public void D1_EmptySelectionIsRefusedAndACancelledTransferLeavesNoPartialFile()
        {
            string empty = Path.Combine(source, "Leer");
            Directory.CreateDirectory(empty);
            string large = Write("gross-" + tag + ".bin", 24 * 1024 * 1024);
            using (Sessions s = Sessions.Connect())
            {
                Send(s.Technician, empty);
                Assert.True(Idle(s.Technician));
                Assert.Equal("Die Auswahl enthält keine gültigen Dateien.", Status(s.Technician));
                Assert.Equal(0, Ui.Run(() => Priv.Get<System.Collections.IDictionary>(s.Support, "incomingBatches").Count));

                Send(s.Technician, large);
                Assert.True(Ui.WaitFor(() => Priv.Get<System.Collections.IDictionary>(s.Support, "incomingFiles").Values.Cast<object>().Any(file => Priv.Get<long>(file, "Received") > 0), 30000));
                Ui.Run(() => Priv.Get<Button>(s.Technician, "cancelTransfer").PerformClick());
                Assert.True(Idle(s.Technician));
                Assert.Equal("Dateiübertragung abgebrochen.", Status(s.Technician));
                Assert.True(Ui.WaitFor(() => Status(s.Support) == "Gegenstelle hat die Dateiübertragung abgebrochen."));
                string batch = NewBatches().Single();
                Assert.Empty(Directory.GetFiles(batch, "*", SearchOption.AllDirectories));
            }
        }

        private static Dictionary<string, object> JaldeLia(string path, string body)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                string answer = body == null ? client.DownloadString(StandIns.JaldeLiaUrl + path) : client.UploadString(StandIns.JaldeLiaUrl + path, body);
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
            }
        }

        /// <summary>Saves the technician program's JALDELIA access (as its settings dialog does); "" removes it.</summary>
        private static void SaveJaldeLiaAccess(string key)
        {
            RemoteForm settings = Ui.NewForm(false);
            Ui.Run(() =>
            {
                Priv.Set(settings, "jaldeLiaServerUrl", key.Length == 0 ? "" : StandIns.JaldeLiaUrl);
                Priv.Set(settings, "jaldeLiaProgramKey", key);
                Priv.Call(settings, "SaveSettings");
            });
            Ui.Close(settings);
        }

        [Fact]
        public void D2_SupportSendsAFileBackIntoDownloadsTheLogAndTheTicket()
        {
            string back = Write("zurueck-" + tag + ".txt", 18);
            StandIns.Ensure();
            SaveJaldeLiaAccess((string)JaldeLia("/standin/program-key", "{\"email\":\"techniker@jaldelia.test\",\"name\":\"Dateiübertragung\"}")["program_key"]);
            Dialogs.Clear();
            // With JALDELIA set up the technician connects without the password: the user at the support PC allows it.
            Dialogs.AnswerAll("Zulassen", "Ticket offen lassen", "OK");
            try
            {
                using (Sessions s = Sessions.Connect())
                {
                    Assert.True(Ui.WaitFor(() => Priv.Get<bool>(s.Technician, "activeJaldeLiaSession")));
                    Send(s.Support, back);
                    Assert.True(Idle(s.Support));
                    Assert.Equal("Dateiübertragung abgeschlossen · " + Path.GetFileName(back), Status(s.Support));
                    Assert.True(Ui.WaitFor(() => Received(Path.GetFileName(back)) != null));
                    string received = Received(Path.GetFileName(back));
                    Assert.True(Ui.WaitFor(() => Status(s.Technician) == "Übertragung abgeschlossen · gespeichert unter " + Path.GetDirectoryName(received)));
                    Assert.Equal(File.ReadAllBytes(back), File.ReadAllBytes(received));
                    Assert.Equal(2, TransferLog().Count(line => line.Contains("\t" + s.SupportId + "\tClient → Techniker\t" + Path.GetFileName(back) + "\t18\tTicket-Anhang möglich\tErfolgreich")));
                    long ticket = Ui.Run(() => Priv.Get<long>(s.Technician, "activeJaldeLiaTicketId"));
                    Assert.True(Ui.WaitFor(() => new JavaScriptSerializer().Serialize(JaldeLia("/standin/ticket?id=" + ticket, null))
                        .Contains("Dateiübertragung · Client → Techniker · " + Path.GetFileName(back) + " · 18 B · Erfolgreich"), 10000));
                    // "Downloads" opens the folder with the shell; Mono here has no file manager, so the program says so.
                    Ui.Run(() => Priv.Find<Button>(s.Support, "Downloads").PerformClick());
                    Assert.StartsWith("Downloadordner konnte nicht geöffnet werden: ", Status(s.Support));
                }
            }
            finally { Dialogs.Clear(); SaveJaldeLiaAccess(""); }
        }

        [Fact]
        public void D2_SupportRefusesFilesWhileControlIsOffAndPathsLeavingItsFolder()
        {
            string file = Write("abgelehnt-" + tag + ".txt", 5);
            using (Sessions s = Sessions.Connect())
            {
                Ui.Run(() => Priv.Get<CheckBox>(s.Support, "allowControl").Checked = false);
                Send(s.Technician, file);
                Assert.True(Idle(s.Technician));
                Assert.Equal("Dateiübertragung fehlgeschlagen: Gegenstelle hat die Datei nicht angenommen.", Status(s.Technician));
                Ui.Run(() => Priv.Get<CheckBox>(s.Support, "allowControl").Checked = true);
                // A sender that names a path outside the batch folder gets file-rejected and nothing is written.
                string batch = Guid.NewGuid().ToString("N");
                Ui.Run(() => Priv.Call(s.Support, "ProcessText", "{\"type\":\"transfer-batch\",\"id\":\"" + batch + "\",\"name\":\"" + tag + "\",\"totalBytes\":\"5\",\"fileCount\":\"1\"}"));
                Ui.Run(() => Priv.Call(s.Support, "ProcessText", "{\"type\":\"file-start\",\"id\":\"" + batch + "\",\"fileId\":\"" + Guid.NewGuid().ToString("N") + "\",\"relativePath\":\"../../boese-" + tag + ".txt\",\"size\":\"5\"}"));
                Assert.Equal(0, Ui.Run(() => Priv.Get<System.Collections.IDictionary>(s.Support, "incomingFiles").Count));
                Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root), "boese-" + tag + ".txt.caropart")));
                Assert.Empty(NewBatches().SelectMany(folder => Directory.GetFiles(folder, "*", SearchOption.AllDirectories)));
            }
        }

        /// <summary>Lets only one side poll the shared clipboard, so what the other side gets came over the relay.</summary>
        private static void PollOnly(RemoteForm polling, RemoteForm receiving)
        {
            Ui.Run(() =>
            {
                Priv.Get<Timer>(receiving, "clipboardTimer").Stop();
                Priv.Get<Timer>(polling, "clipboardTimer").Start();
            });
        }

        [Fact]
        public void D3_ClipboardTextGoesBothWays()
        {
            using (Sessions s = Sessions.Connect())
            {
                foreach (RemoteForm[] sides in new[] { new[] { s.Technician, s.Support }, new[] { s.Support, s.Technician } })
                {
                    string text = "Zwischenablage von " + Ui.Run(() => sides[0].Text) + " · Grüße " + Guid.NewGuid().ToString("N");
                    PollOnly(sides[0], sides[1]);
                    Ui.Run(() => Clipboard.SetText(text));
                    Assert.True(Ui.WaitFor(() => Priv.Get<string>(sides[1], "lastClipboardText") == text, 10000));
                    Assert.Equal("Text aus der Gegenstelle wurde in die Zwischenablage kopiert.", Status(sides[1]));
                    Assert.Equal(text, Ui.Run(() => Clipboard.GetText()));
                }
            }
        }

        [Fact]
        public void D4_FilesCopiedAtTheTechnicianArePastedAtTheSupportFocus()
        {
            string copied = Write("kopiert-" + tag + ".txt", 12);
            using (Sessions s = Sessions.Connect())
            {
                PollOnly(s.Technician, s.Support);
                Form window = Ui.Run(() => Priv.Get<Form>(s.Technician, "technicianSessionWindow"));
                // An uppercase V (Umschalt+V) is typing, not pasting: the copied files stay here.
                string typed = Write("getippt-" + tag + ".txt", 5);
                Ui.Run(() => Clipboard.SetFileDropList(new StringCollection { typed }));
                Ui.Run(() => Priv.Call(window, "OnKeyUp", new KeyEventArgs(Keys.V | Keys.Shift)));
                Assert.False(Ui.WaitFor(() => Received(Path.GetFileName(typed)) != null, 2000));
                Ui.Run(() => Clipboard.SetFileDropList(new StringCollection { copied }));
                // Strg+V in the session window (its KeyUp) sends the copied files for a paste at the remote focus (so does Umschalt+Einfg).
                Ui.Run(() => Priv.Call(window, "OnKeyUp", new KeyEventArgs(Keys.V | Keys.Control)));
                Assert.True(Ui.WaitFor(() => Received(Path.GetFileName(copied)) != null && Priv.Get<string>(s.Support, "lastClipboardFiles") == Received(Path.GetFileName(copied)), 15000));
                Assert.Equal(File.ReadAllBytes(copied), File.ReadAllBytes(Received(Path.GetFileName(copied))));
                // transfer-paste-ready back at the technician: Strg+V goes to the session, the support PC pastes at its focus.
                Assert.True(Ui.WaitFor(() => Status(s.Technician) == "Dateien in das aktuelle Explorer-/Desktop-Ziel eingefügt.", 10000));
                Assert.Equal(new[] { Received(Path.GetFileName(copied)) }, Ui.Run(() => Clipboard.GetFileDropList().Cast<string>().ToArray()));
                Assert.Null(Received(Path.GetFileName(typed)));
            }
        }

        [Fact]
        public void D4_FilesCopiedAtTheSupportLandInTheTechnicianClipboard()
        {
            string copied = Write("vom-kunden-" + tag + ".txt", 9);
            using (Sessions s = Sessions.Connect())
            {
                PollOnly(s.Support, s.Technician);
                Ui.Run(() => Clipboard.SetFileDropList(new StringCollection { copied }));
                Assert.True(Ui.WaitFor(() => Status(s.Technician) == "Dateien sind in der lokalen Zwischenablage · mit Strg+V am gewünschten Ort einfügen.", 15000));
                // Both programs share this process's clipboard, so the support side may see the pasted list and send it again.
                string pasted = Ui.Run(() => Priv.Get<string>(s.Technician, "lastClipboardFiles"));
                Assert.Contains(pasted, NewBatches().Select(batch => Path.Combine(batch, Path.GetFileName(copied))));
                Assert.Equal(File.ReadAllBytes(copied), File.ReadAllBytes(pasted));
            }
        }

        private static long ReceivedBytes(RemoteForm form)
        {
            return Ui.Run(() => Priv.Get<System.Collections.IDictionary>(form, "incomingFiles").Values.Cast<object>().Sum(file => Priv.Get<long>(file, "Received")));
        }

        [Fact]
        public void D5_TransferResumesAtTheLastPositionOrFailsWhenThePeerLostTheFile()
        {
            string large = Write("gross-" + tag + ".bin", 12 * 1024 * 1024);
            using (Sessions s = Sessions.Connect())
            {
                // The relay's notices as the technician gets them when the support PC's link drops (here: right after
                // the first block went out) and comes back; a real drop also ends the support side's session and its partial file.
                Label status = Ui.Run(() => Priv.Get<Label>(s.Technician, "transferStatus"));
                EventHandler dropOnce = null;
                dropOnce = delegate
                {
                    if (!status.Text.StartsWith("Sende " + Path.GetFileName(large))) return;
                    status.TextChanged -= dropOnce;
                    Priv.Call(s.Technician, "ProcessText", "{\"type\":\"peer-left\"}");
                };
                Ui.Run(() => status.TextChanged += dropOnce);
                Send(s.Technician, large);
                Assert.True(Ui.WaitFor(() => Status(s.Technician) == "Dateiübertragung wartet auf Verbindung · startet automatisch beim Wiedereintritt.", 10000));
                long paused = -1, now = ReceivedBytes(s.Support);
                for (int second = 0; second < 10 && now != paused; second++)
                {
                    paused = now;
                    System.Threading.Thread.Sleep(1000);
                    now = ReceivedBytes(s.Support);
                }
                Assert.Equal(paused, now);
                Assert.InRange(paused, 1, 12 * 1024 * 1024 - 1);
                Ui.Run(() => Priv.Call(s.Technician, "ProcessText", "{\"type\":\"peer-ready\",\"channel\":\"data\"}"));
                Assert.True(Idle(s.Technician));
                Assert.Equal("Dateiübertragung abgeschlossen · " + Path.GetFileName(large), Status(s.Technician));
                Assert.True(Ui.WaitFor(() => Received(Path.GetFileName(large)) != null, 30000));
                Assert.Equal(File.ReadAllBytes(large), File.ReadAllBytes(Received(Path.GetFileName(large))));

                // A real drop: the support PC's data socket breaks in the middle of a file and it reconnects by itself without
                // the partial file. The file cannot be continued: both sides say so and the log says "Fehlgeschlagen".
                string broken = Path.GetFileName(Write("abbruch-" + tag + ".bin", 16 * 1024 * 1024));
                IDisposable socket = Ui.Run(() => Priv.Get<IDisposable>(s.Support, "socket"));
                dropOnce = delegate
                {
                    if (!status.Text.StartsWith("Sende " + broken)) return;
                    status.TextChanged -= dropOnce;
                    socket.Dispose();
                };
                Ui.Run(() => status.TextChanged += dropOnce);
                Send(s.Technician, Path.Combine(source, broken));
                Assert.True(Idle(s.Technician));
                Assert.Equal("Dateiübertragung fehlgeschlagen: Gegenstelle hat die Datei nicht angenommen.", Status(s.Technician));
                Assert.True(Ui.WaitFor(() => Status(s.Support) == "Gegenstelle hat die Dateiübertragung abgebrochen.", 10000), Status(s.Support));
                Assert.Null(Received(broken));
                string[] logged = TransferLog().Where(line => line.Contains(broken)).ToArray();
                Assert.Contains(logged, line => line.EndsWith("\tFehlgeschlagen"));
                Assert.DoesNotContain(logged, line => line.EndsWith("\tErfolgreich"));
            }
        }
    }
}
