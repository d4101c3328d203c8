using System;
using System.IO;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TelvaLor.Ui.Services;
using TelvaLor.Ui.ViewModels;

namespace TelvaLor.Ui;

/// <summary>
/// Support chat window. The session already exists when it opens. Polls for new messages,
/// keeps the newest row in view, and can surface itself or preview a photo on request.
/// </summary>
public partial class SupportWindow : Window
{
    private readonly SupportChatVm _vm;
    private readonly DispatcherTimer _timer;

    public SupportChatVm ViewModel => _vm;

    public SupportWindow(ITorvavoClient torvavo)
    {
        InitializeComponent();
        _vm = new SupportChatVm(torvavo);
        DataContext = _vm;

        // Icon set EXPLICITLY: the Window shares its Owner's taskbar button, so an unset Icon
        // showed the default app icon.
        try
        {
            // Looked up beside the executable; a missing file keeps the default icon, and a load
            // failure is swallowed so the window still opens.
            var ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telvalor.ico");
            if (File.Exists(ico))
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ico), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        }
        catch { }

        // Scroll reactively whenever a row lands.
        _vm.Items.CollectionChanged += OnRows;
        _vm.Attention += ComeForward;
        _vm.PictureRequested += ShowPicture;
        // Ended stops the timer before closing so no further tick polls a finished session.
        _vm.Ended += () => { _timer.Stop(); Close(); };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Ticks are not awaited by the timer: a poll slower than 4 seconds can overlap the next
        // one.
        _timer.Tick += async (_, _) => await _vm.PollAsync();

        // First poll runs on Loaded, before the timer starts; the timer starts only when that poll
        // returns true, so a session already over never starts polling.
        Loaded += async (_, _) =>
        {
            if (await _vm.PollAsync()) _timer.Start();  // stop polling once the session ended
            DraftBox.Focus();
        };
        Closing += OnClosing;
    }

    private void OnRows(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // After layout: a CollectionChanged raised DURING ItemsControl's own refresh would
        // scroll to a stale extent and leave the new row below the fold.
        Dispatcher.BeginInvoke(() => Scroller.ScrollToEnd(), DispatcherPriority.Background);
    }

    /// Opens a photo the user sent to support in a preview window.
    private void ShowPicture(string path)
    {
        // A null source means the picture could not be loaded; no preview window opens then.
        var source = SupportChatItemVm.LoadPicture(path);
        if (source == null) return;

        var image = new Image { Source = source, Stretch = System.Windows.Media.Stretch.Uniform,
            FlowDirection = FlowDirection.LeftToRight, Cursor = Cursors.Hand,
            ToolTip = "לחיצה מחליפה בין התאמה לחלון לבין גודל מלא" };
        var scroll = new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Background = System.Windows.Media.Brushes.Black,
            FlowDirection = FlowDirection.LeftToRight };

        // Clicking the photo toggles between fit-to-window (the default) and actual size.
        // Stretch and scrollbar go TOGETHER: Uniform FILLS the viewport it's shown in, so
        // scrollbars there would do nothing; at actual size the picture can grow past it and needs them.
        bool fit = true;
        // fit starts true to match the initial Uniform stretch and disabled scrollbars; each click
        // flips all three together.
        image.MouseLeftButtonUp += (_, _) =>
        {
            fit = !fit;
            image.Stretch = fit ? System.Windows.Media.Stretch.Uniform : System.Windows.Media.Stretch.None;
            var visibility = fit ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            scroll.HorizontalScrollBarVisibility = visibility;
            scroll.VerticalScrollBarVisibility = visibility;
        };

        // A real owned window, NOT a `ShowDialog` modal, so the preview does not lock the chat.
        var w = new Window { Title = "הצילום שנשלח לתמיכה", Owner = this, Width = 1000, Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = scroll, Icon = Icon };
        // Escape closes only the preview; the chat window keeps its state.
        w.KeyDown += (_, e) => { if (e.Key == Key.Escape) w.Close(); };
        w.Show();
    }

    /// Raises the window to the front on request.
    public void ComeForward()
    {
        // Restore first: Activate on a minimized window leaves it on the taskbar.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        // `Activate` alone is refused by Windows when the CURRENT foreground app is another
        // process. A briefly-Topmost flap asserts focus; `Activate` still records the focus.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Closing by the user also stops the timer, so polling never outlives the window.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _timer.Stop();
    }

}
