using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OblaVan;

namespace JaldeLia.Tests
{
    /// <summary>
    /// A running relay session for tests: the support program registered at the relay stand-in and a technician
    /// connected to it by CT-ID and password the way the technician program does it (its "Verbinden" of the connect
    /// header opens a dedicated session window with the progress dialog). The technician main window is not shown,
    /// so its licence check never runs. Usage: <c>using (Sessions s = Sessions.Connect()) { s.Support ... s.Technician ... }</c>.
    /// </summary>
    public sealed class Sessions : IDisposable
    {
        /// <summary>The support program ("JaldeLia Support", the host).</summary>
        public RemoteForm Support { get; private set; }
        /// <summary>The technician program's main form (never shown).</summary>
        public RemoteForm Main { get; private set; }
        /// <summary>The dedicated technician session (RemoteForm(false,false,true)) that holds the live session.</summary>
        public RemoteForm Technician { get; private set; }
        public string SupportId { get; private set; }
        public string Password { get; private set; }

        /// <summary>
        /// Starts the support program of a new support PC (its settings file is removed first, so it gets its own
        /// CT-ID and password) against the relay stand-in and waits until it is registered.
        /// </summary>
        public static RemoteForm StartSupport()
        {
            StandIns.Ensure();
            File.Delete(Path.Combine(Ui.Home, ".local", "share", "JaldeLia", "Support.settings"));
            RemoteForm support = Ui.NewForm(true);
            Ui.Run(() =>
            {
                Priv.Get<TextBox>(support, "relay").Text = StandIns.RelayUrl;
                support.Show();
            });
            if (!Ui.WaitFor(() => Priv.Get<bool>(support, "connected"), 20000))
            {
                string state = Ui.Run(() => Priv.Get<Label>(support, "status").Text);
                Stop(support);
                throw new TimeoutException("Der Support-Client hat sich nicht beim Relay angemeldet: " + state);
            }
            return support;
        }

        /// <summary>Starts the support program, connects a technician by its CT-ID and password and waits for the live image.</summary>
        public static Sessions Connect()
        {
            return Connect(StartSupport(), null);
        }

        /// <summary>
        /// Connects a technician to a running support form and waits for the live image. password null: the support
        /// form's own password; "": no password, so the user at the support PC is asked (answer it with Dialogs).
        /// </summary>
        public static Sessions Connect(RemoteForm support, string password)
        {
            Sessions session = new Sessions { Support = support };
            try
            {
                session.SupportId = Ui.Run(() => Priv.Get<string>(support, "supportDeviceId"));
                session.Password = Ui.Run(() => Priv.Get<string>(support, "supportAccessPassword"));
                session.Main = Dial(session.SupportId, password ?? session.Password);
                session.Technician = LastSession(session.Main);
                if (session.Technician == null) throw new InvalidOperationException("Es wurde keine Technikersitzung geöffnet.");
                RemoteForm technician = session.Technician;
                if (!Ui.WaitFor(() => Priv.Get<AspectRatioPictureBox>(technician, "screen").Image != null, 20000))
                    throw new TimeoutException("Kein Livebild: " + Ui.Run(() => Priv.Get<Label>(technician, "status").Text));
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Creates the technician program's main form (not shown) against the relay stand-in, enters CT-ID and password
        /// in its connect header and connects by ID (what its "Verbinden" does for an ID that is no known device yet);
        /// returns once the connection's progress dialog has closed.
        /// </summary>
        public static RemoteForm Dial(string id, string password)
        {
            StandIns.Ensure();
            RemoteForm main = Ui.NewForm(false);
            Ui.Run(() =>
            {
                Priv.Get<TextBox>(main, "relay").Text = StandIns.RelayUrl;
                Priv.Get<TextBox>(main, "modernConnectId").Text = id;
                Priv.Get<TextBox>(main, "modernQuickPassword").Text = password;
            });
            Ui.Run(() => Priv.CallAsync(main, "ConnectModernById"));
            return main;
        }

        /// <summary>The dedicated technician session that the main form opened last (null if none).</summary>
        public static RemoteForm LastSession(RemoteForm main)
        {
            return Ui.Run(() =>
            {
                List<RemoteForm> children = Priv.Get<List<RemoteForm>>(main, "parallelTechnicianSessions");
                return children.Count > 0 ? children[children.Count - 1] : null;
            });
        }

        /// <summary>
        /// Answers the support PC's "Techniker zulassen" dialog with the given button ("Zulassen", "Ablehnen").
        /// Both programs share one UI thread in the tests, so that dialog opens inside the technician's progress
        /// dialog; Mono drops the progress dialog's Close while the inner dialog is open, so it is closed once more.
        /// </summary>
        public static void AnswerApproval(string button)
        {
            Dialogs.Handle(dialog =>
            {
                if (dialog.Text != "Techniker zulassen" || !Dialogs.Click(dialog, button)) return false;
                Timer later = new Timer { Interval = 300 };
                later.Tick += delegate
                {
                    later.Dispose();
                    foreach (Form progress in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Verbindung wird aufgebaut").ToList()) progress.Close();
                };
                later.Start();
                return true;
            });
        }

        /// <summary>Ends the session on both sides (as closing both programs does) and disposes the forms.</summary>
        public void Dispose()
        {
            Stop(Technician);
            Stop(Support);
            Stop(Main);
        }

        /// <summary>Ends a form's relay session without the automatic reconnect of the support client and disposes the form.</summary>
        public static void Stop(RemoteForm form)
        {
            if (form == null) return;
            Ui.Run(() =>
            {
                if (form.IsDisposed) return;
                Priv.Set(form, "modernProgramClosing", true);
                Priv.Call(form, "StopSession", "Test beendet.");
            });
            Ui.Close(form);
        }
    }
}
