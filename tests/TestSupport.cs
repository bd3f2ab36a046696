using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OblaVan;

namespace JaldeLia.Tests
{
    /// <summary>
    /// Runs the program's forms on one STA thread with a message loop, as Mono needs for WinForms.
    /// Every test reaches the forms only through this thread. HOME and the XDG folders point at a
    /// fresh folder per test run, so settings, logs, screenshots and videos never touch the user's own.
    /// </summary>
    public static class Ui
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "jaldelia-tests-" + Process.GetCurrentProcess().Id);
        private static readonly SynchronizationContext context;
        private static readonly Thread uiThread;

        static Ui()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            // Mono reads HOME only once at start; the user folders follow these variables at every call.
            foreach (string folder in new[] { "PICTURES", "VIDEOS", "DOCUMENTS", "DESKTOP", "DOWNLOAD", "MUSIC" })
                Environment.SetEnvironmentVariable("XDG_" + folder + "_DIR", Path.Combine(Home, folder.Substring(0, 1) + folder.Substring(1).ToLowerInvariant()));
            ManualResetEventSlim ready = new ManualResetEventSlim();
            SynchronizationContext captured = null;
            Thread thread = new Thread(() =>
            {
                Application.EnableVisualStyles();
                captured = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(captured);
                System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 100 };
                dialogTimer.Tick += delegate { Dialogs.Poll(); };
                dialogTimer.Start();
                // A dialog that opens and closes between two ticks (a quick connection's progress) is still seen when the loop idles.
                Application.Idle += delegate { Dialogs.Poll(); };
                ready.Set();
                Application.Run(new ApplicationContext());
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!ready.Wait(TimeSpan.FromMinutes(1))) throw new TimeoutException("Der UI-Thread der Tests ist nicht gestartet.");
            context = captured;
            uiThread = thread;
        }

        /// <summary>
        /// Runs the work on the UI thread (at once when called there) and waits for it, at most two minutes: work that opens
        /// a modal dialog nobody answers fails the test with the dialogs seen instead of holding the whole run.
        /// </summary>
        public static T Run<T>(Func<T> work)
        {
            T result = default(T);
            Exception error = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            SendOrPostCallback call = delegate { try { result = work(); } catch (Exception ex) { error = ex; } finally { done.Set(); } };
            if (Thread.CurrentThread == uiThread) call(null);
            else context.Post(call, null);
            if (!done.Wait(TimeSpan.FromMinutes(2)))
                throw new TimeoutException("UI-Aufruf nicht beendet; zuletzt gesehene Dialoge: " + Dialogs.Seen());
            if (error != null) throw new TargetInvocationException(error);
            return result;
        }

        public static void Run(Action work)
        {
            Run<object>(() => { work(); return null; });
        }

        /// <summary>Starts async work on the UI thread and waits for it while the UI thread keeps pumping.</summary>
        public static T Await<T>(Func<Task<T>> work, int timeoutMs = 30000)
        {
            Task<T> task = Run(work);
            if (!task.Wait(timeoutMs)) throw new TimeoutException("UI-Aufgabe nicht rechtzeitig beendet.");
            return task.Result;
        }

        public static void Await(Func<Task> work, int timeoutMs = 30000)
        {
            Await<object>(async () => { await work(); return null; }, timeoutMs);
        }

        /// <summary>Waits until the condition, checked on the UI thread, holds.</summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (Run(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public static RemoteForm NewForm(bool supportClient)
        {
            return Run(() => new RemoteForm(supportClient));
        }

        /// <summary>Creates the program's private constructor form (support, transient share, dedicated session).</summary>
        public static RemoteForm NewForm(bool supportClient, bool transientShare, bool dedicatedSession)
        {
            return Run(() => (RemoteForm)typeof(RemoteForm).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(bool), typeof(bool), typeof(bool) }, null).Invoke(new object[] { supportClient, transientShare, dedicatedSession }));
        }

        public static void Close(params Form[] forms)
        {
            Run(() =>
            {
                foreach (Form form in forms)
                {
                    if (form == null || form.IsDisposed) continue;
                    try { Priv.Set(form, "modernProgramClosing", true); } catch (MissingMemberException) { }
                    form.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Answers the program's modal dialogs (message boxes, prompts) from the test, and keeps what they said.
    /// A handler gets each newly opened modal form; returning true marks it as handled.
    /// </summary>
    public static class Dialogs
    {
        private static readonly List<Func<Form, bool>> handlers = new List<Func<Form, bool>>();
        private static readonly HashSet<Form> seen = new HashSet<Form>();
        public static readonly List<string> Texts = new List<string>();

        public static void Handle(Func<Form, bool> handler)
        {
            lock (handlers) handlers.Add(handler);
        }

        public static void Clear()
        {
            lock (handlers) { handlers.Clear(); Texts.Clear(); }
        }

        public static string Seen()
        {
            lock (handlers) return string.Join(" || ", Texts);
        }

        public static bool Saw(string part)
        {
            lock (handlers) return Texts.Any(t => t.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Clicks the dialog's button with that text, else its first button whose text contains it ("OK" is not "Protokoll kopieren").</summary>
        public static bool Click(Form dialog, string buttonText)
        {
            Button[] buttons = AllControls(dialog).OfType<Button>().Where(b => b.Visible).ToArray();
            Button button = buttons.FirstOrDefault(b => string.Equals(b.Text, buttonText, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(b => b.Text.IndexOf(buttonText, StringComparison.OrdinalIgnoreCase) >= 0);
            if (button == null) return false;
            button.PerformClick();
            return true;
        }

        /// <summary>Closes every modal dialog it sees by clicking its first button that matches one of the texts, else by closing it.</summary>
        public static void AnswerAll(params string[] buttonTexts)
        {
            Handle(dialog =>
            {
                foreach (string text in buttonTexts) if (Click(dialog, text)) return true;
                dialog.Close();
                return true;
            });
        }

        public static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in AllControls(child)) yield return inner;
            }
        }

        internal static void Poll()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Modal || !form.Visible || form.IsDisposed || seen.Contains(form)) continue;
                seen.Add(form);
                string text = form.Text + " | " + string.Join(" | ", AllControls(form).Where(c => c is Label || c is TextBox).Select(c => c.Text));
                List<Func<Form, bool>> current;
                lock (handlers) { Texts.Add(text); current = handlers.ToList(); }
                foreach (Func<Form, bool> handler in current)
                {
                    if (handler(form)) break;
                }
            }
        }
    }

    /// <summary>Reads and calls the program's private members, the way the program itself joins them.</summary>
    public static class Priv
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            FieldInfo field = type.GetField(name, All);
            if (field != null) return (T)field.GetValue(instance);
            PropertyInfo property = type.GetProperty(name, All);
            if (property != null) return (T)property.GetValue(instance);
            throw new MissingMemberException(type.Name, name);
        }

        public static void Set(object target, string name, object value)
        {
            Type type = target.GetType();
            FieldInfo field = type.GetField(name, All);
            if (field != null) { field.SetValue(target, value); return; }
            PropertyInfo property = type.GetProperty(name, All);
            if (property != null) { property.SetValue(target, value); return; }
            throw new MissingMemberException(type.Name, name);
        }

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            object instance = target is Type ? null : target;
            MethodInfo method = type.GetMethods(All).FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Zip(args, (p, a) => a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
            if (method == null) throw new MissingMethodException(type.Name, name);
            try { return method.Invoke(instance, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public static Task CallAsync(object target, string name, params object[] args)
        {
            return (Task)Call(target, name, args);
        }

        /// <summary>Finds a control of the form by its text (e.g. a button "Kopieren").</summary>
        public static T Find<T>(Control root, string text) where T : Control
        {
            return Dialogs.AllControls(root).OfType<T>().FirstOrDefault(c => c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }

    /// <summary>
    /// The stand-ins of stubs/ (relay, JALDELIA, ZalmerexTankstellenService API, update host). Starts stubs/run.sh
    /// once per test run when the relay port is not open yet, and waits until every port answers.
    /// </summary>
    public static class StandIns
    {
        public const string RelayUrl = "ws://127.0.0.1:8780/ws";
        public const string JaldeLiaUrl = "https://127.0.0.1:8443";
        public const string TankServiceUrl = "http://127.0.0.1:8765";
        private static readonly object sync = new object();
        private static bool started;

        public static void Ensure()
        {
            lock (sync)
            {
                if (started) return;
                if (!PortOpen(8780))
                {
                    string root = RepositoryRoot();
                    ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "run.sh") + "\"")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                    };
                    Process process = Process.Start(start);
                    process.OutputDataReceived += delegate { };
                    process.ErrorDataReceived += delegate { };
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    AppDomain.CurrentDomain.ProcessExit += delegate { try { if (!process.HasExited) process.Kill(); } catch { } };
                }
                Stopwatch watch = Stopwatch.StartNew();
                while (!(PortOpen(8780) && PortOpen(8765) && PortOpen(8443)))
                {
                    if (watch.Elapsed > TimeSpan.FromMinutes(3)) throw new TimeoutException("Die Stand-ins aus stubs/ sind nicht gestartet.");
                    Thread.Sleep(250);
                }
                started = true;
            }
        }

        public static string RepositoryRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static bool PortOpen(int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    return client.ConnectAsync("127.0.0.1", port).Wait(300) && client.Connected;
                }
            }
            catch { return false; }
        }
    }
}
