using System;
using System.Collections.Generic;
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
    /// <summary>The connection logs (issue 15: M1 Techniker-Log, M2 access log of the support PC), with the relay and JALDELIA stand-ins.</summary>
    [Collection("ui")]
    public class LogTests
    {
        [Fact]
        public void M1_TwoSessionsWithAScreenshotEachShowInTheTechnicianLog()
        {
            string email = "protokoll-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@jaldelia.test";
            Stand("/standin/users", new { email, password = "Protokoll-Technik-1", first_name = "Mia", last_name = "Protokoll", role = "technician" });
            string key = (string)Stand("/standin/program-key", new { email })["program_key"];
            using (new SupportTests.SavedSettings("Fernwartung.settings")) using (new SupportTests.SavedSettings("Techniker-Verbindungen.tsv", true))
            {
                RemoteForm main = Ui.NewForm(false), support = null;
                Ui.Run(() =>
                {
                    Priv.Set(main, "jaldeLiaServerUrl", StandIns.JaldeLiaUrl); Priv.Set(main, "jaldeLiaProgramKey", key);
                    Priv.Set(main, "technicianName", "Mia Protokoll"); Priv.Call(main, "SaveSettings");
                });
                Sessions.AnswerApproval("Zulassen");
                Dialogs.AnswerAll("OK");
                try
                {
                    support = Sessions.StartSupport();
                    for (int i = 0; i < 2; i++)
                    {
                        Sessions session = Sessions.Connect(support, null);
                        RemoteForm technician = session.Technician;
                        try
                        {
                            // The toolbar button is off while the automatic start screenshot is saved; a click then counts once.
                            Assert.True(Ui.WaitFor(() =>
                            {
                                Button shot = Priv.Get<Button>(technician, "technicianToolbarScreenshot");
                                if (shot.Enabled && Priv.Get<int>(technician, "technicianLogScreenshotCount") == 0) shot.PerformClick();
                                return Priv.Get<int>(technician, "technicianLogScreenshotCount") == 1;
                            }), "Screenshot");
                            System.Threading.Thread.Sleep(1200);
                        }
                        finally { Sessions.Stop(technician); Sessions.Stop(session.Main); }
                    }
                    Dialogs.Clear();
                    Later(() => Priv.Call(Dialogs.AllControls(main).OfType<Button>().First(b => b.Text.EndsWith("Techniker-Log")), "OnClick", EventArgs.Empty));
                    Form log = SupportTests.WaitFor("Techniker-Log");
                    DataGridView[] grids = Ui.Run(() => Dialogs.AllControls(log).OfType<DataGridView>().ToArray());
                    string[][] sessions = Rows(grids[0]);
                    Assert.Equal(2, sessions.Length);
                    string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                    foreach (string[] row in sessions)
                    {
                        Assert.Matches("^00:00:(0[1-9]|[1-5][0-9])$", row[2]);
                        Assert.Equal(new[] { id, "1" }, new[] { row[5], row[9] });
                    }
                    Assert.True(Ui.WaitFor(() => Rows(grids[2]).Count(r => r[4] == "remote.session_start") == 2), "Serverprotokoll");
                    Assert.All(Rows(grids[2]), r => Assert.Equal("Mia Protokoll", r[1]));
                    Later(() => Priv.Find<Button>(log, "Schließen").PerformClick());
                    Assert.True(Ui.WaitFor(() => log.IsDisposed), "Techniker-Log schließen");
                }
                finally
                {
                    Dialogs.Clear();
                    Sessions.Stop(support); Ui.Close(main);
                }
            }
        }

        [Fact]
        public void M1_ServerProtocolWithoutJaldeLiaSaysItIsNotSetUp()
        {
            using (new SupportTests.SavedSettings("Fernwartung.settings", true))
            {
                RemoteForm main = Ui.NewForm(false);
                try
                {
                    Later(() => Priv.Call(main, "OpenTechnicianConnectionLog"));
                    Form log = SupportTests.WaitFor("Techniker-Log");
                    DataGridView server = Ui.Run(() => Dialogs.AllControls(log).OfType<DataGridView>().Last());
                    Assert.True(Ui.WaitFor(() => Rows(server).Length == 1));
                    Assert.Equal(new[] { "Fehler", "Die JALDELIA-Anbindung ist noch nicht eingerichtet." }, Rows(server)[0].Skip(4));
                    Later(() => Priv.Find<Button>(log, "Schließen").PerformClick());
                    Assert.True(Ui.WaitFor(() => log.IsDisposed));
                }
                finally { Ui.Close(main); }
            }
        }

        [Fact]
        public void M2_AccessLogShowsBothTechniciansAndAnEmptyListForAnUnknownName()
        {
            using (new SupportTests.SavedSettings("Support.settings")) using (new SupportTests.SavedSettings("Fernwartung.settings")) using (new SupportTests.SavedSettings("Support-Verbindungen.tsv", true))
            {
                RemoteForm support = Sessions.StartSupport();
                List<RemoteForm> mains = new List<RemoteForm>();
                try
                {
                    string id = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId")), password = Ui.Run(() => Priv.Get<string>(support, "supportAccessPassword"));
                    foreach (string name in new[] { "Anna Technik", "Bernd Technik" })
                    {
                        mains.Add(SupportTests.Technician(id, password, "", name, false));
                        RemoteForm session = Sessions.LastSession(mains.Last());
                        Assert.True(Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(session, "screen").Image != null));
                    }
                    Assert.StartsWith("Verbundene Techniker (2):", Ui.Run(() => Priv.Get<Label>(support, "modernSupportTechnicians").Text));
                    foreach (RemoteForm main in mains) Sessions.Stop(Sessions.LastSession(main));
                    Assert.True(Ui.WaitFor(() => Priv.Get<Label>(support, "modernSupportTechnicians").Text == "Verbundene Techniker: keine"));
                    string[][] rows = SupportTests.AccessLog(support, "");
                    Assert.Equal(new[] { "Anna Technik", "Bernd Technik" }, rows.Select(r => r[3]).OrderBy(n => n));
                    Assert.All(rows, r => Assert.Equal("Beendet", r[8]));
                    string[] lines = File.ReadAllLines(Path.Combine(Ui.Home, ".local", "share", "JaldeLia", "Support-Verbindungen.tsv"));
                    foreach (string name in new[] { "Anna Technik", "Bernd Technik" })
                        Assert.Equal(new[] { "START", "ENDE" }, lines.Select(l => l.Split('\t')).Where(f => f[4] == name).Select(f => f[1]));
                    Assert.Empty(SupportTests.AccessLog(support, "Zacharias"));
                    Assert.Equal("Bernd Technik", Assert.Single(SupportTests.AccessLog(support, "bernd*"))[3]);
                }
                finally { Sessions.Stop(support); foreach (RemoteForm main in mains) Sessions.Stop(main); }
            }
        }

        private static string[][] Rows(DataGridView grid)
        {
            return Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).ToArray());
        }

        private static void Later(Action action) { Ui.Run(() => System.Threading.SynchronizationContext.Current.Post(delegate { action(); }, null)); }

        private static Dictionary<string, object> Stand(string path, object body)
        {
            StandIns.Ensure();
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(client.UploadString(StandIns.JaldeLiaUrl + path, new JavaScriptSerializer().Serialize(body)));
            }
        }
    }
}
