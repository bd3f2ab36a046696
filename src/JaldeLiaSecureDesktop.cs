using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace OblaVan
{
    /// <summary>
    /// Bildaufnahme und Eingaben des SYSTEM-Dienstagenten auf dem jeweils aktiven
    /// Eingabedesktop (Standarddesktop, Anmelde- bzw. UAC-Desktop). Alle Aufträge laufen
    /// auf einem eigenen Thread, der vor jedem Auftrag per OpenInputDesktop/SetThreadDesktop
    /// an den aktuellen Eingabedesktop gebunden wird.
    /// </summary>
    public sealed class JaldeLiaSecureDesktop : IDisposable
    {
        private const uint MaximumAllowed = 0x02000000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetThreadDesktop(IntPtr desktop);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseDesktop(IntPtr desktop);

        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly Thread worker;
        private IntPtr attachedDesktop = IntPtr.Zero;
        private bool disposed;

        public JaldeLiaSecureDesktop()
        {
            worker = new Thread(Run);
            worker.IsBackground = true;
            worker.Name = "JaldeLia Eingabedesktop";
            worker.Start();
        }

        public T Invoke<T>(Func<T> function)
        {
            if (function == null) throw new ArgumentNullException("function");
            if (disposed) throw new ObjectDisposedException("JaldeLiaSecureDesktop");
            if (Thread.CurrentThread == worker)
            {
                AttachToInputDesktop();
                return function();
            }
            T result = default(T);
            Exception failure = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim(false))
            {
                work.Add(delegate
                {
                    try
                    {
                        AttachToInputDesktop();
                        result = function();
                    }
                    catch (Exception exception)
                    {
                        failure = exception;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
            return result;
        }

        public void Invoke(Action action)
        {
            if (action == null) throw new ArgumentNullException("action");
            Invoke<bool>(delegate
            {
                action();
                return true;
            });
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            work.CompleteAdding();
            if (Thread.CurrentThread != worker) worker.Join(TimeSpan.FromSeconds(5));
        }

        private void Run()
        {
            foreach (Action item in work.GetConsumingEnumerable())
            {
                item();
            }
            if (attachedDesktop != IntPtr.Zero)
            {
                try { CloseDesktop(attachedDesktop); } catch { }
                attachedDesktop = IntPtr.Zero;
            }
        }

        // Der Eingabedesktop wechselt z. B. bei Strg+Alt+Entf oder UAC; daher wird vor jedem
        // Auftrag neu gebunden. Der Thread besitzt keine Fenster, damit SetThreadDesktop gelingt.
        private void AttachToInputDesktop()
        {
            IntPtr desktop = OpenInputDesktop(0, false, MaximumAllowed);
            if (desktop == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Der aktive Eingabedesktop konnte nicht geöffnet werden.");
            }
            if (!SetThreadDesktop(desktop))
            {
                int error = Marshal.GetLastWin32Error();
                CloseDesktop(desktop);
                throw new Win32Exception(error, "Der Dienstagent konnte nicht zum aktiven Eingabedesktop wechseln.");
            }
            if (attachedDesktop != IntPtr.Zero) CloseDesktop(attachedDesktop);
            attachedDesktop = desktop;
        }
    }
}
