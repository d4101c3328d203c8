/*
 * Keeps the GUI to one instance per session with a named mutex. A later launch opens no window: it
 * signals the running instance through one of two named auto-reset events, choosing the support
 * event when its arguments include --support, and then shuts down. The first instance creates both
 * events and starts one background thread per event. Each thread waits on its event and hands the
 * work to the UI dispatcher, and OnExit releases everything.
 */
using System;
using System.Threading;
using System.Windows;

namespace TelvaLor.Ui
{
    public partial class App : Application
    {
        private const string InstanceMutexName = @"Local\TelvaLor-GUI-single-instance";
        private const string ShowEventName = @"Local\TelvaLor-GUI-show";
        private const string SupportEventName = @"Local\TelvaLor-GUI-support";
        private const string SupportArg = "--support";

        private Mutex _instanceMutex;
        private EventWaitHandle _showEvent;
        private EventWaitHandle _supportEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool first;
            // first is true only for the process that created the mutex, and that process also
            // owns it from here on.
            _instanceMutex = new Mutex(true, InstanceMutexName, out first);
            bool wantSupport = Array.IndexOf(e.Args, SupportArg) >= 0;
            if (!first)
            {
                try
                {
                    EventWaitHandle ev;
                    // TryOpenExisting fails quietly if the first instance has not yet created the
                    // event, so the signal is dropped and this launch still exits.
                    if (EventWaitHandle.TryOpenExisting(wantSupport ? SupportEventName : ShowEventName, out ev))
                    {
                        ev.Set();
                        ev.Dispose();
                    }
                }
                catch { }
                Shutdown();
                return;
            }

            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // Each event field is assigned before its watcher thread starts, because the thread
            // waits on the field straight away.
            new Thread(WatchForShowRequests) { IsBackground = true }.Start();
            _supportEvent = new EventWaitHandle(false, EventResetMode.AutoReset, SupportEventName);
            new Thread(WatchForSupportRequests) { IsBackground = true }.Start();

            base.OnStartup(e);
            MainWindow window = new MainWindow();
            window.Show();
            if (wantSupport) window.OpenSupport();
        }

        private void WatchForSupportRequests()
        {
            while (true)
            {
                // WaitOne throws once OnExit has disposed the event, which ends the loop.
                try { _supportEvent.WaitOne(); }
                catch { break; }
                Dispatcher.BeginInvoke((Action)delegate
                {
                    (MainWindow as MainWindow)?.OpenSupport();
                });
            }
        }

        private void WatchForShowRequests()
        {
            while (true)
            {
                try { _showEvent.WaitOne(); }
                catch { break; }
                Dispatcher.BeginInvoke((Action)SurfaceMainWindow);
            }
        }

        private void SurfaceMainWindow()
        {
            Window window = MainWindow;
            if (window == null) return;
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();
            // Toggling Topmost on and off lifts the window above the others without leaving it
            // pinned there.
            window.Topmost = true;
            window.Topmost = false;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try { _showEvent?.Dispose(); } catch { }
            try { _supportEvent?.Dispose(); } catch { }
            // A second instance reaches OnExit without owning the mutex, so ReleaseMutex throws
            // there and the exception is swallowed.
            try { _instanceMutex?.ReleaseMutex(); } catch { }
            try { _instanceMutex?.Dispose(); } catch { }
            base.OnExit(e);
        }
    }
}
