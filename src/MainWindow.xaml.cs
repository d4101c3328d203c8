/*
 * Hosts the main view. It checks that telvalor.exe sits beside the app, builds the client and view
 * model over it, and answers view-model events with a tray balloon, message boxes, a relaunch or a
 * support window. When loaded it syncs the hero mark, reopens a support chat that is still open,
 * and then runs the view model's initialisation, in that order. The hero mark follows IsBusy and
 * ProtectionBrush through PropertyChanged. At most one SupportWindow exists at a time, and closing
 * this window closes it and removes the tray icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Forms;
using TelvaLor.Ui.Services;
using TelvaLor.Ui.ViewModels;

namespace TelvaLor.Ui
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _vm;
        private NotifyIcon _tray;
        private ITorvavoClient _torvavo;
        private SupportWindow _support;
        private bool _wasProtected;

        public MainWindow()
        {
            InitializeComponent();
            string exe = TorvavoClient.DefaultExePath();
            // If the exe is missing, the constructor returns before _vm, _torvavo or any handler
            // is set, so the members below guard against those nulls.
            if (!File.Exists(exe))
            {
                System.Windows.MessageBox.Show("לא נמצא telvalor.exe לצד התוכנה:\n" + exe, "TORVAVO Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
                return;
            }
            _torvavo = new TorvavoClient(exe);
            _vm = new MainViewModel(_torvavo);
            DataContext = _vm;
            _vm.QuotaAlert += OnQuotaAlert;
            _vm.RelaunchRequested += OnRelaunch;
            _vm.DownloadResult += OnDownloadResult;
            _vm.PropertyChanged += Vm_PropertyChanged;
            LoadWindowIcon();
            SetupTray();
            BrandLogo.MouseLeftButtonDown += delegate { _vm.LogoClickCommand.Execute(null); };
            ObLogo.MouseLeftButtonDown += delegate { _vm.LogoClickCommand.Execute(null); };
            Loaded += async delegate { SyncHeroMark(); await ResumeSupportAsync(); await _vm.InitAsync(); };
            Closing += MainWindow_Closing;
        }

        private void SyncHeroMark()
        {
            if (_vm == null) return;
            // Protection is read by brush identity: TealDk means protected and Muted means
            // offline.
            bool isProtected = ReferenceEquals(_vm.ProtectionBrush, Palette.TealDk);
            // Busy takes priority over every other state. Otherwise Done is chosen on the change
            // into protected and kept while protection lasts and the mark still shows Done.
            // Example: unprotected, then TealDk arrives, giving Done; a later sync with TealDk
            // still set keeps Done, and assigning the same State again does not replay it.
            TorvavoMarkState state = _vm.IsBusy ? TorvavoMarkState.Thinking
                : ReferenceEquals(_vm.ProtectionBrush, Palette.Muted) ? TorvavoMarkState.Offline
                : isProtected && !_wasProtected ? TorvavoMarkState.Done
                : isProtected && HeroMark.State == TorvavoMarkState.Done ? TorvavoMarkState.Done
                : TorvavoMarkState.Static;
            // _wasProtected is updated on every call, so Done fires only on the edge and not on
            // each later sync.
            _wasProtected = isProtected;
            HeroMark.State = state;
        }

        private void Vm_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsBusy" || e.PropertyName == "ProtectionBrush") SyncHeroMark();
        }

        /// <summary>The TORVAVO mark as the taskbar and alt-tab icon, not the generic exe icon.</summary>
        private void LoadWindowIcon()
        {
            try
            {
                string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvalor.ico");
                if (File.Exists(ico)) Icon = BitmapFrame.Create(new Uri(ico), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            catch { }
        }

        private void SetupTray()
        {
            _tray = new NotifyIcon { Text = "TORVAVO Desktop", Visible = true };
            try
            {
                string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvalor.ico");
                _tray.Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Information;
            }
            catch { _tray.Icon = SystemIcons.Information; }
        }

        // ---- support chat ----

        public void OpenSupport()
        {
            if (_torvavo == null) return;
            // A second request only brings the existing support window forward.
            if (_support != null) { _support.ComeForward(); return; }
            _support = new SupportWindow(_torvavo);
            _support.ViewModel.RelaunchRequested += OnRelaunch;
            _support.ViewModel.ScreenRequested += OnSupportScreen;
            // Clearing the field on close lets the next request build a fresh window.
            _support.Closed += delegate { _support = null; };
            _support.Show();
        }

        /// <summary>
        /// Support can ask for the account screen: switch straight to it and bring
        /// this window forward.
        /// </summary>
        private void OnSupportScreen(string screen)
        {
            if (screen != "account" || _vm == null) return;
            _vm.GoAccountCommand.Execute(null);
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        /// <summary>
        /// A chat can span an app restart, so an open conversation comes back on
        /// its own. Quiet: a failed probe just means there is nothing to resume.
        /// </summary>
        private async Task ResumeSupportAsync()
        {
            try
            {
                TorvavoResult r = await _torvavo.RunAsync(new[] { "support-chat", "status" }, null);
                // When the run reports failure, s stays null and no window opens.
                SupportChatStatus s = r.Ok ? Json.Parse<SupportChatStatus>(r.StdOut) : null;
                if (s != null && s.Open) OpenSupport();
            }
            catch { }
        }

        private void OnQuotaAlert(string title, string message)
        {
            // The balloon is asked to show for 8000 ms.
            try { _tray?.ShowBalloonTip(8000, title, message, ToolTipIcon.Warning); } catch { }
        }

        private void OnDownloadResult(string message, bool ok)
        {
            try { System.Windows.MessageBox.Show(this, message, ok ? "ההורדה הושלמה" : "ההורדה נכשלה", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning); }
            catch { }
        }

        private void OnRelaunch()
        {
            try
            {
                string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvalor-launch.exe");
                // The replacement process is started before this window closes; if starting it
                // throws, Close below is skipped.
                if (File.Exists(launcher)) System.Diagnostics.Process.Start(launcher);
                else System.Diagnostics.Process.Start(Assembly.GetExecutingAssembly().Location);
            }
            catch (Exception ex)
            {
                // Without a new instance the window stays open, so the app does not vanish unseen.
                System.Windows.MessageBox.Show(this, "ההפעלה מחדש נכשלה:\n" + ex.Message, "TORVAVO Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Close();
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // _vm is null when startup stopped because the exe was missing.
            _vm?.OnClosing();
            try { _support?.Close(); } catch { }
            try { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } } catch { }
        }
    }
}
