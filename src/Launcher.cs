/*
 * Runs the launcher's controller. It builds the panel window's triggers (tray icon, hotkey, mouse
 * gesture), file and shell watchers and settings controls, then hands user actions such as import,
 * tidy, release, delete, open, move and rename to ShortcutLibrary and redraws LaunchPanel.
 * QueueImport, ReleaseDesktop and RecycleSelection raise pendingImports before they wait on
 * importQueue, and each ends in FinishTransfer, so only one transfer runs at a time and shutdown
 * waits until the count is back to zero. Identities and icons are cached per entry Id and dropped
 * when the library changes. File-system and shell notifications are coalesced onto the dispatcher
 * and debounced by timers before the panel is refreshed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Forms.Timer;
using Window = System.Windows.Window;

namespace MelmeNo;

internal sealed class Launcher : IDisposable
{
    private readonly ShortcutLibrary library;
    private readonly LaunchPanel launchPanel;
    /// <summary>
    /// Forwards to the window owned by LaunchPanel, so it can only be read once launchPanel has
    /// been assigned in the constructor.
    /// </summary>
    private Window window => launchPanel.Window;
    private readonly NotifyIcon tray;
    private readonly Icon appIcon;
    private readonly PanelVolume volume;
    private readonly NowPlaying music;
    private readonly LoginStartup startup;
    private readonly WebsiteIcons websiteIcons;
    /// <summary>
    /// Stays null when construction throws in the constructor, so every use below checks for null
    /// first.
    /// </summary>
    private readonly GlobalMouseGesture mouseGesture;
    /// <summary>
    /// Created in SourceInitialized because registration needs the window handle; it is null until
    /// then, and ApplySettingChange refuses gesture changes while it is null.
    /// </summary>
    private LaunchHotkey launchHotkey;
    /// <summary>
    /// True while the TriggerKey button is recording a new launch key; the hotkey callback,
    /// CaptureTriggerKey and CaptureRegisteredKey all divert input to AcceptTrigger during that
    /// time.
    /// </summary>
    private bool capturingTrigger;
    /// <summary>
    /// Key being edited on the settings page; 0 is what a middle click records during capture. It
    /// becomes the saved gesture only through ApplySettingChange.
    /// </summary>
    private int draftKey;

    /// <summary>
    /// These two dismissals last for the session only; the muted flags on the library are the
    /// persistent counterparts.
    /// </summary>
    private bool desktopHintDismissed;
    private bool websiteHintDismissed;
    /// <summary>
    /// Sequence number of the latest ScanDesktopHints call; a scan whose number is no longer
    /// current after its await drops its result.
    /// </summary>
    private int desktopScan;
    private bool hasDesktopItems;
    /// <summary>
    /// Lets the desktop hint show before any desktop files are found, on a first run with an empty
    /// library; it is cleared when the window hides, when files are found or when a tidy starts.
    /// </summary>
    private bool firstDesktopIntroduction;
    /// <summary>
    /// One watcher per distinct desktop folder, created only when the hint is not muted at startup
    /// and disposed in Dispose.
    /// </summary>
    private readonly List<FileSystemWatcher> desktopHintWatchers = new();
    /// <summary>
    /// Debounce for desktop changes: each event restarts the 450 ms interval, so a burst of
    /// creations produces a single scan.
    /// </summary>
    private readonly DispatcherTimer desktopHintTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(450)
    };
    /// <summary>
    /// Per-entry icon cache; wrapping the value in Lazy means concurrent GetOrAdd calls for one Id
    /// share a single icon load.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Lazy<ImageSource>> icons = new();
    /// <summary>
    /// Classification of each entry computed by IdentityFor; it is cleared together with icons
    /// after ChangeLibrary or an automatic tidy, and RefreshPanel prunes ids no longer in the
    /// library.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ItemIdentity> identities = new();
    /// <summary>
    /// Icons shared by extension, compared case-insensitively so ".PDF" and ".pdf" use one entry;
    /// OnShellMessage clears it when file associations change.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<ImageSource>> fileTypeIcons =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Admits one transfer at a time; QueueImport, ReleaseDesktop and RecycleSelection take it, and
    /// FinishTransfer releases it.
    /// </summary>
    private readonly SemaphoreSlim importQueue = new(1, 1);
    /// <summary>
    /// Counts transfers running or waiting for importQueue. It is raised before the wait, so
    /// buttons, refresh timers, hints and Exit see queued work at once.
    /// </summary>
    private int pendingImports;
    private readonly FileSystemWatcher fileWatcher;
    private readonly DispatcherTimer refreshTimer;
    /// <summary>
    /// Handle returned by SHChangeNotifyRegister; zero leaves nothing for Dispose to deregister.
    /// </summary>
    private uint associationSubscription;
    /// <summary>
    /// Set to 1 while a refresh is posted to the dispatcher, so watcher threads keep at most one
    /// such post outstanding.
    /// </summary>
    private int refreshQueued;
    /// <summary>
    /// The modal window opened through ShowDialog, or null. While it is set, ShowWindow and
    /// ToggleWindow only activate it, Notify parents message boxes to it and the installer exit
    /// keeps waiting.
    /// </summary>
    private Window dialog;
    /// <summary>
    /// Declared volatile because watcher callbacks and background loops read it off the UI thread.
    /// </summary>
    private volatile bool exiting;
    /// <summary>
    /// Same coalescing flag as refreshQueued, used for desktop hint events.
    /// </summary>
    private int hintQueued;

    public Launcher(ShortcutLibrary library, LoginStartup startup)
    {
        this.library = library;
        this.startup = startup;
        // A first run with no entries gets the introductory desktop hint even when the desktop
        // holds nothing to tidy.
        firstDesktopIntroduction =
            !library.StartupInitialized && !library.Entries.Any();
        // When a website icon becomes ready, the panel refreshes through the same debounced path
        // as file changes, unless exit has started.
        websiteIcons = new WebsiteIcons(library.IconDirectory, () =>
        {
            if (!exiting) QueueFileRefresh(null, null);
        });

        launchPanel = new LaunchPanel(library, this);

        // Both receive CaptureRegisteredKey, which returns false unless a launch trigger is being
        // recorded and otherwise records the key they pass.
        volume = new PanelVolume(window, library.VolumeKeysEnabled, CaptureRegisteredKey);
        music = new NowPlaying(window, CaptureRegisteredKey);

        // The storage directory has to exist before a FileSystemWatcher can be created on it.
        Directory.CreateDirectory(library.StorageDirectory);
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        // During a drag or transfer the tick returns without stopping the timer, so the refresh
        // retries every 650 ms until both are over.
        refreshTimer.Tick += (_, _) =>
        {
            if (launchPanel.IsDragging || pendingImports > 0) return;
            refreshTimer.Stop();
            RefreshPanel();
        };
        fileWatcher = new FileSystemWatcher(library.StorageDirectory)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                NotifyFilters.Size | NotifyFilters.LastWrite
        };
        fileWatcher.Created += QueueFileRefresh;
        fileWatcher.Deleted += QueueFileRefresh;
        fileWatcher.Renamed += QueueFileRefresh;
        // Content changes only queue a refresh for .url files and for extensions PictureThumbnail
        // supports; edits to other files leave the panel as it is.
        fileWatcher.Changed += (sender, args) =>
        {
            string extension = Path.GetExtension(args.FullPath);
            if (string.Equals(extension, ".url", StringComparison.OrdinalIgnoreCase) ||
                PictureThumbnail.Supports(extension))
                QueueFileRefresh(sender, args);
        };
        // A watcher error means change events may have been lost, so a full refresh is queued with
        // no event details.
        fileWatcher.Error += (sender, args) => QueueFileRefresh(sender, null);
        fileWatcher.EnableRaisingEvents = true;

        // Scans only while the panel is visible; ShowWindow rescans each time the panel appears.
        desktopHintTimer.Tick += (_, _) =>
        {
            desktopHintTimer.Stop();
            if (window.IsVisible) ScanDesktopHints();
        };
        // Folders are deduplicated case-insensitively, missing ones are skipped, and a folder that
        // cannot be watched because of an IO or access error is passed over silently.
        if (!library.DesktopHintMuted)
            foreach (string folder in library.DesktopFolders.Distinct(StringComparer.OrdinalIgnoreCase))
                if (Directory.Exists(folder))
                    try
                    {
                        var watcher = new FileSystemWatcher(folder)
                        {
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                        };
                        desktopHintWatchers.Add(watcher);
                        watcher.Created += DesktopHintChanged;
                        watcher.Deleted += DesktopHintChanged;
                        watcher.Renamed += DesktopHintChanged;
                        watcher.EnableRaisingEvents = true;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }

        // The hotkey and the shell notification registration both need the window handle, which
        // exists from SourceInitialized on.
        window.SourceInitialized += delegate
        {
            HwndSource source = (HwndSource)PresentationSource.FromVisual(window);
            source.AddHook(OnShellMessage);
            // While recording, the registered hotkey becomes the new trigger candidate; otherwise
            // it toggles the panel, unless exit has started or the mouse gesture is paused by a
            // picker, message box or capture.
            launchHotkey = new LaunchHotkey(source, delegate
            {
                if (!CaptureRegisteredKey(library.Gesture.VirtualKey, library.Gesture.Modifiers)
                    && !exiting && (mouseGesture == null || !mouseGesture.Paused)) ToggleWindow(true);
            }, 0x5141);
            launchHotkey.TrySet(library.Gesture);
            UpdateGestureText();
            // Shell notifications are delivered to this window as the AssociationsChanged message,
            // which OnShellMessage handles.
            ShellWatchEntry shellRoot = new() { Recursive = true };
            associationSubscription = SHChangeNotifyRegister(source.Handle, 0x0002,
                0x08000000, AssociationsChanged, 1, ref shellRoot);
        };
        // Closing is intercepted so the close button hides or exits according to the ExitOnClose
        // setting.
        launchPanel.Window.Closing += OnClosing;
        ((Button)window.FindName("ReleaseButton")).Click += (_, _) => RequestReleaseDesktop();
        ((Button)window.FindName("TidyButton")).Click += (_, _) => OrganizeDesktop();
        ((Button)window.FindName("NewGroupButton")).Click += (_, _) => EditCategory(null);
        ((Button)window.FindName("SettingsButton")).Click += (_, _) => ShowSettings();
        ((Button)window.FindName("BackFromSettings")).Click += (_, _) => launchPanel.ShowSettingsPage(false);
        // Each of these toggles goes to ApplySettingChange, which reads every control again and
        // saves them together.
        foreach (string setting in new[]
        { "CloseToTray", "CloseToExit", "KeepFloating", "HideAfterOpen", "VolumeKeys", "UseCtrl", "UseAlt", "UseShift" })
            ((ToggleButton)window.FindName(setting)).Click += ApplySettingChange;
        Button trigger = (Button)window.FindName("TriggerKey");
        // A second click while capturing cancels the recording.
        trigger.Click += (_, _) => { if (capturingTrigger) EndCapture(); else StartCapture(); };
        // A middle click during capture records key 0, the mouse-button trigger; marking it
        // Handled keeps the click from reaching the button.
        trigger.PreviewMouseDown += (_, e) =>
        {
            if (capturingTrigger && e.ChangedButton == MouseButton.Middle)
            {
                e.Handled = true;
                AcceptTrigger(0);
            }
        };
        // Capture ends when the button loses focus, hides or the window deactivates, so recording
        // does not stay on after the user moves away.
        trigger.LostKeyboardFocus += (_, _) => EndCapture();
        trigger.IsVisibleChanged += (_, _) => { if (!trigger.IsVisible) EndCapture(); };
        window.Deactivated += (_, _) => EndCapture();
        // Once the window has been hidden, the first-run introduction no longer applies.
        window.IsVisibleChanged += (_, _) => { if (!window.IsVisible) firstDesktopIntroduction = false; };
        ((CheckBox)window.FindName("StartOnLogin")).Click += (sender, _) =>
            ConfigureStartup(((CheckBox)sender).IsChecked == true);
        // On the first run startup is switched on; later runs re-apply it only when it is already
        // enabled.
        if (!library.StartupInitialized || startup.Enabled) ConfigureStartup(true);
        // The shortcut guide starts hidden; ShowWindow decides its visibility each time the panel
        // opens.
        Border guide = (Border)window.FindName("ShortcutGuide");
        guide.Visibility = Visibility.Collapsed;
        ((Button)window.FindName("ShortcutHelp")).Click += (_, _) =>
        {
            // Opening the guide closes the volume drawer so the two do not overlap.
            bool open = !guide.IsVisible;
            if (open) volume.CloseDrawer();
            guide.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        };
        ((Button)window.FindName("DismissGuide")).Click += (_, _) => guide.Visibility = Visibility.Collapsed;
        ((Button)window.FindName("HideActionHint")).Click += (_, _) => DismissActionHint(false);
        ((Button)window.FindName("MuteActionHint")).Click += (_, _) => DismissActionHint(true);
        ((Button)window.FindName("AddFilesButton")).Click += (sender, _) =>
            ShowAddFilesMenu((Button)sender);
        ((Button)window.FindName("AddWebsite")).Click += (_, _) => AddWebsite();
        // Tray menu; its exit command takes the same Exit path as the window, so running transfers
        // still finish first.
        ContextMenuStrip menu = new();
        menu.Items.Add("显示 / 隐藏", null, (_, _) => ToggleWindow());
        menu.Items.Add("设置…", null, (_, _) => ShowSettings());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("退出小辣椒Quick", null, (_, _) => Exit());
        // The icon comes from the executable; when none is found the tray falls back to the
        // generic application icon and the window keeps its default icon.
        appIcon = Icon.ExtractAssociatedIcon(typeof(Launcher).Assembly.Location);
        if (appIcon != null)
            window.Icon = Imaging.CreateBitmapSourceFromHIcon(
                appIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        tray = new NotifyIcon
        {
            Icon = appIcon ?? SystemIcons.Application,
            Text = "小辣椒Quick",
            ContextMenuStrip = menu,
            Visible = true
        };
        // Only a left double-click toggles the panel; the context menu handles the right button.
        tray.MouseDoubleClick += (_, args) =>
        { if (args.Button == MouseButtons.Left) ToggleWindow(); };
        try
        {
            // Construction can throw Win32Exception; the user then gets a balloon, mouseGesture
            // stays null and the hotkey and tray remain the ways to open the panel.
            mouseGesture = new GlobalMouseGesture(window.Dispatcher, delegate
            {
                ToggleWindow(true);
            }, library.Gesture);
        }
        catch (Win32Exception error)
        { tray.ShowBalloonTip(5000, "快捷键暂不可用", error.Message, ToolTipIcon.Warning); }
        // Applied once the tray, volume and gesture objects exist, because it updates all of them.
        ApplyPanelSettings();
        try
        {
            // A failed restore is reported in the status line and does not stop startup.
            library.RestoreArchivedDesktopBrowser();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            launchPanel.SetStatus("桌面浏览器还原未完成，下次启动会重试", 0, 0, true, error.Message);
        }
        launchPanel.Refresh();
    }

    /// <summary>
    /// The public entry point counts as an opening not made by shortcut, so the guide is shown and
    /// the volume drawer closes.
    /// </summary>
    public void ShowWindow() => ShowWindow(false);

    /// <summary>
    /// Path of the downloaded installer, set just before Exit; it stays null when the program exits
    /// for any other reason.
    /// </summary>
    internal string PendingInstaller { get; private set; }

    // Waits until the panel is idle before exiting for a downloaded installer.
    internal async void CheckInstallerUpdate()
    {
        // Polls once a second until the panel is idle, then exits for the installer. Any
        // exception, from the download or later, is caught here, so a failed check leaves the
        // panel running.
        try
        {
            // A null result means there is nothing to install.
            string found = await Task.Run(() => InstallerUpdates.DownloadAsync());
            if (found == null) return;
            // Idle means no transfer running or queued, no drag, no modal dialog and no power
            // prompt; the loop also ends once exit has started elsewhere.
            while (!exiting && (pendingImports != 0 || launchPanel.IsDragging ||
                   dialog != null || launchPanel.PowerPromptVisible))
                await Task.Delay(1000);
            if (exiting) return;
            PendingInstaller = found;
            Exit();
        }
        catch (Exception) { }
    }

    private void ShowWindow(bool byShortcut)
    {
        // Nothing opens once exit has begun.
        if (exiting) return;
        if (dialog != null) { dialog.Activate(); return; }
        launchPanel.Show();
        // Opening by shortcut leaves the volume drawer as it was and hides the guide; other
        // openings close the drawer and show the guide.
        if (!byShortcut) volume.CloseDrawer();
        ((Border)window.FindName("ShortcutGuide")).Visibility =
            byShortcut ? Visibility.Collapsed : Visibility.Visible;
        // Each opening checks the desktop again, so the hint reflects files added while the panel
        // was hidden.
        ScanDesktopHints();
    }

    private void ToggleWindow(bool byShortcut = false)
    {
        // With a modal dialog up, toggling brings the dialog forward instead of hiding the panel
        // behind it.
        if (dialog != null) { dialog.Activate(); return; }
        if (launchPanel.Window.IsVisible) launchPanel.Window.Hide();
        else ShowWindow(byShortcut);
    }

    private void OnClosing(object sender, CancelEventArgs args)
    {
        // The close goes through only during shutdown with no transfer left; any other close is
        // cancelled and turned into Exit or a hide.
        if (exiting && pendingImports == 0) return;
        args.Cancel = true;
        // Exit is posted rather than called, so Shutdown does not run inside the Closing handler.
        if (library.ExitOnClose) window.Dispatcher.BeginInvoke(
            new Action(Exit)); else window.Hide();
    }

    /// <summary>
    /// The session is stored before exiting is set. With transfers still running the window only
    /// hides, and FinishTransfer shuts down when the last one ends.
    /// </summary>
    private void Exit()
    {
        launchPanel.StoreSession();
        exiting = true;
        if (pendingImports == 0) Application.Current.Shutdown();
        else window.Hide();
    }

    private void PickFiles(Window owner, string category)
    {
        // DereferenceLinks false keeps chosen .lnk files as shortcuts instead of resolving them to
        // their targets.
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "添加文件或快捷方式",
            Filter = "所有文件 (*.*)|*.*",
            DereferenceLinks = false,
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        // The global mouse gesture is paused while the modal picker is open and resumed in
        // finally, even if the dialog throws.
        if (mouseGesture != null) mouseGesture.Paused = true;
        try
        {
            if (dialog.ShowDialog(owner) == true)
                ImportFiles(dialog.FileNames, category);
        }
        finally { if (mouseGesture != null) mouseGesture.Paused = false; }
    }

    internal void ImportFiles(IEnumerable<string> paths, string category)
    {
        // Fall back to an open single group so library additions have a home.
        string target = category ?? launchPanel.SingleExpandedGroup()
            ?? library.PageGroup(launchPanel.ActivePage);
        // The sequence is turned into an array here, on the calling thread, before the background
        // import runs.
        QueueImport(paths.ToArray(), target);
    }

    private void AddWebsite() => AddWebsiteTo(null);

    private void AddWebsiteTo(string group)
    {
        StackPanel fields = new();
        TextBox address = new() { Padding = new Thickness(8, 5, 8, 5) };
        TextBox name = new() { MaxLength = 96, Padding = new Thickness(8, 5, 8, 5) };
        ComboBox category = new() { MinHeight = 32 };
        // Default group of the 网址 page, used when no other choice is valid.
        string webPage = library.PageGroup("网址");
        // Only groups that belong to the 网址 page are offered.
        category.ItemsSource = library.Categories.Where(c => library.CategoryPage(c) == "网址").ToArray();
        // Preference order is the explicit group, then the single expanded group, then the page
        // default; a choice missing from the list leaves SelectedIndex at -1 and falls back to the
        // default.
        category.SelectedItem = group ?? launchPanel.SingleExpandedGroup() ?? webPage;
        if (category.SelectedIndex < 0) category.SelectedItem = webPage;
        AddField(fields, "网址（可直接输入域名）", address);
        AddField(fields, "收藏名称（可选）", name);
        AddField(fields, "存入分组", category);
        // Holds the last address TryWebsiteAddress accepted; confirm stays disabled otherwise, so
        // the add action runs with a validated Uri.
        Uri validated = null;
        // Without a name the host is used, with trailing dots trimmed and colons replaced, e.g.
        // the IPv6 host "[::1]" becomes "[--1]".
        launchPanel.ShowPrompt("添加网址", null, "添加网址", "\uE774", () => ChangeLibrary(
            () => library.AddWebsite(string.IsNullOrWhiteSpace(name.Text) ? validated.Host.TrimEnd(
                '.').Replace(':', '-') : name.Text, validated, (string)category.SelectedItem)), false, fields, address);
        // ShowPrompt reuses the panel's ConfirmPower button, so it is looked up after the prompt
        // is shown and starts disabled until an address validates.
        Button confirm = (Button)window.FindName("ConfirmPower");
        confirm.IsEnabled = false;
        address.TextChanged += (_, _) => confirm.IsEnabled = TryWebsiteAddress(address.Text, out validated);
    }

    private static bool TryWebsiteAddress(string input, out Uri address)
    {
        address = null;
        // Surrounding whitespace is ignored, so " example.com " validates like "example.com".
        string text = input.Trim();
        // Empty input, backslashes and control characters are rejected before any parsing.
        if (text.Length == 0 || text.Contains('\\') || text.Any(char.IsControl)) return false;

        // Only http and https count as explicit schemes; anything else is handled as a bare host
        // with https put in front.
        bool hasScheme = text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        if (!hasScheme)
        {
            // A protocol-relative "//example.com" is treated as "example.com".
            if (text.StartsWith("//", StringComparison.Ordinal)) text = text.Substring(2);
            // The host runs up to the first '/', '?' or '#', e.g. "example.com" in
            // "example.com/a?b".
            int hostEnd = text.IndexOfAny(new[] { '/', '?', '#' });
            string host = hostEnd < 0 ? text : text.Substring(0, hostEnd);
            if (host.Length == 0 || host.Contains('@') ||
                host.EndsWith(":", StringComparison.Ordinal)) return false;
            text = "https://" + text;
        }

        // Inputs that Uri cannot parse as absolute, or that parse without a host, fail here.
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri uri) || uri.Host.Length == 0)
            return false;

        bool singleWordDns = !hasScheme && uri.HostNameType == UriHostNameType.Dns &&
            !uri.IsLoopback && !uri.Host.Contains('.');
        if (singleWordDns) return false;

        address = uri;
        return true;
    }

    private static void AddField(StackPanel fields, string label, Control control)
    {
        fields.Children.Add(new TextBlock
        {
            Text = label,
            Margin = new Thickness(0, 8, 0, 4)
        });
        // The label also becomes the control's accessible name.
        AutomationProperties.SetName(control, label);
        fields.Children.Add(control);
    }

    internal void ShowAddFilesMenu(Button button)
    {
        // The first command imports into the page's default group; the second sends folders to the
        // 项目归档 file group.
        ContextMenu menu = NewMenu();
        // The page's own library is the default container.
        menu.Items.Add(CommandItem("选择文件…", () =>
            PickFiles(window, library.PageGroup("文件"))));
        menu.Items.Add(CommandItem("选择文件夹…", PickFolder));
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void PickFolder()
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "选择原文件夹，在项目归档中创建快捷方式",
            ShowNewFolderButton = false
        };
        if (mouseGesture != null) mouseGesture.Paused = true;
        try
        {
            WindowInteropHelper interop = new(window);
            // The WinForms dialog needs a Win32 owner, built here from the WPF window's handle.
            if (dialog.ShowDialog(NativeWindow.FromHandle(interop.Handle)) == DialogResult.OK)
                ImportFiles(new[] { dialog.SelectedPath }, library.FileGroup(FileKinds.Projects));
        }
        finally { if (mouseGesture != null) mouseGesture.Paused = false; }
    }

    private void DesktopHintChanged(object sender, FileSystemEventArgs args)
    {
        // Runs on watcher threads; the flag allows one dispatcher post at a time, and the timer
        // restart debounces bursts.
        if (exiting || Interlocked.Exchange(ref hintQueued, 1) != 0) return;
        window.Dispatcher.BeginInvoke(() =>
        {
            // The flag is reset before the checks, so an event arriving after this point queues a
            // fresh post.
            Interlocked.Exchange(ref hintQueued, 0);
            // Nothing is scheduled while hidden, muted, dismissed or during a transfer;
            // FinishTransfer and ShowWindow rescan later.
            if (exiting || !window.IsVisible || library.DesktopHintMuted ||
                desktopHintDismissed || pendingImports != 0) return;
            desktopHintTimer.Stop();
            desktopHintTimer.Start();
        });
    }

    private async void ScanDesktopHints()
    {
        // Taking a number before the await lets a newer call make this one's result stale.
        int scan = ++desktopScan;
        // Muted or dismissed hints skip the disk scan but still update the hint's visibility.
        if (desktopHintDismissed || library.DesktopHintMuted)
        {
            RefreshActionHint();
            return;
        }
        // Desktop files are counted on a pool thread; errors go into a throwaway list.
        bool hasDesktopFiles = await Task.Run(
            () => library.DesktopFiles([]).Count > 0);
        // A newer scan, or exit starting, discards this result.
        if (scan != desktopScan || exiting) return;
        hasDesktopItems = hasDesktopFiles;
        if (hasDesktopFiles) firstDesktopIntroduction = false;
        RefreshActionHint();
    }

    internal void RefreshActionHint()
    {
        // Guards against calls made before the panel field is assigned in the constructor.
        if (launchPanel == null) return;
        bool websitePage = launchPanel.ActivePage == "网址";
        bool desktopPage = launchPanel.ActivePage == "文件" || launchPanel.ActivePage == "应用";
        Border hint = (Border)window.FindName("ActionHint");
        // On 网址 the website hint shows unless dismissed or muted; on 文件 or 应用 the desktop hint
        // also needs desktop items or the first-run introduction and no transfer in progress;
        // other pages hide it.
        bool show = websitePage
            ? !websiteHintDismissed && !library.WebsiteHintMuted
            : (desktopPage && (hasDesktopItems || firstDesktopIntroduction) &&
                !desktopHintDismissed && !library.DesktopHintMuted &&
                pendingImports == 0);
        hint.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;
        ((TextBlock)window.FindName("ActionHintTitle")).Text = websitePage
            ? "收藏常用网址"
            : (hasDesktopItems ? "桌面还有可整理的项目" : "试试一键整理桌面");
        ((TextBlock)window.FindName("ActionHintText")).Text = websitePage
            ? "点下方「添加网址」，下次就能从这里直接打开。"
            : "点下方「一键整理桌面」，按类型把文件和快捷方式收入分组。";
    }

    private void DismissActionHint(bool permanently)
    {
        bool websitePage = launchPanel.ActivePage == "网址";
        // A permanent mute that fails to save returns here, leaving the hint shown; ChangeLibrary
        // has already reported the error.
        if (permanently && !ChangeLibrary(
            () => library.MuteActionHint(websitePage))) return;
        // Only the hint for the current page is dismissed.
        if (websitePage) websiteHintDismissed = true; else desktopHintDismissed = true;
        RefreshActionHint();
    }

    private void OrganizeDesktop()
    {
        firstDesktopIntroduction = false;
        // Null paths make QueueImport scan the desktop itself; the request is ignored while any
        // transfer is queued.
        if (pendingImports == 0) QueueImport(null, null);
    }

    private void RequestReleaseDesktop()
    {
        // Nothing can be released during a transfer or a drag.
        if (exiting || pendingImports != 0 || launchPanel.IsDragging) return;
        // Desktop-archive entries sort first (true before false), so they are restored before
        // exported shortcuts; the array is fixed when the prompt opens.
        ShortcutEntry[] items = library.VisibleEntries()
            .OrderByDescending(entry => entry.IsDesktopArchive).ToArray();
        if (items.Length == 0)
        {
            launchPanel.SetStatus("没有需要还原的项目", 0, 0, true);
            return;
        }
        // The prompt states the count fixed above, and the same array is released on confirmation.
        launchPanel.ShowPrompt("释放桌面？", $"将 {items.Length} 个项目放回桌面。" +
            "一键整理收纳的文件和文件夹按原样还原，手动添加的入口导出为快捷方式。",
            "确认释放", "\uE8B7", () => ReleaseDesktop(items));
    }

    private async void ReleaseDesktop(ShortcutEntry[] items)
    {
        // Checked again because a transfer or drag may have started while the prompt was open.
        if (exiting || pendingImports != 0 || launchPanel.IsDragging) return;
        // Stays false until the semaphore is held and is reset in finally, so progress posts still
        // queued from the worker cannot overwrite the final summary.
        bool showProgress = false;
        int restoredCount = 0, errorCount = 0;
        Grid page = (Grid)window.FindName("LibraryPage");
        // Counted before waiting, so the buttons disable and file refreshes pause at once.
        pendingImports++;
        page.IsEnabled = false;
        UpdateTransferButtons();
        await importQueue.WaitAsync();
        showProgress = true;
        List<string> restored = new(), errors = new();
        try
        {
            launchPanel.SetStatus("正在还原到桌面…", 0, 0, false);
            // Entries are restored on a pool thread; each failure is recorded with its name and
            // the loop moves on.
            await Task.Run(() =>
            {
                Stopwatch progress = Stopwatch.StartNew();
                for (int i = 0; i < items.Length; i++)
                {
                    ShortcutEntry entry = items[i];
                    // Progress is posted for the first item and then at most about every 100 ms,
                    // so 1000 fast items produce roughly one update per 100 ms rather than 1000
                    // posts.
                    if (i == 0 || progress.ElapsedMilliseconds >= 100)
                    {
                        // Copied so the posted lambda sees this iteration's index, not the loop
                        // variable's later value.
                        int index = i;
                        window.Dispatcher.BeginInvoke(() =>
                        {
                            if (showProgress) launchPanel.SetStatus(
                                $"还原 {entry.Name}", index, items.Length, false);
                        });
                        progress.Restart();
                    }
                    try
                    {
                        restored.Add(library.ReleaseToDesktop(entry));
                    }
                    catch (Exception error)
                    {
                        errors.Add($"{entry.Name}：{error.Message}");
                    }
                }
            });
            // The desktop is told about restored paths even when exit started during the loop.
            ShellTransfer.RefreshDesktop(library.DesktopFolders, restored.ToArray());
            if (exiting) return;
            restoredCount = restored.Count;
            errorCount = errors.Count;
            RefreshPanel();
            // With nothing restored and no errors the summary says nothing needed restoring;
            // errors are appended as a count, with details in the status.
            string summary = restoredCount == 0 && errorCount == 0
                ? "没有需要还原的项目" : $"已还原 {restoredCount} 项到桌面";
            if (errorCount > 0) summary += $"，{errorCount} 项待处理";
            launchPanel.SetStatus(summary, 0, 0, true,
                errors.Count == 0 ? null : string.Join("\n", errors));
        }
        catch (Exception error)
        {
            if (!exiting) launchPanel.SetStatus("释放桌面未完成", 0, 0, true, error.Message);
        }
        finally
        {
            // FinishTransfer runs whether the release succeeded, failed or returned early.
            showProgress = false;
            page.IsEnabled = true;
            FinishTransfer();
        }
    }

    private void UpdateTransferButtons()
    {
        // Refreshing the hint here lets it disappear while pendingImports is nonzero.
        RefreshActionHint();
        ((Button)window.FindName("TidyButton")).IsEnabled = pendingImports == 0;
        ((Button)window.FindName("ReleaseButton")).IsEnabled = pendingImports == 0;
    }

    private void FinishTransfer()
    {
        // Each transfer calls this once from its finally, after holding importQueue, to match its
        // own pendingImports increment.
        pendingImports--;
        importQueue.Release();
        UpdateTransferButtons();
        // The last transfer to finish completes a deferred Exit; otherwise the desktop hint is
        // checked again.
        if (exiting && pendingImports == 0) Application.Current.Shutdown();
        else if (!exiting && pendingImports == 0) ScanDesktopHints();
    }

    private async void QueueImport(string[] paths, string category)
    {
        // During exit no new transfer is counted or queued.
        if (exiting) return;
        pendingImports++;
        UpdateTransferButtons();
        await importQueue.WaitAsync();
        var errors = new List<string>();
        bool showProgress = true;
        // Null paths mean tidying the whole desktop, with category ignored.
        bool automatic = paths == null;
        int completed = 0, unchanged = 0;
        try
        {
            // Exit may have started while waiting; returning inside try still runs FinishTransfer.
            if (exiting) return;
            // A tidy does not know its total yet, so 0 is passed; a manual import passes the
            // number of paths.
            launchPanel.SetStatus(automatic ? "正在读取桌面…" : "正在添加快捷方式…",
                0, automatic ? 0 : paths.Length, false);
            await Task.Run(() =>
            {
                // Desktop files are listed on the worker with .lnk files first, since
                // OrderByDescending on a bool puts true before false.
                string[] files = paths != null
                    ? paths
                    : library.DesktopFiles(errors)
                        .OrderByDescending(path => path.EndsWith(
                            ".lnk", StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                Stopwatch progress = Stopwatch.StartNew();
                // The loop stops early once exit starts; items not reached stay where they are.
                for (int i = 0; i < files.Length && !exiting; i++)
                {
                    string path = files[i];
                    try
                    {
                        // A tidy passes null so the library picks the group for each file; a
                        // manual import passes the chosen category.
                        string target = library.ImportGroup(
                            path, automatic ? null : category);
                        // Progress is throttled to the first item and then about every 90 ms,
                        // shown as "file → group".
                        if (i == 0 || progress.ElapsedMilliseconds >= 90)
                        {
                            int index = i;
                            window.Dispatcher.BeginInvoke(() =>
                            {
                                if (showProgress) launchPanel.SetStatus(
                                    $"{Path.GetFileName(path)} → {target}", index, files.Length, false);
                            });
                            progress.Restart();
                        }
                        bool added = true;
                        // A tidy always counts as added; Import reports whether the entry was new,
                        // and existing ones count as unchanged.
                        ShortcutEntry entry = automatic
                            ? library.TidyDesktopItem(path, target)
                            : library.Import(path, target, out added);
                        // Icon artwork is prepared here on the worker thread as part of each
                        // import.
                        ShellTransfer.PrepareIcon(library.LaunchPath(entry), entry.Source,
                            library.IconDirectory, true);
                        if (added) completed++; else unchanged++;
                    }
                    catch (Exception error)
                    {
                        // In a tidy, a failing item that no longer passes Supports is still
                        // counted as completed, in addition to being listed as an error.
                        if (automatic && !ShortcutLibrary.Supports(path)) completed++;
                        errors.Add($"{Path.GetFileName(path)}：{error.Message}");
                    }
                }
            });
            if (exiting) return;
            // A refresh queued by watcher events during the import is cancelled, since
            // RefreshPanel runs right after.
            refreshTimer.Stop();
            // A tidy drops every cached identity and icon; a manual import keeps them and relies
            // on RefreshPanel pruning.
            if (automatic)
            {
                identities.Clear();
                icons.Clear();
            }
            RefreshPanel();
            // E.g. 0 completed, 0 errors and 2 unchanged gives "这些项目已在分组中"; 3 completed with 1
            // error gives "已添加 3 个快捷方式，1 项待处理".
            string summary = automatic
                ? $"已整理 {completed} 个桌面项目" : $"已添加 {completed} 个快捷方式";
            if (completed == 0 && errors.Count == 0)
                summary = unchanged > 0 ? "这些项目已在分组中" : "桌面上没有需要整理的文件";
            if (errors.Count > 0) summary += $"，{errors.Count} 项待处理";
            // Progress shows completed out of completed, so the bar reads full.
            launchPanel.SetStatus(summary, completed, completed, true,
                errors.Count == 0 ? null : string.Join("\n", errors));
        }
        catch (Exception error)
        {
            if (!exiting)
                launchPanel.SetStatus("整理中断", 0, 0, true, error.Message);
        }
        finally
        {
            showProgress = false;
            FinishTransfer();
        }
    }

    internal void LaunchFromPanel(ShortcutEntry entry)
    {
        // Photos in a group of several open in the panel's own viewer, unless
        // ImageGlass can follow the group's ascending name order.
        if (entry.Category == library.FileGroup(FileKinds.Images))
        {
            // Several photos with automatic ascending name sort and the associated viewer try
            // PreparePhotoAlbum first; if it returns false or throws an IO or access error, the
            // panel's own viewer opens instead.
            GroupView view = library.ViewFor(entry.Category);
            List<ShortcutEntry> photos = library.OrderedPictures();
            // Applies only when at least two photos exist and the clicked entry is among them;
            // otherwise the file opens directly.
            if (photos.Count > 1 && photos.Any(item => item.Id == entry.Id))
            {
                bool aligned = false;
                if (view.Automatic && view.Sort == IconSort.Name && !view.Descending &&
                    OpensInImageGlass(library.LaunchPath(entry)))
                    try { aligned = library.PreparePhotoAlbum(photos); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                if (!aligned)
                {
                    launchPanel.OpenPhotoGroup(photos, entry);
                    return;
                }
            }
        }
        OpenFileDirectly(entry);
    }

    // Whether the file type's open verb resolves to ImageGlass.
    private static bool OpensInImageGlass(string path)
    {
        // The buffer holds 1024 characters and size passes that capacity; a nonzero result counts
        // as not matching.
        StringBuilder value = new(1024);
        uint size = (uint)value.Capacity;
        return AssocQueryString(0, 2, Path.GetExtension(path), "open", value,
                ref size) == 0 &&
            string.Equals(Path.GetFileName(value.ToString()), "ImageGlass.exe",
                StringComparison.OrdinalIgnoreCase);
    }

    internal void OpenFileDirectly(ShortcutEntry entry)
    {
        // A failed open has already been reported, so nothing is counted.
        if (!OpenShortcut(entry)) return;
        launchPanel.AfterOpen();
        CountLaunch(entry);
        // The refresh runs after counting, so frequent ordering reflects the new launch.
        launchPanel.Refresh();
    }

    private void CountLaunch(ShortcutEntry entry)
    {
        try
        {
            // A folder has no application to count.
            if (entry.IsFolder) return;
            string application = IdentityFor(entry).ApplicationKey;
            if (application != null) library.RecordLaunch(application);
        }
        catch (Exception error)
        {
            // A counting failure only warns; the launch itself has already happened.
            Notify("无法保存启动次数", error.Message, MessageBoxImage.Warning);
        }
    }

    private bool OpenShortcut(ShortcutEntry entry)
    {
        try
        {
            string path = library.LaunchPath(entry);
            // A path failing Supports is reported as FileNotFoundException carrying the path,
            // which then shows in the error box.
            if (!ShortcutLibrary.Supports(path))
                throw new FileNotFoundException("找不到文件。\n" + path);
            ProcessStartInfo start = new(path) { UseShellExecute = true };
            // Entries without a managed extension start in their own folder.
            if (entry.ManagedExtension == null)
                start.WorkingDirectory = Path.GetDirectoryName(path);
            // The Process object is disposed at once; the started program keeps running.
            using (Process.Start(start)) { }
            return true;
        }
        catch (Exception error)
        {
            Notify("无法打开「" + entry.Name + "」", error.Message, MessageBoxImage.Error);
            // False tells callers to skip AfterOpen and launch counting.
            return false;
        }
    }

    internal void ShowFileMenu(ShortcutEntry entry, Point location,
        Action<ShortcutEntry> preview = null)
    {
        try
        {
            // The entry is replaced by library.Materialize's result before any path is taken from
            // it, and the callbacks below use that result.
            entry = library.Materialize(entry);
            string page = PageFor(entry);
            // Items on 文件 get no move targets; others list the groups on their page except their
            // own.
            string[] otherGroups = page == "文件" ? [] : library.Categories
                .Where(name => name != entry.Category && library.CategoryPage(name) == page).ToArray();
            bool opened = ShellFileMenu.Show(window, library.LaunchPath(entry), location, otherGroups,
                category => MoveToGroup([entry], category),
                () =>
                {
                    string name = AskName("重命名", "文件名称", entry.Name, 240);
                    if (name != null) ChangeLibrary(() => library.Rename(entry, name));
                },
                preview == null ? null : () => preview(entry),
                () => RequestDelete([entry]));
            // When ShellFileMenu.Show returns true, the entry is counted and AfterOpen runs as for
            // a direct open.
            if (opened)
            {
                CountLaunch(entry);
                launchPanel.AfterOpen();
            }
            // The panel refreshes after every menu, since its rename, move and delete callbacks
            // can change entries.
            RefreshPanel();
        }
        catch (Exception error)
        {
            Notify("无法操作「" + entry.Name + "」", error.Message, MessageBoxImage.Warning);
        }
    }

    internal ContextMenu CreateSelectionMenu(ShortcutEntry[] entries)
    {
        ContextMenu menu = NewMenu();
        // Entries open one by one; a failure shows its own message without stopping the rest, and
        // AfterOpen runs once if any opened.
        menu.Items.Add(CommandItem("打开选中的 " + entries.Length + " 项", () =>
        {
            bool opened = false;
            foreach (ShortcutEntry entry in entries)
                if (OpenShortcut(entry))
                {
                    opened = true;
                    CountLaunch(entry);
                }
            if (opened) launchPanel.AfterOpen();
            RefreshPanel();
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(CommandItem("剪切", () => CopySelection(entries, true)));
        menu.Items.Add(CommandItem("复制", () => CopySelection(entries, false)));
        // Assumes a non-empty selection; the first entry's page is the reference for the move
        // submenu.
        string page = PageFor(entries[0]);
        // Only entries that share one page other than 文件 can move between its groups.
        if (page != "文件" && entries.All(entry => PageFor(entry) == page))
        {
            MenuItem moveTo = new() { Header = "移到分组" };
            // A group is offered when at least one selected entry is not in it yet, and an empty
            // submenu is left out.
            foreach (string group in library.Categories.Where(
                group => library.CategoryPage(group) == page && entries.Any(
                    entry => entry.Category != group)))
                moveTo.Items.Add(CommandItem(group, () => MoveToGroup(entries, group)));
            if (moveTo.Items.Count != 0) menu.Items.Add(moveTo);
        }
        menu.Items.Add(new Separator());
        MenuItem delete = CommandItem("删除选中的 " + entries.Length + " 项", () => RequestDelete(entries));
        // The text is only a hint shown in the menu; the key itself is handled elsewhere.
        delete.InputGestureText = "Delete";
        menu.Items.Add(delete);
        menu.Items.Add(CommandItem("属性", () =>
        {
            // Building the data can throw when files moved, which surfaces as a warning.
            try { ShellTransfer.ShowProperties(FileDragData(entries)); }
            catch (Exception error)
            { Notify("无法显示所选项目的属性", error.Message, MessageBoxImage.Warning); }
        }));
        return menu;
    }

    private void CopySelection(ShortcutEntry[] entries, bool cut)
    {
        try
        {
            DataObject data = FileDragData(entries);
            // FileDragData marks the data with the value 2; a copy replaces it with 1, while cut
            // keeps the value 2.
            if (!cut) data.SetData("Preferred DropEffect",
                new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
            // Passing true asks the clipboard to keep the data after the program exits.
            Clipboard.SetDataObject(data, true);
        }
        catch (Exception error)
        {
            Notify("无法写入剪贴板", error.Message, MessageBoxImage.Warning);
        }
    }

    internal void RequestDelete(ShortcutEntry[] entries)
    {
        // An empty selection opens no prompt.
        if (entries.Length == 0) return;
        string subject = entries.Length == 1
            ? "「" + entries[0].Name + "」" : "选中的 " + entries.Length + " 项";
        // The wording changes when any entry holds original data, because those are detached
        // rather than recycled.
        string detail = entries.Any(entry => entry.HoldsOriginalData)
            ? "仅移除面板入口。收纳的原件保留在存储目录，可在完成后查看路径。"
            : "仅将小辣椒中的快捷方式移到回收站，原文件和文件夹保留。";
        launchPanel.ShowPrompt("移除" + subject + "？",
            detail, "移除入口", "\uE74D", () => RecycleSelection(entries), true);
    }

    private async void RecycleSelection(ShortcutEntry[] entries)
    {
        // No transfer is queued once exit has begun.
        if (exiting) return;
        pendingImports++;
        UpdateTransferButtons();
        await importQueue.WaitAsync();
        try
        {
            if (exiting) return;
            // The trailing separator keeps a sibling such as "C:\Data\Store2\x" from matching the
            // root "C:\Data\Store".
            string root = Path.GetFullPath(library.StorageDirectory)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Entries holding original data are never recycled; they are detached from the library
            // instead.
            ShortcutEntry[] stored = entries.Where(entry => entry.HoldsOriginalData).ToArray();
            // Duplicate paths are merged case-insensitively, so a file shared by two entries is
            // recycled once.
            string[] paths = entries.Where(entry => !entry.HoldsOriginalData)
                .Select(entry => Path.GetFullPath(
                    library.LaunchPath(library.Materialize(entry)))).Distinct(
                    StringComparer.OrdinalIgnoreCase).ToArray();
            // Any path outside storage or failing Supports aborts the whole removal before
            // anything is recycled.
            if (paths.Any(path => !path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                    !ShortcutLibrary.Supports(path)))
                throw new IOException("部分项目的位置已变更，请重新选择。");
            // With only stored entries there is nothing to recycle and confirmed is true.
            bool confirmed = paths.Length == 0 || ShellTransfer.Recycle(
                new WindowInteropHelper(window).Handle, paths);
            // Stored originals are only detached once the recycle went through.
            if (confirmed) library.DetachStoredData(stored);
            // Paths that still pass Supports after the recycle count as not removed.
            string[] recycled = paths.Where(ShortcutLibrary.Supports).ToArray();
            // E.g. 3 entries with 2 paths and 1 stored, all confirmed and gone, gives 2 - 0 + 1 =
            // 3 of 3; a cancelled recycle with both files left gives 0 of 3.
            string summary = "已移除 " + (paths.Length - recycled.Length + (confirmed ? stored.Length : 0)) +
                " / " + entries.Length + " 个入口";
            if (!confirmed) summary += "（操作已中断）";
            List<string> problems = recycled.Select(path =>
                "仍在分组中：" + Path.GetFileName(path)).ToList();
            if (confirmed) problems.AddRange(stored.Select(entry =>
                "原件保留在：" + library.LaunchPath(entry)));
            launchPanel.SetStatus(summary, 0, 0, true,
                problems.Count == 0 ? null : string.Join("\n", problems));
        }
        catch (Exception error)
        {
            launchPanel.SetStatus("删除未完成，请查看详情", 0, 0, true, error.Message);
        }
        finally
        {
            // The nested finally keeps FinishTransfer running even if RefreshPanel throws.
            try
            {
                if (!exiting) RefreshPanel();
            }
            finally
            {
                FinishTransfer();
            }
        }
    }

    /// <summary>
    /// These wrappers share ChangeLibrary's behaviour: caches cleared and the panel refreshed on
    /// success, an error box and false on failure.
    /// </summary>
    internal bool MoveToGroup(IEnumerable<ShortcutEntry> entries, string category) =>
        ChangeLibrary(() => library.MoveToCategory(entries, category));
    internal void PlaceCategory(string group, string anchor, bool after) =>
        ChangeLibrary(() => library.PlaceCategory(group, anchor, after));
    internal void PlaceEntries(ShortcutEntry[] entries, string group,
        ShortcutEntry anchor, bool after) =>
        ChangeLibrary(() => library.PlaceEntries(entries, group, anchor, after));

    internal DataObject FileDragData(IEnumerable<ShortcutEntry> entries)
    {
        var materialized = entries.Select(entry =>
        {
            // Entries without a FileName are materialized first; the icon is prepared with false
            // before the path is offered.
            string path = library.LaunchPath(entry.FileName == null ? library.Materialize(entry) : entry);
            ShellTransfer.PrepareIcon(path, entry.Source, library.IconDirectory, false);
            return path;
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // One missing file fails the whole drag or copy with an IO error rather than transferring
        // part of it.
        if (materialized.Any(path => !ShortcutLibrary.Supports(path)))
            throw new IOException("部分文件已被移动，请刷新后再试。");
        DataObject data = new(DataFormats.FileDrop, materialized);
        ShellTransfer.AddShellIds(data, materialized);
        // The value 2 is the default effect for dragged and cut data; CopySelection overrides it
        // for copies.
        data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Move)));
        return data;
    }

    // Files are staged only once a drop target asks for them.
    internal void DragItems(System.Windows.Controls.Primitives.ButtonBase source,
        ShortcutEntry[] entries)
    {
        try
        {
            // An empty selection drags the group named by the source's Tag under the private
            // format MelmeNo.Group, as a move only.
            if (entries.Length == 0)
            {
                DragDrop.DoDragDrop(source, new DataObject("MelmeNo.Group",
                    (string)source.Tag), DragDropEffects.Move);
                return;
            }
            // FileDragData runs only if a drop target asks for the files; an exception it throws
            // is stored in Failure and rethrown after the drag.
            DeferredFiles deferred = new(() => FileDragData(entries));
            DataObject data = new(deferred);
            DragDropEffects moved = DragDrop.DoDragDrop(
                source, data, DragDropEffects.Copy | DragDropEffects.Move);
            if (deferred.Failure != null)
                throw new IOException("无法读取要拖出的文件。", deferred.Failure);
            // When no target asked for the files, nothing left the panel and nothing needs
            // refreshing.
            if (!deferred.Requested) return;
            string[] paths = (string[])deferred.GetData(DataFormats.FileDrop);
            // For a single moved file that still exists, if the target reported Performed
            // DropEffect 2, the source file is deleted here.
            if (paths.Length == 1 && moved == DragDropEffects.Move && File.Exists(paths[0]) &&
                data.GetData("Performed DropEffect", false) is MemoryStream effect &&
                effect.Length >= 4 && BitConverter.ToInt32(effect.ToArray(), 0) == (int)DragDropEffects.Move)
                File.Delete(paths[0]);
            // The desktop is refreshed when anything was dropped or a dragged path no longer
            // passes Supports.
            if (moved != DragDropEffects.None || paths.Any(
                    path => !ShortcutLibrary.Supports(path)))
                ShellTransfer.RefreshDesktop(library.DesktopFolders, paths);
            RefreshPanel();
        }
        catch (Exception error)
        {
            Notify("无法拖出文件", error.Message, MessageBoxImage.Warning);
        }
    }

    private string AskName(string title, string label, string value, int maxLength, Window owner = null)
    {
        // The dialog is 187 units tall and owned by the main window unless another owner is
        // passed.
        Window prompt = NewDialog(title, 187, owner);
        StackPanel body = DialogBody(prompt);
        body.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = (Brush)window.Resources["Muted"],
            Margin = new Thickness(0, 0, 0, 7)
        });
        TextBox input = new()
        {
            Text = value,
            Height = 34,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(8, 0, 8, 0),
            MaxLength = maxLength,
            Background = (Brush)window.Resources["Field"],
            Foreground = window.Foreground,
            BorderBrush = (Brush)window.Resources["Line"],
            CaretBrush = (Brush)window.Resources["Accent"]
        };
        AutomationProperties.SetName(input, label);
        body.Children.Add(input);
        Button save = AddDialogButtons(prompt);
        // Save stays disabled while the text is blank or whitespace.
        save.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        input.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        prompt.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        // Returns null on cancel; ShowDialog sets the dialog field for as long as the prompt is
        // open.
        return ShowDialog(prompt) ? input.Text : null;
    }

    private void RefreshPanel()
    {
        // Cache entries whose Id is no longer in the library are pruned; entries still present
        // keep their cached identity and icon.
        var visible = library.Entries.Select(entry => entry.Id).ToHashSet();
        foreach (Guid id in icons.Keys.Where(id => !visible.Contains(id)))
            icons.TryRemove(id, out _);
        foreach (Guid id in identities.Keys.Where(id => !visible.Contains(id)))
            identities.TryRemove(id, out _);
        launchPanel.Refresh();
    }

    private void QueueFileRefresh(object sender, FileSystemEventArgs args)
    {
        // Called on watcher threads; only the first caller posts until the dispatcher resets the
        // flag.
        if (Interlocked.Exchange(ref refreshQueued, 1) != 0) return;
        window.Dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref refreshQueued, 0);
            // Nothing is scheduled during exit or a transfer; each transfer refreshes the panel
            // itself when it ends.
            if (exiting || pendingImports > 0) return;
            // Restarting the timer debounces bursts, so the panel redraws 650 ms after the last
            // event.
            refreshTimer.Stop();
            refreshTimer.Start();
        });
    }

    private bool ChangeLibrary(Action change)
    {
        try
        {
            change();
            // After a successful change every identity and icon is dropped so the panel recomputes
            // them from the updated library.
            identities.Clear();
            icons.Clear();
            RefreshPanel();
            return true;
        }
        catch (Exception error)
        {
            // Failures show an error box and return false, leaving the caches and panel as they
            // were.
            Notify("无法保存修改", error.Message, MessageBoxImage.Error);
            return false;
        }
    }

    internal ContextMenu CreateGroupMenu(string name)
    {
        ContextMenu menu = NewMenu();
        // On 文件 the menu offers auto-classified file and folder additions and returns before the
        // rename and remove commands.
        bool desktopPage = launchPanel.ActivePage == "文件";
        GroupView view = library.ViewFor(name);
        MenuItem viewMenu = new() { Header = "查看" };
        menu.Items.Add(viewMenu);
        foreach (IconSize size in new[] { IconSize.Large, IconSize.Medium, IconSize.Small })
        {
            string label = size == IconSize.Large ? "大图标" :
                size == IconSize.Medium ? "中图标" : "小图标";
            // Size choices keep sort, automatic arrangement and direction unchanged.
            viewMenu.Items.Add(ViewOption(name, label, view.Size == size,
                item => new GroupView(size, item.Sort, item.Automatic, item.Descending)));
        }
        // The frequent group only offers icon sizes, because its order comes from FrequentEntries.
        if (name != library.FrequentGroup)
        {
            viewMenu.Items.Add(new Separator());
            // This item flips automatic arrangement and keeps size, sort and direction.
            viewMenu.Items.Add(ViewOption(name, "自动排列图标", view.Automatic,
                item => new GroupView(item.Size, item.Sort, !item.Automatic, item.Descending)));
            MenuItem arrange = new() { Header = "排列方式" };
            menu.Items.Add(arrange);
            string[] labels = { "名称", "项目类型", "大小", "修改日期" };
            // Labels are indexed by the enum value, so IconSort's four values must stay in this
            // order for the labels to match.
            foreach (IconSort sort in Enum.GetValues(typeof(IconSort)))
                arrange.Items.Add(ViewOption(name, labels[(int)sort], view.Automatic && view.Sort == sort,
                    item => new GroupView(item.Size, sort, true, item.Descending)));
            arrange.Items.Add(new Separator());
            arrange.Items.Add(ViewOption(name, "升序", view.Automatic && !view.Descending,
                item => new GroupView(item.Size, item.Sort, true, false)));
            arrange.Items.Add(ViewOption(name, "降序", view.Automatic && view.Descending,
                item => new GroupView(item.Size, item.Sort, true, true)));
        }
        menu.Items.Add(new Separator());
        if (launchPanel.ActivePage == "网址")
            menu.Items.Add(CommandItem("添加网址到此分组…", () => AddWebsiteTo(name)));
        menu.Items.Add(CommandItem(desktopPage ? "添加文件（自动分类）…" : "添加文件到此分组…",
            () => PickFiles(window, name)));
        if (desktopPage)
        {
            menu.Items.Add(CommandItem("添加文件夹…", PickFolder));
            return menu;
        }
        menu.Items.Add(CommandItem("重命名分组…", () => EditCategory(name)));
        MenuItem removeGroup = CommandItem("移除分组", () => RemoveCategory(name));
        // The last remaining group cannot be removed.
        removeGroup.IsEnabled = library.Categories.Count > 1;
        menu.Items.Add(removeGroup);
        return menu;
    }

    private MenuItem ViewOption(string group, string label, bool selected,
        Func<GroupView, GroupView> update)
    {
        // The update is applied to the view read when the item is clicked, not the one read when
        // the menu was built.
        MenuItem item = CommandItem(label, () => ChangeLibrary(
            () => library.SetView(group, update(library.ViewFor(group)))));
        item.IsCheckable = true;
        item.IsChecked = selected;
        return item;
    }

    private ContextMenu NewMenu()
    {
        ContextMenu menu = new() { Style = (Style)window.Resources["PopupMenu"] };
        // Typed resources make every item and separator in this menu pick up the popup styles.
        menu.Resources.Add(typeof(MenuItem), window.Resources["PopupItem"]);
        menu.Resources.Add(typeof(Separator), window.Resources["PopupSeparator"]);
        return menu;
    }

    private void EditCategory(string current)
    {
        StackPanel fields = new();
        TextBox name = new() { Text = current ?? "", MaxLength = 24, Padding = new Thickness(8, 5, 8, 5) };
        AddField(fields, "分组名称", name);
        launchPanel.ShowPrompt(current == null ? "新建分组" : "重命名分组", null,
            current == null ? "创建分组" : "保存名称", "\uE8B7", () =>
        {
            try
            {
                // New groups are created on the active page; renames keep their page. Either call
                // returns the name used for refresh.
                string createdGroup = current == null
                    ? library.AddCategory(name.Text, launchPanel.ActivePage)
                    : library.RenameCategory(current, name.Text);
                launchPanel.ClearSearch();
                // The search is cleared first, then the panel is refreshed with both the old and
                // the resulting name.
                launchPanel.Refresh(current, createdGroup);
            }
            catch (Exception error)
            {
                Notify("无法保存分组", error.Message, MessageBoxImage.Warning);
            }
        }, false, fields, name);
        name.SelectAll();
        Button confirm = (Button)window.FindName("ConfirmPower");
        confirm.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        name.TextChanged += (_, _) => confirm.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
    }

    private void RemoveCategory(string name)
    {
        try
        {
            library.RemoveCategory(name);
            launchPanel.Refresh();
        }
        catch (Exception error)
        {
            Notify("无法移除分组", error.Message, MessageBoxImage.Warning);
        }
    }

    private static MenuItem CommandItem(string text, Action command)
    {
        MenuItem item = new() { Header = text };
        item.Click += (_, _) => command();
        return item;
    }

    private void ShowSettings()
    {
        // Settings do not open during exit or over a modal dialog.
        if (exiting || dialog != null) return;
        if (!window.IsVisible) ShowWindow();
        // An already visible settings page keeps its unsaved draft instead of being reloaded.
        if (!launchPanel.SettingsVisible) RestoreSettings();
    }

    internal void RestoreSettings()
    {
        RefreshSettingsControls();
        launchPanel.ShowSettingsPage(true);
    }

    private void RefreshSettingsControls()
    {
        ((RadioButton)window.FindName("CloseToTray")).IsChecked = !library.ExitOnClose;
        ((RadioButton)window.FindName("CloseToExit")).IsChecked = library.ExitOnClose;
        ((RadioButton)window.FindName("KeepFloating")).IsChecked = !library.MinimizeAfterOpen;
        ((RadioButton)window.FindName("HideAfterOpen")).IsChecked = library.MinimizeAfterOpen;
        ((CheckBox)window.FindName("UseCtrl")).IsChecked =
            library.Gesture.Modifiers.HasFlag(ModifierKeys.Control);
        ((CheckBox)window.FindName("UseAlt")).IsChecked =
            library.Gesture.Modifiers.HasFlag(ModifierKeys.Alt);
        ((CheckBox)window.FindName("UseShift")).IsChecked =
            library.Gesture.Modifiers.HasFlag(ModifierKeys.Shift);
        ((CheckBox)window.FindName("VolumeKeys")).IsChecked = library.VolumeKeysEnabled;
        ((CheckBox)window.FindName("StartOnLogin")).IsChecked = startup.Enabled;
        // The draft key is reset to the saved gesture, discarding any recorded but rejected key.
        draftKey = library.Gesture.VirtualKey;
        UpdateTriggerField();
        ShowVolumeKeyState();
    }

    private void ConfigureStartup(bool enabled)
    {
        TextBlock notice = (TextBlock)window.FindName("StartupNotice");
        try
        {
            startup.Set(enabled);
            // Startup counts as initialized only after Set succeeds; a failure shows its message
            // in the notice.
            library.MarkStartupInitialized();
            notice.Visibility = Visibility.Collapsed;
        }
        catch (Exception error)
        {
            notice.Text = "无法更新开机启动：" + error.Message;
            notice.Visibility = Visibility.Visible;
        }
        ((CheckBox)window.FindName("StartOnLogin")).IsChecked = startup.Enabled;
    }

    private void ApplySettingChange(object sender, RoutedEventArgs args)
    {
        // Modifiers come from the checkboxes, not from the saved gesture.
        ModifierKeys modifiers = ModifierKeys.None;
        if (((CheckBox)window.FindName("UseCtrl")).IsChecked == true) modifiers |= ModifierKeys.Control;
        if (((CheckBox)window.FindName("UseAlt")).IsChecked == true) modifiers |= ModifierKeys.Alt;
        if (((CheckBox)window.FindName("UseShift")).IsChecked == true) modifiers |= ModifierKeys.Shift;
        ShortcutGesture previous = library.Gesture;
        int virtualKey = draftKey;
        TextBlock gestureNotice = (TextBlock)window.FindName("GestureNotice");
        // A click on the trigger key or a modifier checkbox counts as a trigger change; other
        // toggles only save their own setting.
        bool triggerChanged = sender == window.FindName("TriggerKey") ||
            sender == window.FindName("UseCtrl") || sender == window.FindName("UseAlt") ||
            sender == window.FindName("UseShift");
        // A keyboard key needs a modifier; only key 0 may stand alone. A trigger change stops here
        // with the notice and saves nothing; for other toggles the saved gesture is kept and the
        // rest is saved.
        if (virtualKey != 0 && modifiers == ModifierKeys.None)
        {
            gestureNotice.Text = "请至少勾选 Ctrl、Alt 或 Shift。单独呼出只支持鼠标中键。";
            gestureNotice.Visibility = Visibility.Visible;
            if (triggerChanged) return;
            virtualKey = previous.VirtualKey;
            modifiers = previous.Modifiers;
        }
        ShortcutGesture gesture = new(modifiers, virtualKey);
        bool volumeKeys = ((CheckBox)window.FindName("VolumeKeys")).IsChecked == true;
        // Arrow keys share combinations with the volume and track controls checked below.
        bool arrow = virtualKey == 37 || virtualKey == 39;
        // Reserved combinations are Ctrl with an arrow while volume keys are on, Ctrl+Alt with an
        // arrow, and Ctrl with key 75.
        bool reservedVolume = arrow && volumeKeys && modifiers == ModifierKeys.Control;
        bool reservedSkip = arrow && modifiers == (ModifierKeys.Control | ModifierKeys.Alt);
        bool reservedSearch = virtualKey == 75 && modifiers == ModifierKeys.Control;
        bool changed = virtualKey != previous.VirtualKey || modifiers != previous.Modifiers;
        // Reserved combinations are refused even when unchanged. A changed gesture must also
        // register: key 0 needs the mouse gesture, and launchHotkey must exist and accept TrySet.
        // A refusal reloads the controls from the library.
        if (reservedVolume || reservedSkip || reservedSearch ||
            (changed && ((virtualKey == 0 && mouseGesture == null) ||
                launchHotkey == null || !launchHotkey.TrySet(gesture))))
        {
            RefreshSettingsControls();
            gestureNotice.Text = reservedVolume || reservedSkip || reservedSearch
                ? "这个组合已用于音量、切歌或搜索，请选择其他组合。"
                : "这个组合不可用，请换一个键。当前设置已保留。";
            gestureNotice.Visibility = Visibility.Visible;
            return;
        }
        // The notice is hidden once the draft is the mouse button or a modifier is checked.
        if (draftKey == 0 ||
            ((CheckBox)window.FindName("UseCtrl")).IsChecked == true ||
            ((CheckBox)window.FindName("UseAlt")).IsChecked == true ||
            ((CheckBox)window.FindName("UseShift")).IsChecked == true)
            gestureNotice.Visibility = Visibility.Collapsed;
        try
        {
            // Every control is saved in one call, so a single toggle also writes the others'
            // current values.
            library.SetPanelSettings(gesture,
                ((RadioButton)window.FindName("CloseToExit")).IsChecked == true,
                ((RadioButton)window.FindName("HideAfterOpen")).IsChecked == true,
                ((CheckBox)window.FindName("VolumeKeys")).IsChecked == true);
            ApplyPanelSettings();
            ShowVolumeKeyState();
        }
        catch (Exception error)
        {
            // If saving fails, the hotkey registered above is rolled back to the previous gesture.
            if (changed && launchHotkey != null) launchHotkey.TrySet(previous);
            RefreshSettingsControls();
            Notify("无法保存设置", error.Message, MessageBoxImage.Error);
        }
    }

    private void UpdateTriggerField()
    {
        Button trigger = (Button)window.FindName("TriggerKey");
        // Shows a prompt while recording, otherwise the label of the draft key.
        trigger.Content = capturingTrigger ? "请按键…" : LaunchHotkey.KeyLabel(draftKey);
        trigger.ToolTip = capturingTrigger
            ? "按键盘键或点击鼠标中键，Esc 取消" : "点击后录入触发键";
    }

    internal bool CloseDeviceDrawer() => volume.CloseDrawer();

    private void StartCapture()
    {
        capturingTrigger = true;
        // The mouse gesture is paused for the recording and resumed in EndCapture.
        if (mouseGesture != null) mouseGesture.Paused = true;
        ((Button)window.FindName("TriggerKey")).Focus();
        UpdateTriggerField();
    }

    private void EndCapture()
    {
        // Repeated calls from focus loss, hiding and deactivation are ignored once capture has
        // ended.
        if (!capturingTrigger) return;
        capturingTrigger = false;
        if (mouseGesture != null) mouseGesture.Paused = false;
        UpdateTriggerField();
    }

    internal bool CaptureTriggerKey(KeyEventArgs args)
    {
        // Returning true tells the caller the key was consumed by the recording.
        if (!capturingTrigger) return false;
        // With Alt held WPF reports Key.System, so the real key is read from SystemKey.
        Key key = args.Key == Key.System ? args.SystemKey : args.Key;
        // Auto-repeat is consumed without recording anything.
        if (args.IsRepeat) return true;
        // Escape alone is the way out, but with modifiers it is an ordinary key.
        if (key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Escape with no modifiers ends the recording and leaves the draft key unchanged.
            EndCapture();
            return true;
        }
        int virtualKey = KeyInterop.VirtualKeyFromKey(key);
        // Unsupported keys are consumed but ignored, so capture keeps waiting for another key.
        if (virtualKey != 0 && LaunchHotkey.Supported(virtualKey)) AcceptTrigger(virtualKey);
        return true;
    }

    // While recording, a take through the global registration still becomes a
    // candidate here; the modifiers held then follow the key as well.
    private bool CaptureRegisteredKey(int key, ModifierKeys modifiers)
    {
        // Outside capture it returns false, and the caller carries on with its own handling.
        if (!capturingTrigger) return false;
        AcceptTrigger(key, modifiers);
        return true;
    }

    private void AcceptTrigger(int key, ModifierKeys held = ModifierKeys.None)
    {
        draftKey = key;
        if (key != 0)
        {
            // Currently held keyboard modifiers are added, and matching boxes are only ever
            // checked, never cleared; e.g. pressing F with Ctrl held ticks UseCtrl and keeps Shift
            // if already ticked.
            held |= Keyboard.Modifiers;
            if ((held & ModifierKeys.Control) != 0) ((CheckBox)window.FindName("UseCtrl")).IsChecked = true;
            if ((held & ModifierKeys.Alt) != 0) ((CheckBox)window.FindName("UseAlt")).IsChecked = true;
            if ((held & ModifierKeys.Shift) != 0) ((CheckBox)window.FindName("UseShift")).IsChecked = true;
        }
        // Capture ends first so the field shows the key, then TriggerKey as the sender makes
        // ApplySettingChange treat this as a trigger change.
        EndCapture();
        ApplySettingChange(window.FindName("TriggerKey"), new RoutedEventArgs());
    }

    private void ShowVolumeKeyState()
    {
        TextBlock notice = (TextBlock)window.FindName("VolumeKeyNotice");
        notice.Text = "组合键已被占用。释放后重新勾选即可重试。";
        // The text is fixed; only its visibility follows whether volume keys could be registered.
        notice.Visibility = volume.KeysAvailable ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ApplyPanelSettings()
    {
        // The panel stays on top unless it hides after opening an item.
        window.Topmost = !library.MinimizeAfterOpen;
        volume.EnableKeys(library.VolumeKeysEnabled);
        // The mouse gesture follows the saved gesture only when it exists.
        if (mouseGesture != null) mouseGesture.Gesture = library.Gesture;
        UpdateGestureText();
        volume.UpdateGuide();
        ((Button)window.FindName("CloseButton")).ToolTip =
            library.ExitOnClose ? "退出软件" : "最小化到托盘";
    }

    private void UpdateGestureText()
    {
        // Key 0 counts as registered when the mouse gesture exists; any other key needs an active
        // hotkey.
        bool registered = library.Gesture.VirtualKey == 0
            ? mouseGesture != null : launchHotkey != null && launchHotkey.Active;
        // When neither is registered, double-clicking the tray is shown as the way to open the
        // panel.
        string gesture = registered ? library.Gesture.DisplayName : "双击托盘图标";
        ((TextBlock)window.FindName("GestureGuideText")).Text =
            registered && library.Gesture.VirtualKey == 0
            && library.Gesture.Modifiers == ModifierKeys.None ? "按一下鼠标滚轮" : gesture;
        ((TextBlock)window.FindName("CurrentGesture")).Text = "当前：" + gesture;
        if (tray != null) tray.Text = "小辣椒Quick · " + gesture;
        // The notice appears only after the hotkey object exists, so it is not set from the
        // constructor.
        if (!registered && launchHotkey != null)
        {
            TextBlock notice = (TextBlock)window.FindName("GestureNotice");
            notice.Text = "原快捷键暂不可用，可在这里选择新组合。";
            notice.Visibility = Visibility.Visible;
        }
    }

    private Window NewDialog(string title, double height, Window owner = null)
    {
        StackPanel stack = new() { Margin = new Thickness(19) };
        // Borderless and transparent so the rounded Border provides the visible frame; it stays
        // out of the taskbar and centres on its owner.
        Window prompt = new()
        {
            Owner = owner ?? window,
            Title = title,
            Width = 330,
            Height = height,
            FontFamily = window.FontFamily,
            FontSize = 13,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.None,
            Foreground = window.Foreground,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                Background = (Brush)window.Resources["PanelBackground"],
                BorderBrush = new SolidColorBrush(Color.FromRgb(173, 189, 210)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Child = stack
            }
        };
        TextBlock heading = new()
        {
            Text = title,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // A dialog has no titlebar, so its heading is what grabs it into a drag.
        heading.MouseLeftButtonDown += (_, args) =>
        { if (args.LeftButton == MouseButtonState.Pressed) prompt.DragMove(); };
        // The heading is the dialog's first child; callers append their fields after it.
        stack.Children.Add(heading);
        return prompt;
    }

    private static StackPanel DialogBody(Window prompt)
        => (StackPanel)((Border)prompt.Content).Child;

    private Button AddDialogButtons(Window prompt)
    {
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        Style action = (Style)window.Resources["Action"];
        Button cancel = new()
        {
            Style = action,
            Content = "取消",
            IsCancel = true,
            Width = 72,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Button save = new()
        {
            Style = action,
            Content = "保存",
            IsDefault = true,
            Width = 72,
            Foreground = Brushes.White,
            Background = (Brush)window.Resources["Accent"]
        };
        // Save closes the dialog with true; Cancel, marked IsCancel, closes it with false.
        save.Click += (_, _) => { prompt.DialogResult = true; };
        actions.Children.Add(cancel);
        actions.Children.Add(save);
        DialogBody(prompt).Children.Add(actions);
        return save;
    }

    private bool ShowDialog(Window prompt)
    {
        // The field is set for the duration of the modal call and cleared even if ShowDialog
        // throws.
        dialog = prompt;
        try { return prompt.ShowDialog() == true; }
        finally { dialog = null; }
    }

    private void Notify(string title, string detail, MessageBoxImage image)
    {
        // The mouse gesture is paused while the message box is open; the box is owned by the open
        // dialog if any, else the panel.
        if (mouseGesture != null) mouseGesture.Paused = true;
        try { MessageBox.Show(dialog ?? window, detail, title, MessageBoxButton.OK, image); }
        finally { if (mouseGesture != null) mouseGesture.Paused = false; }
    }

    internal string PageFor(ShortcutEntry entry)
    {
        // Classification order: folders are 文件; a .url path or a shortcut to one is 网址; an
        // application key is 应用; a known file type or any path other than .lnk is 文件; an
        // unreadable .lnk falls back to 应用.
        if (entry.IsFolder) return "文件";
        string path = library.LaunchPath(entry);
        if (string.Equals(Path.GetExtension(path), ".url", StringComparison.OrdinalIgnoreCase))
            return "网址";
        ItemIdentity identity = IdentityFor(entry);
        if (identity.FileType == ".url") return "网址";
        if (identity.ApplicationKey != null) return "应用";
        if (identity.FileType != null ||
            !path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)) return "文件";
        return "应用";
    }

    internal ImageSource IconFor(ShortcutEntry entry)
    {
        // Folders use the shell icon of their own path, cached per entry.
        if (entry.IsFolder) return icons.GetOrAdd(entry.Id, id =>
            new Lazy<ImageSource>(() => ShellIcon(library.LaunchPath(entry), false))).Value;
        ItemIdentity identity = IdentityFor(entry);
        // Website files take their icon from WebsiteIcons; pictures try a thumbnail first and fall
        // through when none is ready.
        if (identity.WebsitePath != null) return websiteIcons.Get(identity.WebsitePath);
        if (identity.Picture != null)
        {
            BitmapSource preview = identity.Picture.Get(library.LaunchPath(entry));
            if (preview != null) return preview;
        }
        string fileType = identity.FileType;
        // An empty file type marks a shortcut to a folder, which gets a per-entry shell icon.
        if (fileType == "") return icons.GetOrAdd(entry.Id, id =>
            new Lazy<ImageSource>(() => ShellIcon(library.LaunchPath(entry), false))).Value;
        // Other file types share one icon per extension; applications and unreadable shortcuts
        // load their own through LoadIcon.
        if (fileType != null) return fileTypeIcons.GetOrAdd(fileType, extension =>
            new Lazy<ImageSource>(() => FileTypeIcon(extension))).Value;
        return icons.GetOrAdd(entry.Id, id => new Lazy<ImageSource>(() => LoadIcon(entry))).Value;
    }

    private ItemIdentity IdentityFor(ShortcutEntry entry) => identities.GetOrAdd(entry.Id, id =>
    {
        // Computed once per entry Id and cached until the library changes.
        string path = library.LaunchPath(entry);
        if (path.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
            return new ItemIdentity { FileType = ".url", WebsitePath = path };
        string target = path;
        string arguments = "";
        bool linked = path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase);
        if (linked)
        {
            // An unreadable shortcut yields an identity with every field null.
            try { ShellTransfer.ReadLink(path, out target, out arguments, false); }
            catch (COMException) { return new ItemIdentity(); }
            catch (IOException) { return new ItemIdentity(); }
            catch (UnauthorizedAccessException) { return new ItemIdentity(); }
            // A shortcut without a readable target falls back to the entry's Source path.
            if (string.IsNullOrEmpty(target)) target = entry.Source;
            if (Directory.Exists(target)) return new ItemIdentity { FileType = "" };
            if (Path.GetExtension(target).Equals(".url", StringComparison.OrdinalIgnoreCase))
                return new ItemIdentity { FileType = ".url", WebsitePath = target };
        }
        // The extension is lower-cased, so ".PNG" and ".png" share one file type and icon.
        string fileType = Path.GetExtension(target).ToLowerInvariant();
        if (!FileKinds.IsApplication(fileType))
            return new ItemIdentity { FileType = fileType, Picture = PictureThumbnail.Supports(fileType)
                ? new PictureThumbnail(linked ? target : null) : null };
        using SHA256 sha = SHA256.Create();
        // The key hashes the upper-cased target plus a newline plus the arguments, so shortcuts to
        // one program with the same arguments share launch counts while different arguments count
        // apart.
        return new ItemIdentity { ApplicationKey = Convert.ToBase64String(
            sha.ComputeHash(Encoding.UTF8.GetBytes(target.ToUpperInvariant() + "\n" + arguments))) };
    });

    // The six most launched applications, any other with recorded launches or
    // in the group itself, then the group's entries without an application identity.
    internal IEnumerable<ShortcutEntry> FrequentEntries(
        IEnumerable<ShortcutEntry> visible, string group)
    {
        // Entries with an application key are grouped by it; where any copy sits in this group
        // those copies are kept, otherwise only the first one, then ranked by launch count and
        // name.
        var ranked = visible
            .Select(entry => new { Entry = entry, Key = IdentityFor(entry).ApplicationKey })
            .Where(item => item.Key != null)
            .GroupBy(item => item.Key)
            .SelectMany(items => items.Any(item => item.Entry.Category == group)
                ? items.Where(item => item.Entry.Category == group) : items.Take(1))
            .Select(item => new { item.Entry, Count = library.LaunchCount(item.Key) })
            .OrderByDescending(item => item.Count).ThenBy(item => item.Entry.Name,
                StringComparer.CurrentCultureIgnoreCase);
        // E.g. eight applications outside the group with counts 5, 3 and six zeros keep the first
        // six ranks; a seventh appears only with a count above zero. Group entries without a key
        // follow in their given order.
        return ranked
            .Where((item, index) => index < 6 || item.Count > 0 || item.Entry.Category == group)
            .Select(item => item.Entry)
            .Concat(visible.Where(entry => entry.Category == group &&
                IdentityFor(entry).ApplicationKey == null));
    }

    private ImageSource LoadIcon(ShortcutEntry entry)
    {
        // Prepared artwork wins; the shell's icon is the fallback.
        string stored = ShellTransfer.PrepareIcon(library.LaunchPath(entry), entry.Source,
            library.IconDirectory, true);
        if (stored != null)
        {
            ImageSource custom = ReadArtwork(stored);
            if (custom != null) return custom;
        }
        return ShellIcon(library.LaunchPath(entry), false);
    }

    // Picks the frame closest to 64 px wide.
    private static ImageSource ReadArtwork(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // OnLoad decodes everything before the stream closes at the end of the method.
            BitmapDecoder decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // E.g. frames of 16, 32, 48 and 256 pixels pick 48, which is 16 away; on a tie the
            // earlier frame wins because OrderBy is stable.
            BitmapFrame frame = decoder.Frames
                .OrderBy(f => Math.Abs(f.PixelWidth - 64)).First();
            // The frame is copied into a frozen bitmap so the cached image can be used from any
            // thread.
            WriteableBitmap displayed = new(frame);
            displayed.Freeze();
            return displayed;
        }
        catch (IOException) { }
        catch (NotSupportedException) { }
        catch (FileFormatException) { }
        catch (UnauthorizedAccessException) { }
        // Any of the listed read or decode errors yields null, and the caller falls back to the
        // shell icon.
        return null;
    }

    private static ImageSource FileTypeIcon(string extension)
    {
        // The queried value is handled as an icon reference; the buffer holds 2048 characters.
        StringBuilder defaultIcon = new(2048);
        uint size = (uint)defaultIcon.Capacity;
        if (extension.Length != 0 && AssocQueryString(0, 15, extension, null,
            defaultIcon, ref size) == 0)
        {
            string reference = defaultIcon.ToString();
            // A reference starting with "@{" is resolved through SHLoadIndirectString; a failure
            // leaves an empty reference.
            if (reference.StartsWith("@{", StringComparison.Ordinal))
            {
                defaultIcon.Clear();
                reference = SHLoadIndirectString(reference, defaultIcon,
                    (uint)defaultIcon.Capacity, IntPtr.Zero) == 0 ? defaultIcon.ToString() : "";
            }
            // E.g. "\"C:\Icons\doc.ico\",0" loses ",0" and then its quotes, leaving
            // C:\Icons\doc.ico; other index suffixes stay and the value counts as a resource.
            string supplied = Environment.ExpandEnvironmentVariables(reference).Trim();
            if (supplied.EndsWith(",0", StringComparison.Ordinal))
                supplied = supplied.Substring(0, supplied.Length - 2);
            supplied = supplied.Trim('"');
            // Only .ico and .png files are read directly; anything else goes to the shell.
            bool resource = !supplied.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) &&
                !supplied.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
            if (!resource)
            {
                ImageSource custom = ReadArtwork(supplied);
                if (custom != null) return custom;
            }
        }
        // Without an icon or a readable payload, the shell still owns the
        // type's icon. Fileless, so a nonexistent example file is enough.
        return ShellIcon("file" + extension, true);
    }

    private static ImageSource ShellIcon(string path, bool byType)
    {
        // With byType the shell resolves the icon from the extension, so the path need not exist.
        ShellFileInfo info = new();
        IntPtr imageList = SHGetFileInfo(path, byType ? (uint)0x80 : 0,
            ref info, (uint)Marshal.SizeOf(info), 0x4000 | (byType ? (uint)0x10 : 0));
        IntPtr icon = IntPtr.Zero;
        try
        {
            if (imageList != IntPtr.Zero)
            {
                // Item icons try the larger image list first and fall back to the list returned
                // here, then to the generic application icon.
                if (!byType) icon = GetLargeShellIcon(info.IconIndex);
                if (icon == IntPtr.Zero) icon = ImageList_GetIcon(imageList, info.IconIndex, 1);
            }
            BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(
                icon != IntPtr.Zero ? icon : SystemIcons.Application.Handle,
                Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }
        finally
        {
            // Only the extracted handle is destroyed; the shared system icon handle is left alone.
            if (icon != IntPtr.Zero) DestroyIcon(icon);
        }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(uint flags, uint kind, string association,
        string verb, StringBuilder value, ref uint size);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(string source, StringBuilder value,
        uint size, IntPtr reserved);

    /// <summary>
    /// Private window message that SHChangeNotifyRegister is asked to post to this window.
    /// </summary>
    private const int AssociationsChanged = 0x802A;

    [DllImport("shell32.dll")]
    private static extern uint SHChangeNotifyRegister(IntPtr hwnd, int sources, int events,
        int message, int count, ref ShellWatchEntry entry);
    [DllImport("shell32.dll")] private static extern bool SHChangeNotifyDeregister(uint subscription);

    private IntPtr OnShellMessage(IntPtr hwnd, int message, IntPtr wParam,
        IntPtr lParam, ref bool handled)
    {
        // Association changes can alter any extension's icon, so the whole file-type cache is
        // dropped before a refresh is queued.
        if (message == AssociationsChanged && !exiting)
        {
            fileTypeIcons.Clear();
            QueueFileRefresh(null, null);
            handled = true;
        }
        return IntPtr.Zero;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellFileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    private struct ShellWatchEntry
    {
        /// <summary>
        /// Item is left zero here, and Recursive is set to true when the constructor registers.
        /// </summary>
        public IntPtr Item;
        [MarshalAs(UnmanagedType.Bool)] public bool Recursive;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr
        SHGetFileInfo(string path, uint attributes, ref ShellFileInfo info, uint size, uint flags);
    [DllImport("shell32.dll")] private static extern int SHGetImageList(
        int size, ref Guid interfaceId, out IntPtr imageList);
    [DllImport("comctl32.dll")] private static extern IntPtr ImageList_GetIcon(
        IntPtr imageList, int index, uint flags);
    [DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

    private static IntPtr GetLargeShellIcon(int index)
    {
        Guid jumbo = new("46EB5926-582E-4017-9FDF-E8998DAA0950");
        // A failed call or empty list returns IntPtr.Zero so ShellIcon falls back to the other
        // list.
        if (SHGetImageList(2, ref jumbo, out IntPtr list) < 0 ||
            list == IntPtr.Zero) return IntPtr.Zero;
        try { return ImageList_GetIcon(list, index, 1); }
        finally { Marshal.Release(list); }
    }

    private sealed class ItemIdentity
    {
        internal string ApplicationKey;
        internal string FileType;
        internal string WebsitePath;
        internal PictureThumbnail Picture;
    }

    public void Dispose()
    {
        // Watchers, timers, hotkeys and gestures are released here; the tray icon is hidden before
        // disposal so it leaves the notification area.
        websiteIcons.Dispose();
        if (associationSubscription != 0) SHChangeNotifyDeregister(associationSubscription);
        music.Dispose();
        volume.Dispose();
        desktopHintTimer.Stop();
        foreach (FileSystemWatcher watcher in desktopHintWatchers) watcher.Dispose();
        fileWatcher.Dispose();
        refreshTimer.Stop();
        if (launchHotkey != null) launchHotkey.Dispose();
        if (mouseGesture != null) mouseGesture.Dispose();
        tray.Visible = false;
        tray.ContextMenuStrip.Dispose();
        tray.Dispose();
        if (appIcon != null) appIcon.Dispose();
    }
}
