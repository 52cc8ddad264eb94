/*
 * Drives one WPF window loaded from an embedded XAML resource that shows pages of grouped shortcut
 * tiles, a search result list, a file and picture preview, a confirmation overlay, and a calendar,
 * weather and skin page. Entries, groups and views are read from the ShortcutLibrary, and
 * launches, imports, moves, deletes and menus are passed to the Launcher; Refresh and UpdateSearch
 * then rebuild the Group and Tile view models. Mouse and drag handlers on the drop surface share
 * pressed, dragged, selectionOrigin and selectionBase to choose between rubber-band selection,
 * dragging tiles or group headers, and importing dropped files. Window bounds, page and view state
 * go to panel-state.xml, while skin, chosen city and the last forecast go to daily.xml, both
 * written through a temporary file. The constructor wires handlers and loads saved state, and Show
 * places the window once and restores the saved page on first display.
 */
namespace MelmeNo
{
    using System.Windows;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Security.Authentication;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Navigation;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using Forms = System.Windows.Forms;
    /// <summary>
    /// Every element lookup goes through Find by XAML name, so a name missing from the XAML gives
    /// null and fails only at the first member access at run time.
    /// </summary>
    internal sealed class LaunchPanel
    {
        private readonly ShortcutLibrary library;
        private readonly Launcher launcher;
        /// <summary>
        /// Button under the last left press. It is set by the preview press handler and cleared on
        /// release or when a drag starts, and OnTileMouseMove compares the pointer against
        /// pressPosition to decide when the press becomes a drag.
        /// </summary>
        private System.Windows.Controls.Primitives.ButtonBase pressed;
        private System.Windows.Point pressPosition;
        /// <summary>
        /// Non-null only while launcher.DragItems runs, so drag-over and drop events raised during
        /// that call are treated as an internal move rather than an import; draggedGroup holds the
        /// header's group name when a whole group is dragged.
        /// </summary>
        private ShortcutEntry[] dragged;
        private string draggedGroup;
        private readonly System.Windows.Controls.ScrollViewer contentScroll;
        private readonly System.Windows.Controls.Canvas dragOverlay;
        private readonly System.Windows.Controls.Border selectionBox;
        private readonly System.Windows.Controls.Border insertMark;
        /// <summary>
        /// Runs every 50 ms during a rubber-band selection so the view keeps scrolling and the box
        /// keeps growing while the pointer rests near the top or bottom edge; it also ends the
        /// selection if the button was released where no release event arrived.
        /// </summary>
        private readonly DispatcherTimer selectionScroll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        /// <summary>
        /// Holds the selection start in content coordinates and is non-null exactly while a
        /// rubber-band selection is active; IsDragging and several handlers test it.
        /// </summary>
        private System.Windows.Point? selectionOrigin;
        /// <summary>
        /// Ids that stay selected whatever the box covers: the tiles already selected when a Ctrl
        /// selection began, and empty for a plain one.
        /// </summary>
        private System.Collections.Generic.HashSet<Guid> selectionBase;
        /// <summary>
        /// Environment.TickCount of the last edge scroll; ScrollEdge allows at most one step every
        /// 45 ms.
        /// </summary>
        private int lastScroll;
        private readonly System.Windows.Controls.Border dropSurface;
        private readonly System.Windows.Controls.TextBox search;
        private readonly System.Windows.Controls.ItemsControl groups;
        private readonly System.Windows.Controls.ItemsControl results;
        private System.Windows.Controls.Expander dropGroup;
        /// <summary>
        /// Analysis of an external drag, created on the first drag-over that is not internal,
        /// reused by OnDrop and dropped on drag leave.
        /// </summary>
        private ShortcutFileDrop incoming;
        private readonly DispatcherTimer statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Set once Show has sized and placed the window; StoreSession writes nothing before that
        /// so default bounds never overwrite saved ones.
        /// </summary>
        private bool placed;
        /// <summary>
        /// Navigation state of the System page: toolGroup null shows the home list, otherwise the
        /// named group with toolSection as its single open section.
        /// </summary>
        private string toolGroup, toolSection;
        /// <summary>
        /// Highest-scoring tool or place from the last search; Enter opens it when no library entry
        /// matched.
        /// </summary>
        private SystemTool firstToolMatch;
        /// <summary>
        /// Non-null exactly while the confirmation overlay is shown; PowerPromptVisible reads it
        /// and ConfirmPower runs it.
        /// </summary>
        private Action promptAction;
        /// <summary>
        /// Frozen brushes shared by every instance and by elements built in code.
        /// </summary>
        private static readonly System.Windows.Media.Brush Ink = Paint("#142C49"), Secondary = Paint("#536B85");
        private System.Windows.UIElement promptReturnFocus;
        /// <summary>
        /// Page tab buttons keyed by page title; the same titles are the ActivePage values compared
        /// throughout the class.
        /// </summary>
        private readonly Dictionary<string, System.Windows.Controls.Button> tabs = new Dictionary<string, System.Windows.Controls.Button>();
        /// <summary>
        /// Session element last loaded or successfully written; StoreSession compares against it to
        /// skip identical writes, and the restore methods read from it.
        /// </summary>
        private XElement lastSession;
        private string sessionFile;
        /// <summary>
        /// restored marks that RestorePage has run, largeResults switches search results to
        /// enlarged tiles, and zoomed tracks the preview's double-size mode.
        /// </summary>
        private bool restored, largeResults, zoomed;
        /// <summary>
        /// Entry currently previewed, or null when the preview page is closed; many visibility and
        /// AllowDrop decisions depend on it.
        /// </summary>
        private ShortcutEntry previewEntry;
        /// <summary>
        /// Picture list the preview steps through when opened through OpenPhotoGroup; null means
        /// the preview steps through the search results.
        /// </summary>
        private IList<ShortcutEntry> photoGroup;
        /// <summary>
        /// Bumped by every Preview and by ClosePreview; an asynchronous load compares its captured
        /// copy after each await and drops its result when they differ.
        /// </summary>
        private int previewVersion;
        /// <summary>
        /// Ticks once a minute while the window is visible to roll the displayed date over and to
        /// schedule weather refreshes.
        /// </summary>
        private readonly DispatcherTimer dailyClock = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// Culture used for every calendar and weather date string so month and weekday names come
        /// out in Chinese.
        /// </summary>
        private readonly CultureInfo chinese = CultureInfo.GetCultureInfo("zh-CN");
        private XElement dailyPrefs;
        private string dailyPath;
        /// <summary>
        /// selectedDate is the chosen calendar day, month is the first day of the month on screen,
        /// and displayedToday is the date last written to the header, used to detect midnight.
        /// </summary>
        private DateTime selectedDate, month, displayedToday;
        /// <summary>
        /// Each row holds a skin name followed by six colours; ApplySkin writes columns 1 to 6 into
        /// the resources Accent, HeaderTint, Field, Line, SelectedFill and FooterSurface, and the
        /// preview card draws columns 1 to 5.
        /// </summary>
        private static readonly string[][] Skins = new string[][] {
            new string[] { "雾蓝", "#1766D5", "#E6F1FF", "#F4F7FC", "#DFE8F4", "#EAF2FF", "#FAFCFF" },
            new string[] { "青瓷", "#147969", "#D2EEE3", "#F0F7F3", "#D6E6DD", "#E2F2E9", "#F7FCF8" },
            new string[] { "丁香", "#7456AB", "#E8DDF6", "#F6F3FA", "#E4DCEF", "#EFE9F8", "#FCF9FF" },
            new string[] { "暖杏", "#A45229", "#F9DFC6", "#FBF5EF", "#EEDFCF", "#F9EBDB", "#FFF9F4" } };
        /// <summary>
        /// One client shared by all weather, city and locality requests, limited to TLS 1.2 and a
        /// 12-second timeout per request.
        /// </summary>
        private static readonly HttpClient weatherHttp = new HttpClient(new HttpClientHandler { SslProtocols = SslProtocols.Tls12 }) { Timeout = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// The single weather or city request in flight; BeginWeather cancels any earlier one, so
        /// at most one such request is current.
        /// </summary>
        private CancellationTokenSource weatherRequest;
        /// <summary>
        /// nextWeatherCheck is the earliest time RefreshToday may start a background load;
        /// weatherDayEnds is when the rendered forecast's local day ends and stays at MaxValue
        /// while nothing is rendered.
        /// </summary>
        private DateTimeOffset nextWeatherCheck, weatherDayEnds = DateTimeOffset.MaxValue;
        /// <summary>
        /// Last element passed to RenderForecast, rendered again when its local day ends so "today"
        /// moves to the next forecast day.
        /// </summary>
        private XElement displayedForecast;
        /// <summary>
        /// View model for one group expander; a non-null FileKind marks a group on the Files page
        /// and replaces the name as its title.
        /// </summary>
        private sealed class Group : INotifyPropertyChanged
        {
            private readonly Action<Group> onExpanded;
            private bool expanded;
            public Group(string name, string fileKind, List<Tile> tiles, bool expanded, ContextMenu menu, Action<Group> onExpanded) { Name = name; FileKind = fileKind; Tiles = tiles; this.expanded = expanded; this.onExpanded = onExpanded; Menu = menu; }
            public string Name { get; private set; }
            public string FileKind { get; private set; }
            public bool IsFileGroup { get { return FileKind != null; } }
            public string Title { get { return FileKind ?? Name; } }
            public string HeaderHint { get { return IsFileGroup ? "单击展开或收起，拖到桌面可取出整组文件" : "单击展开或收起，上下拖动可调整分组顺序，拖到桌面可取出整组文件"; } }
            public string EmptyHint { get { return FileKind == FileKinds.Projects ? "把项目文件夹拖进来或右键添加" : "把桌面的文件拖进来或右键添加"; } }
            public List<Tile> Tiles { get; private set; }
            public int Count { get { return Tiles.Count; } }
            /// <summary>
            /// Opening a group through this setter first calls onExpanded, which Refresh sets to
            /// CollapseOtherGroups, so every other group in the list closes; the constructor sets
            /// the field directly and skips that call.
            /// </summary>
            public bool Expanded { get { return expanded; } set { if (expanded == value) return; expanded = value; if (value) onExpanded(this); if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Expanded")); } }
            public ContextMenu Menu { get; private set; }
            public event PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// View model for one tile button, with a lazily loaded icon, a selection flag bound by the
        /// template, and sizes taken from the group's view or from fixed enlarged values.
        /// </summary>
        private sealed class Tile : INotifyPropertyChanged
        {
            private bool selected;
            public bool Selected { get { return selected; } set { if (selected == value) return; selected = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Selected")); } }
            public event PropertyChangedEventHandler PropertyChanged;
            private readonly Func<ShortcutEntry, ImageSource> iconFor;
            private bool iconRequested;
            /// <summary>
            /// Captured at construction; tiles are built on the UI thread, so the icon result is
            /// sent back to that dispatcher.
            /// </summary>
            private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            private ImageSource icon;
            private readonly bool enlarged, searchResult;
            public Tile(ShortcutEntry entry, Func<ShortcutEntry, ImageSource> iconFor, GroupView view, bool enlarged = false, bool searchResult = false) { this.enlarged = enlarged; this.searchResult = searchResult; Entry = entry; View = view; this.iconFor = iconFor; }
            public ShortcutEntry Entry { get; private set; }
            public string Name { get { return Entry.Name; } }
            public GroupView View { get; private set; }
            /// <summary>
            /// The first read starts one background load and returns null; the binding updates when
            /// the Icon change is raised, and iconRequested keeps later reads from starting another
            /// load.
            /// </summary>
            public ImageSource Icon { get { if (!iconRequested) { iconRequested = true; LoadIconAsync(); } return icon; } }
            private async void LoadIconAsync()
            {
                ImageSource loaded;
                // iconFor runs on the thread pool, and ConfigureAwait(false) keeps the UI context
                // out of it; any failure leaves the icon null for good.
                try { loaded = await Task.Run(() => ReadIcon()).ConfigureAwait(false); }
                catch (Exception) { return; }
                // A shutting-down dispatcher cannot take the update, and InvokeAsync may still be
                // cancelled if shutdown begins in between, which the catch below absorbs.
                if (dispatcher.HasShutdownStarted) return;
                try {
                    await dispatcher.InvokeAsync(() => { icon = loaded; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Icon")); });
                } catch (TaskCanceledException) { }
            }
            private ImageSource ReadIcon()
            {
                return iconFor(Entry);
            }
            public Visibility SourceVisibility { get { return searchResult ? Visibility.Visible : Visibility.Collapsed; } }
            /// <summary>
            /// Enlarged search results use a fixed 122-pixel icon in a 154 by 183 button; other
            /// tiles are 6 smaller than the view's cell, and search results gain 18 in height for
            /// the row SourceVisibility shows.
            /// </summary>
            public int DisplayPixels { get { return enlarged ? 122 : View.IconPixels; } }
            public double ButtonWidth { get { return enlarged ? 154 : View.CellWidth - 6; } }
            public double ButtonHeight { get { return enlarged ? 183 : View.CellHeight - 6 + (searchResult ? 18 : 0); } }
        }
        /// <summary>
        /// Loads the window, looks up named elements, wires handlers, then runs InitializePages
        /// before InitializeDaily because ApplySkin there calls UpdatePageChrome, which needs
        /// ActivePage and the tabs; LoadSession comes last so Show can restore from it.
        /// </summary>
        public LaunchPanel(ShortcutLibrary library, Launcher launcher)
        {
            this.library = library;
            this.launcher = launcher;
            // The XAML comes from a manifest resource with this exact name; a missing resource
            // gives a null stream and Load fails.
            using (var stream = typeof(LaunchPanel).Assembly.GetManifestResourceStream("LaunchPanel.xaml"))
                Window = (Window)XamlReader.Load(stream);
            // The message hook needs a native window handle, which exists only once
            // SourceInitialized fires.
            Window.SourceInitialized += delegate {
                var source = (HwndSource)PresentationSource.FromVisual(Window);
                source.AddHook(OnWindowMessage);
            };
            search = Find<System.Windows.Controls.TextBox>("SearchBox");
            groups = Find<ItemsControl>("GroupItems");
            results = Find<ItemsControl>("SearchResults");
            dropSurface = Find<System.Windows.Controls.Border>("DropSurface");
            contentScroll = Find<System.Windows.Controls.ScrollViewer>("ContentScroll");
            dragOverlay = Find<System.Windows.Controls.Canvas>("DragOverlay");
            selectionBox = Find<System.Windows.Controls.Border>("SelectionBox");
            insertMark = Find<System.Windows.Controls.Border>("InsertMark");
            dropSurface.PreviewDragEnter += OnDragOver;
            dropSurface.PreviewDragOver += OnDragOver;
            dropSurface.PreviewDragLeave += delegate { incoming = null; ClearDropMark(); };
            dropSurface.PreviewDrop += OnDrop;
            // Records the pressed tile or header and its position for drag detection. A press
            // within 7 pixels of a button's left or right side or 4 of its top or bottom counts as
            // empty space, so a box can start between tiles; for a 100-wide button a press at X 95
            // passes 93 and counts as edge.
            dropSurface.PreviewMouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs args) {
                pressed = DragSourceAt(args.OriginalSource as DependencyObject);
                pressPosition = args.GetPosition(dropSurface);
                System.Windows.Controls.Button pressedButton = pressed as System.Windows.Controls.Button;
                bool edge = false;
                if (pressedButton != null) {
                    Point position = args.GetPosition(pressedButton);
                    edge = position.X < 7 || position.X > pressedButton.ActualWidth - 7 || position.Y < 4 || position.Y > pressedButton.ActualHeight - 4;
                }
                // Starts a box selection when not on the System page (unless search results show),
                // the pointer is over the scroll area, and the press is on a tile edge or on no
                // button or scrollbar; Ctrl keeps earlier selections, and marking it handled keeps
                // the button from seeing the press.
                if ((ActivePage != "系统" || results.IsVisible) && contentScroll.IsMouseOver && (edge || (pressed == null && !OverControl(args.OriginalSource as DependencyObject)))) { pressed = null; StartSelection(args.GetPosition((IInputElement)contentScroll.Content), (Keyboard.Modifiers & ModifierKeys.Control) != 0); args.Handled = true; }
            };
            // Any release cancels a pending drag; a release that ends a box selection is
            // swallowed.
            dropSurface.PreviewMouseLeftButtonUp += delegate (object sender, MouseButtonEventArgs args) { pressed = null; if (selectionOrigin.HasValue) { EndSelection(); args.Handled = true; } };
            // When capture is taken away without a release, the selection ends so the surface is
            // not left in selection mode.
            dropSurface.LostMouseCapture += delegate { if (!dropSurface.IsMouseCaptured) EndSelection(); };
            // Without a release event the timer notices the button is up; otherwise it only
            // updates the box when ScrollEdge actually scrolled, since plain mouse moves already
            // update it.
            selectionScroll.Tick += delegate { if (Mouse.LeftButton != MouseButtonState.Pressed) EndSelection(); else if (ScrollEdge(Mouse.GetPosition(dragOverlay))) UpdateSelection(Mouse.GetPosition((IInputElement)contentScroll.Content)); };
            dropSurface.PreviewMouseMove += OnTileMouseMove;
            // Right-click on a tile opens its menu at the pointer's screen position; right-click
            // on empty space among visible results offers the result-size menu instead.
            dropSurface.PreviewMouseRightButtonUp += delegate (object sender, MouseButtonEventArgs args) {
                var tile = TileAt(args.OriginalSource as DependencyObject);
                if (tile == null) { if (results.IsVisible && results.Items.Count > 0 && contentScroll.IsMouseOver) { args.Handled = true; ShowResultSizes(); } return; }
                args.Handled = true;
                ShowTileMenu(tile, dropSurface.PointToScreen(args.GetPosition(dropSurface)));
            };
            // DragMove is called only while the left button is still down, since it throws
            // otherwise.
            Find<System.Windows.Controls.Border>("TitleBar").MouseLeftButtonDown += delegate (object sender, MouseButtonEventArgs args) { if (args.LeftButton == MouseButtonState.Pressed) Window.DragMove(); };
            Find<System.Windows.Controls.Border>("FindFrame").MouseLeftButtonDown += delegate { search.Focus(); };
            Find<System.Windows.Controls.Button>("ResetQuery").Click += delegate { ClearSearch(); FocusSearch(); };
            Find<System.Windows.Controls.Button>("CloseButton").Click += delegate { Window.Close(); };
            Find<System.Windows.Controls.Button>("ClearSearchButton").Click += delegate { search.Clear(); search.Focus(); };
            // NavigationFocusBrush exists only during keyboard navigation; any mouse press removes
            // it so focus cues disappear.
            Window.PreviewMouseDown += delegate { Window.Resources.Remove("NavigationFocusBrush"); };
            Window.PreviewKeyDown += OnKeyDown;
            Window.PreviewKeyUp += delegate (object sender, KeyEventArgs args) { if (IsAlt(args)) { Window.Resources.Remove("NavigationFocusBrush"); args.Handled = true; } };
            // Typing scrolls back to the top and rebuilds results without keeping the old
            // selection, because the match set changes.
            search.TextChanged += delegate { Find<System.Windows.Controls.ScrollViewer>("ContentScroll").ScrollToTop(); UpdateSearch(false); };
            // Tile clicks bubble up to the two lists, so one handler serves every tile without
            // wiring each button.
            groups.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAppClick));
            results.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnAppClick));
            // The selection hint is hidden while the import status shows, so its visibility is
            // recomputed whenever the status or an expander changes.
            Find<System.Windows.Controls.Border>("ImportStatus").IsVisibleChanged += delegate { UpdateSelectionHint(); };
            groups.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler(delegate { UpdateSelectionHint(); }));
            groups.AddHandler(Expander.CollapsedEvent, new RoutedEventHandler(delegate { UpdateSelectionHint(); }));
            // Dismissing stops the timer first so a pending tick cannot run on a status that is
            // already hidden.
            Find<System.Windows.Controls.Button>("DismissTransfer").Click += delegate { statusTimer.Stop(); ShowPart("ImportStatus", false); };
            // Toggles the detail body and the button label together so they stay in step.
            Find<System.Windows.Controls.Button>("TransferDetails").Click += delegate {
                var body = Find<System.Windows.Controls.ScrollViewer>("TransferDetailsBody"); bool opening = body.Visibility != Visibility.Visible;
                ShowPart("TransferDetailsBody", opening); Find<System.Windows.Controls.Button>("TransferDetails").Content = opening ? "收起详情" : "查看详情";
            };
            // InitializePages sets ActivePage, which everything after this point reads.
            InitializePages();
            InitializeResultView();
            InitializeDaily();
            LoadSession();
            // Two-stage hide: the first tick removes the collect animation and re-arms for 3
            // seconds, the next hides the status; a finished import with done above 0 starts at
            // 700 ms, so the animation goes after 0.7 s and the status 3 s later.
            statusTimer.Tick += delegate { var collecting = Find<System.Windows.Controls.Canvas>("CollectMotion"); if (collecting.IsVisible) { collecting.Visibility = Visibility.Collapsed; statusTimer.Interval = TimeSpan.FromSeconds(3); } else { statusTimer.Stop(); Find<System.Windows.Controls.Border>("ImportStatus").Visibility = Visibility.Collapsed; } };
        }
        public Window Window { get; private set; }
        /// <summary>
        /// True during a tile or header drag and during a box selection; handlers elsewhere use it
        /// to avoid interrupting either.
        /// </summary>
        public bool IsDragging { get { return dragged != null || selectionOrigin != null; } }
        public bool SettingsVisible { get { return Find<System.Windows.Controls.Grid>("SettingsPage").Visibility == Visibility.Visible; } }
        /// <summary>
        /// Switches between the settings page and whichever of the library or preview page is
        /// active, closing the daily page and any box selection first.
        /// </summary>
        public void ShowSettingsPage(bool settings)
        {
            CloseDaily();
            EndSelection();
            ShowPart("LibraryPage", !settings && previewEntry == null);
            ShowPart("ResultPreview", !settings && previewEntry != null);
            Find<System.Windows.Controls.Grid>("SettingsPage").Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
            if (settings) DismissPowerPrompt();
            // Files can be dropped only on the library page of a non-System page; settings,
            // preview and System all turn dropping off.
            dropSurface.AllowDrop = !settings && previewEntry == null && ActivePage != "系统";
            if (settings)
            {
                var navigation = Find<ListBox>("SettingsNavigation");
                navigation.SelectedIndex = 0;
                navigation.Focus();
            }
            else if (previewEntry != null)
                Find<System.Windows.Controls.Button>("BackToResults").Focus();
            else
                FocusSearch();
        }
        /// <summary>
        /// Hooked into the native window procedure; it swallows one system command and replaces
        /// border hit-testing so the borderless window can be resized from its edges.
        /// </summary>
        private IntPtr OnWindowMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam,
            ref bool handled)
        {
            // Message 0x112 with command bits 0xF100 and a zero lParam is marked handled with a
            // zero result, so default processing never sees this one combination.
            if (message == 0x112 && (wParam.ToInt64() & 0xfff0) == 0xF100 && lParam == IntPtr.Zero) { handled = true; return IntPtr.Zero; }
            // Edge hit-testing applies only to message 0x84 while the window is in normal state;
            // maximised or minimised windows keep default behaviour.
            if (message != 0x84 || Window.WindowState != WindowState.Normal) return IntPtr.Zero;
            // The low and high 16 bits are the screen X and Y; casting each to short keeps
            // negative values for monitors left of or above the primary one.
            int packed = (int)lParam.ToInt64();
            Point point = Window.PointFromScreen(new Point((short)packed, (short)(packed >> 16)));
            // An 8-unit band on each side counts as border; for a 400-wide window a point at X 395
            // sets right, and if also within 8 of the top the result is 14.
            bool left = point.X < 8, right = point.X >= Window.ActualWidth - 8,
                top = point.Y < 8, bottom = point.Y >= Window.ActualHeight - 8;
            if (!left && !right && !top && !bottom) return IntPtr.Zero;
            handled = true;
            // Codes by region: top-left 13, top-right 14, top 12, bottom-left 16, bottom-right 17,
            // bottom 15, left 10, right 11.
            if (top) return new IntPtr(left ? 13 : right ? 14 : 12);
            if (bottom) return new IntPtr(left ? 16 : right ? 17 : 15);
            return new IntPtr(left ? 10 : 11);
        }
        /// <summary>
        /// Places the window on the first call, shows and activates it, restores the saved page
        /// once, and then moves focus to the search box when nothing else needs it.
        /// </summary>
        public void Show()
        {
            if (!placed)
            {
                // Default placement fits the window inside the work area and puts it 65% across
                // and 29% down the free space; a 520-wide window on a 1920 area gets Left 0.65 ×
                // 1400 = 910. RestoreBounds then overrides this with saved bounds.
                System.Windows.Rect area = System.Windows.SystemParameters.WorkArea;
                Window.MinHeight = Math.Min(Window.MinHeight, area.Height);
                Window.Width = Math.Max(Window.MinWidth, Math.Min(Window.Width, area.Width));
                Window.Height = Math.Max(Window.MinHeight, Math.Min(Window.Height, area.Height));
                Window.Left = Math.Max(area.Left, area.Left + .65 * (area.Width - Window.Width));
                Window.Top = Math.Max(area.Top, area.Top + .29 * (area.Height - Window.Height));
                RestoreBounds(); placed = true; }
            if (!Window.IsVisible)
            {
                DismissPowerPrompt();
                // Set only when the window was hidden; the panel stays on top unless it hides
                // itself after each launch.
                Window.Topmost = !library.MinimizeAfterOpen;
            }
            Window.Show();
            RestorePage();
            Window.Activate();
            // Deferred to Input priority so activation has settled, and skipped when settings, the
            // daily page, a preview or typed search text should keep focus.
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Input, new System.Action(delegate {
                if (Window.IsActive && !SettingsVisible && !DailyVisible && previewEntry == null && search.Text.Length == 0) FocusSearch();
            }));
        }
        /// <summary>
        /// Rebuilds the group list for the active page while keeping the open group and the
        /// selected tiles by id; a rename follows the open group to its new name.
        /// </summary>
        public void Refresh(string renamedFrom = null, string renamedTo = null)
        {
            // The first build after a page change opens the page's default group; later builds
            // keep whichever group is expanded.
            string openName = groups.ItemsSource == null ? DefaultGroup() : SingleExpandedGroup();
            // A new name with no old name means a group was just created, so that group is opened.
            if (renamedTo != null && renamedFrom == null) openName = renamedTo;
            if (renamedFrom != null && openName == renamedFrom) openName = renamedTo;
            // Selection is captured by entry id because every Tile is rebuilt below.
            var selected = new HashSet<Guid>(groups.Items.OfType<Group>().SelectMany(group => group.Tiles)
                .Where(tile => tile.Selected).Select(tile => tile.Entry.Id));
            // Only entries the launcher assigns to the active page appear, grouped by category.
            var visible = library.VisibleEntries()
                .Where(entry => launcher.PageFor(entry) == ActivePage).ToArray();
            var tiles = visible.ToLookup(entry => entry.Category);
            // The Files page always shows the fixed file-kind groups; other pages show categories
            // assigned to the page plus any category holding an entry of the page.
            IEnumerable<string> names = ActivePage == "文件"
                ? FileKinds.Groups.Select(library.FileGroup)
                : library.Categories.Where(name => library.CategoryPage(name) == ActivePage || tiles.Contains(name));
            groups.ItemsSource = names.Select(delegate (string name) {
                var view = library.ViewFor(name);
                // The frequent group on the Apps page is filled by the launcher from all visible
                // entries; every other group is ordered by its view's Arrange.
                var files = name == library.FrequentGroup && ActivePage == "应用"
                    ? launcher.FrequentEntries(visible, name)
                    : view.Arrange(tiles[name], library.LaunchPath);
                var grouped = files.Select(entry => new Tile(entry, launcher.IconFor, view)
                { Selected = selected.Contains(entry.Id) }).ToList();
                // CollapseOtherGroups is passed so that opening any group later closes the rest.
                return new Group(name, ActivePage == "文件" ? library.FileKindOfGroup(name) : null, grouped, name == openName,
                    launcher.CreateGroupMenu(name), CollapseOtherGroups);
            }).ToList();
            // Results and selection hints depend on the new groups, so the search view is rebuilt
            // as well.
            UpdateSearch();
        }
        internal void AfterOpen() { if (library.MinimizeAfterOpen) Window.Hide(); }
        public void ClearSearch() { search.Clear(); }
        /// <summary>
        /// Returns the first expanded group's name or null; with the collapse rule in place there
        /// is normally only one.
        /// </summary>
        public string SingleExpandedGroup()
        {
            var target = groups.Items.OfType<Group>().FirstOrDefault(group => group.Expanded);
            return target == null ? null : target.Name;
        }
        private void CollapseOtherGroups(Group opened)
        {
            foreach (var group in groups.Items.OfType<Group>()) if (group != opened) group.Expanded = false;
        }
        /// <summary>
        /// Rebuilds search results, the tool list and every search-dependent label; keepSelection
        /// keeps result selections by id, and typing passes false.
        /// </summary>
        private void UpdateSearch(bool keepSelection = true)
        {
            string query = search.Text.Trim();
            bool searching = query.Length > 0;
            SearchQuery parsed = searching ? new SearchQuery(query) : null;
            HashSet<Guid> previous = keepSelection && searching ? new HashSet<Guid>(results.Items.OfType<Tile>().Where(tile => tile.Selected).Select(tile => tile.Entry.Id)) : null;
            // A negative score means no match; hits sort by score descending, then by name
            // ignoring case in the current culture, and each result tile uses the default view
            // with the large or standard size.
            var matches = !searching ? null : library.VisibleEntries().Select(delegate (ShortcutEntry entry) { return new { entry, score = parsed.Score(entry.SearchNames) }; })
                .Where(hit => hit.score >= 0).OrderByDescending(hit => hit.score)
                .ThenBy(hit => hit.entry.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(hit => new Tile(hit.entry, launcher.IconFor, GroupView.Default, largeResults, true) { Selected = previous != null && previous.Contains(hit.entry.Id) }).ToList();
            results.ItemsSource = matches;
            // Runs after the new results are set so a previewed entry that no longer matches
            // closes the preview.
            UpdatePreviewPosition();
            // Groups hide on the System page and while searching; results show only while
            // searching.
            groups.Visibility = ActivePage == "系统" || searching ? Visibility.Collapsed : Visibility.Visible;
            results.Visibility = searching ? Visibility.Visible : Visibility.Collapsed;
            // Tool and place matches count toward the total, so a query matching only tools still
            // shows the summary.
            int toolCount = RenderTools(parsed);
            ShowPart("SearchSummary", searching && (matches.Count > 0 || toolCount > 0));
            ShowPart("ResultSize", searching && matches.Count > 0);
            if (searching) Find<System.Windows.Controls.TextBlock>("MatchCount").Text = "搜索结果 · " + (matches.Count + toolCount);
            Find<System.Windows.Controls.Button>("ResultSize").Content = largeResults ? "标准大小" : "大图查看";
            Find<System.Windows.Controls.StackPanel>("PageIntro").Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
            ShowPart("NoResults", searching && matches.Count == 0 && toolCount == 0);
            Find<System.Windows.Controls.TextBlock>("NoResultTitle").Text = "没有找到“" + query + "”";
            UpdateSelectionHint();
            // The placeholder and clear button follow the raw text, not the trimmed query; typing
            // only spaces runs no search but still shows the clear button.
            bool hasTypedQuery = this.search.Text.Length > 0;
            Find<System.Windows.Controls.TextBlock>("SearchHint").Visibility = hasTypedQuery ? Visibility.Collapsed : Visibility.Visible;
            Find<System.Windows.Controls.Button>("ClearSearchButton").Visibility = hasTypedQuery ? Visibility.Visible : Visibility.Collapsed;
        }
        private void FocusSearch()
        {
            search.Focus();
            search.SelectAll();
        }
        /// <summary>
        /// Scrolls near the edges, then asks the import analysis or InternalDrop (without
        /// committing) which effect a drop here would have, and highlights the target group only
        /// when a drop is possible.
        /// </summary>
        private void OnDragOver(object sender, DragEventArgs args)
        {
            ScrollEdge(args.GetPosition(dragOverlay));
            System.Windows.Controls.Expander group = GroupAt(args.OriginalSource as DependencyObject);
            if (dragged == null && incoming == null) incoming = new ShortcutFileDrop(args);
            insertMark.Visibility = Visibility.Collapsed;
            // External drags are judged against the page and, over a group, that group's file
            // kind; internal drags go through InternalDrop so the hover effect matches what the
            // drop will do.
            args.Effects = dragged == null ? incoming.Effect(args, ActivePage, group == null ? null : library.FileKindOfGroup((string)group.Tag)) : InternalDrop(group, args, false);
            bool canDrop = args.Effects != System.Windows.DragDropEffects.None;
            HighlightDrop(canDrop ? group : null, canDrop);
            args.Handled = true;
        }
        /// <summary>
        /// Clears highlights, takes the import analysis from drag-over, commits an internal move or
        /// imports external files into the group under the pointer.
        /// </summary>
        private void OnDrop(object sender, DragEventArgs args)
        {
            ClearDropMark();
            var imports = incoming;
            incoming = null;
            args.Handled = true;
            System.Windows.Controls.Expander target = GroupAt(args.OriginalSource as DependencyObject);
            // An internal drag is committed here and reports no effect back to the drag operation.
            if (dragged != null) { InternalDrop(target, args, true); args.Effects = DragDropEffects.None; return; }
            string groupName = target == null ? null : (string)target.Tag;
            (imports ?? new ShortcutFileDrop(args)).Accept(args, groupName, ActivePage,
                library.FileKindOfGroup(groupName), launcher.ImportFiles);
        }
        /// <summary>
        /// Shared by hover and drop: with commit false it only shows the insert mark, with commit
        /// true it calls the launcher; both paths return the same effect so the cursor predicts the
        /// result.
        /// </summary>
        private System.Windows.DragDropEffects InternalDrop(Expander group, DragEventArgs args, bool commit)
        {
            // A group header dragged below the last group counts as a drop on that last group, so
            // a group can be moved to the end.
            if (draggedGroup != null && group == null && groups.Items.Count > 0)
            {
                var point = args.GetPosition(dragOverlay);
                var container = groups.ItemContainerGenerator.ContainerFromIndex(
                        groups.Items.Count - 1) as ContentPresenter;
                if (container != null && point.X >= 0 && point.X <= dragOverlay.ActualWidth &&
                    point.Y <= dragOverlay.ActualHeight &&
                    point.Y >= container.TranslatePoint(new Point(0, container.ActualHeight),
                    dragOverlay).Y && VisualTreeHelper.GetChildrenCount(container) > 0)
                    group = VisualTreeHelper.GetChild(container, 0) as Expander;
            }
            if (group == null) return DragDropEffects.None;
            string target = (string)group.Tag;
            if (draggedGroup != null)
            {
                // A group cannot be dropped on itself, and groups on the Files page are never
                // reordered.
                if (draggedGroup == target || ActivePage == "文件") return DragDropEffects.None;
                var header = DragSourceAt(args.OriginalSource as DependencyObject) as ToggleButton;
                // The drop goes after the target unless the pointer is in the upper half of its
                // header; for a 40-high header, Y 25 gives after.
                bool after = header == null || args.GetPosition(header).Y >= header.ActualHeight / 2;
                if (commit) launcher.PlaceCategory(draggedGroup, target, after);
                else ShowInsertMark(group, after, true);
            }
            else
            {
                // Files-page tiles can be reordered only within the group they already belong to.
                if (ActivePage == "文件" && dragged.Any(e => e.Category != target)) return DragDropEffects.None;
                System.Windows.Controls.Button anchorTile = TileAt(args.OriginalSource as DependencyObject);
                var anchor = anchorTile == null ? null : (ShortcutEntry)anchorTile.Tag;
                // Dropping onto one of the dragged tiles does nothing.
                if (anchor != null && dragged.Any(e => e.Id == anchor.Id)) return DragDropEffects.None;
                // The frequent group takes only moves into it, with no position; it refuses when
                // every dragged entry is already there.
                if (target == library.FrequentGroup)
                {
                    if (dragged.All(entry => entry.Category == target)) return DragDropEffects.None;
                    if (commit) launcher.MoveToGroup(dragged, target);
                    return DragDropEffects.Move;
                }
                // The right half of a tile inserts after it; with no tile under the pointer, after
                // is false and the anchor is null.
                bool after = anchorTile != null && args.GetPosition(anchorTile).X >= anchorTile.ActualWidth / 2;
                bool onHeader = DragSourceAt(args.OriginalSource as DependencyObject) is ToggleButton;
                // Dropping on a header moves entries into that group and is refused if all are
                // already members.
                if (onHeader && dragged.All(e => e.Category == target)) return DragDropEffects.None;
                if (commit)
                {
                    if (onHeader) launcher.MoveToGroup(dragged, target);
                    else launcher.PlaceEntries(dragged, target, anchor, after);
                }
                else if (anchorTile != null) ShowInsertMark(anchorTile, after, false);
            }
            return DragDropEffects.Move;
        }
        /// <summary>
        /// Horizontal marks are a 2-high line along the top or bottom of a header; vertical marks
        /// are a 2-wide line at a tile's left or right side, all in overlay coordinates.
        /// </summary>
        private void ShowInsertMark(FrameworkElement item, bool after, bool horizontal)
        {
            Point point = item.TranslatePoint(new Point(), dragOverlay);
            Canvas.SetLeft(insertMark, point.X + (!horizontal && after ? item.ActualWidth : 0));
            Canvas.SetTop(insertMark, point.Y + (horizontal && after ? item.ActualHeight - 2 : 0));
            insertMark.Width = horizontal ? item.ActualWidth : 2;
            insertMark.Height = horizontal ? 2 : item.ActualHeight;
            insertMark.Visibility = Visibility.Visible;
        }
        private void ClearDropMark()
        {
            insertMark.Visibility = Visibility.Collapsed;
            HighlightDrop(null, false);
        }
        /// <summary>
        /// Walks up the visual tree and reports whether the press landed on any button or
        /// scrollbar, where a box selection must not start.
        /// </summary>
        private static bool OverControl(DependencyObject source)
        {
            while (source is Visual)
            {
                if (source is ButtonBase || source is ScrollBar) return true;
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }
        /// <summary>
        /// Focusing the surface takes focus out of the search box so Delete and Ctrl+A reach the
        /// tiles; mouse capture keeps moves arriving when the pointer leaves the surface.
        /// </summary>
        private void StartSelection(System.Windows.Point origin, bool additive)
        {
            dropSurface.Focusable = true;
            dropSurface.Focus();
            // A plain start clears all selections; an additive start keeps the current ones as the
            // base.
            selectionBase = new HashSet<Guid>(CurrentTiles().Where(t => additive && t.Selected).Select(t => t.Entry.Id));
            foreach (Tile tile in CurrentTiles()) tile.Selected = selectionBase.Contains(tile.Entry.Id);
            selectionOrigin = origin;
            dropSurface.CaptureMouse();
            selectionScroll.Start();
        }
        /// <summary>
        /// Rect from origin and end handles every drag direction; the box is drawn in overlay
        /// coordinates while tiles are tested in content coordinates.
        /// </summary>
        private void UpdateSelection(System.Windows.Point end)
        {
            if (selectionOrigin == null) return;
            Rect rect = new Rect(selectionOrigin.Value, end);
            var content = (System.Windows.FrameworkElement)contentScroll.Content;
            Point relative = content.TranslatePoint(rect.TopLeft, dragOverlay);
            Canvas.SetLeft(selectionBox, relative.X); Canvas.SetTop(selectionBox, relative.Y);
            selectionBox.Width = rect.Width; selectionBox.Height = rect.Height;
            selectionBox.Visibility = Visibility.Visible;
            var parent = results.IsVisible ? results : groups;
            // A tile is selected when it is in the base set or its bounds meet the box, so
            // shrinking the box deselects tiles it no longer covers.
            foreach (Button child in VisibleButtons(parent)) { Tile tile = (Tile)child.DataContext; tile.Selected = selectionBase.Contains(tile.Entry.Id) || new Rect(child.TranslatePoint(new Point(), content), child.RenderSize).IntersectsWith(rect); }
            UpdateSelectionHint();
        }
        /// <summary>
        /// Depth-first walk that yields buttons tagged with an entry and skips hidden subtrees, so
        /// collapsed groups are never hit-tested.
        /// </summary>
        private static IEnumerable<System.Windows.Controls.Button> VisibleButtons(DependencyObject root)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i) as System.Windows.UIElement;
                if (child == null || !child.IsVisible) continue;
                var button = child as System.Windows.Controls.Button;
                if (button != null && button.Tag is ShortcutEntry) { yield return button; continue; }
                foreach (var nested in VisibleButtons(child)) yield return nested;
            }
        }
        /// <summary>
        /// Safe to call repeatedly; it returns at once when no selection is running.
        /// </summary>
        private void EndSelection()
        {
            if (selectionOrigin == null) return;
            selectionOrigin = null; selectionBase = null; selectionBox.Visibility = Visibility.Collapsed;
            selectionScroll.Stop();
            if (dropSurface.IsMouseCaptured) dropSurface.ReleaseMouseCapture();
        }
        private bool ScrollEdge(Point point)
        {
            // Ignores points left or right of the overlay and calls within 45 ms of the last
            // scroll; the unsigned difference stays correct when TickCount wraps.
            if (point.X < 0 || point.X > dragOverlay.ActualWidth || unchecked((uint)(Environment.TickCount - lastScroll)) < 45) return false;
            // The top and bottom 18 units scroll by 18; in a 600-high overlay, Y 590 passes 582
            // and scrolls down.
            int amount = point.Y < 18 ? -18 : point.Y > dragOverlay.ActualHeight - 18 ? 18 : 0;
            if (amount == 0) return false;
            lastScroll = Environment.TickCount;
            contentScroll.ScrollToVerticalOffset(contentScroll.VerticalOffset + amount);
            return true;
        }
        /// <summary>
        /// Shows import progress or a final result; detail text makes it a problem report that
        /// stays until dismissed, because the auto-hide timer starts only when detail is null.
        /// </summary>
        public void SetStatus(string message, int done, int total, bool finished, string detail = null)
        {
            statusTimer.Stop();
            // The collect animation shows while work runs and after a finish that moved at least
            // one item.
            Find<System.Windows.Controls.Canvas>("CollectMotion").Visibility = !finished || done > 0 ? Visibility.Visible : Visibility.Collapsed;
            var status = Find<System.Windows.Controls.Border>("ImportStatus");
            bool problem = !string.IsNullOrEmpty(detail);
            status.Background = Paint(problem ? "#FFF1DF" : finished ? "#E7F5F0" : "#EDF4FC");
            ShowPart("TransferActions", finished && problem);
            ShowPart("TransferDetailsBody", false);
            Find<System.Windows.Controls.Button>("TransferDetails").Content = "查看详情";
            Find<System.Windows.Controls.TextBlock>("TransferDetailsText").Text = detail;
            status.Visibility = Visibility.Visible;
            Find<System.Windows.Controls.TextBlock>("ImportMessage").Text = message;
            // While unfinished with a known total the count reads done / total, so 3 of 12 shows
            // "3 / 12" and 25% progress; a zero total shows an indeterminate bar.
            Find<System.Windows.Controls.TextBlock>("ImportCount").Text = total <= 0 || finished ? "" : done + " / " + total;
            var progress = Find<System.Windows.Controls.ProgressBar>("ImportProgress"); progress.Visibility = finished ? Visibility.Collapsed : Visibility.Visible;
            progress.IsIndeterminate = !finished && total == 0;
            progress.Value = total == 0 ? 0 : 100.0 * done / total;
            // Auto-hide timing feeds the two-stage status timer set up in the constructor.
            if (finished && detail == null) { statusTimer.Interval = done > 0 ? TimeSpan.FromMilliseconds(700) : TimeSpan.FromSeconds(3); statusTimer.Start(); }
        }
        /// <summary>
        /// Returns only plain Button tiles, because header ToggleButtons are not Button.
        /// </summary>
        private static Button TileAt(DependencyObject source)
        {
            return DragSourceAt(source) as Button;
        }
        /// <summary>
        /// Nearest ancestor that can start a drag: a button tagged with an entry, or a toggle
        /// button tagged with a group name.
        /// </summary>
        private static ButtonBase DragSourceAt(DependencyObject source)
        {
            while (source is Visual)
            {
                var button = source as ButtonBase;
                if (button != null && (button.Tag is ShortcutEntry || (button is ToggleButton && button.Tag is string))) return button;
                source = VisualTreeHelper.GetParent(source);
            }
            return null;
        }
        /// <summary>
        /// Extends a running box selection; otherwise turns a press on a tile or header into a drag
        /// once the pointer passes the system drag distance.
        /// </summary>
        private void OnTileMouseMove(object sender, MouseEventArgs args)
        {
            if (selectionOrigin != null)
            {
                if (args.LeftButton == MouseButtonState.Pressed) UpdateSelection(args.GetPosition((IInputElement)contentScroll.Content));
                else EndSelection();
                args.Handled = true; return;
            }
            if (pressed == null || args.LeftButton != MouseButtonState.Pressed) return;
            Vector travel = args.GetPosition(dropSurface) - pressPosition;
            if (Math.Abs(travel.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(travel.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            ButtonBase source = pressed;
            pressed = null;
            var entries = DragTiles(source);
            draggedGroup = source is ToggleButton ? source.Tag as string : null;
            // A press on a header of an empty group still drags the group itself; a tile with no
            // entries does nothing.
            if (entries.Length == 0 && draggedGroup == null) return;
            dragged = entries;
            args.Handled = true;
            // The button took capture on press, and releasing it lets the drag operation track the
            // mouse.
            source.ReleaseMouseCapture();
            try { launcher.DragItems(source, dragged); }
            finally { dragged = null; draggedGroup = null; ClearDropMark(); }
        }
        /// <summary>
        /// Search results when visible, otherwise tiles of expanded groups, and nothing while
        /// groups are hidden; selection, Ctrl+A and Delete act only on this set.
        /// </summary>
        private IEnumerable<Tile> CurrentTiles() { if (results.Visibility == Visibility.Visible) return results.Items.OfType<Tile>(); return groups.Visibility != Visibility.Visible ? Enumerable.Empty<Tile>() : groups.Items.OfType<Group>().Where(group => group.Expanded).SelectMany(group => group.Tiles); }
        private ShortcutEntry[] SelectedEntries() { return CurrentTiles().Where(t => t.Selected).Select(t => t.Entry).ToArray(); }
        /// <summary>
        /// The hint counts selected tiles in the current set and stays hidden while the import
        /// status occupies its place.
        /// </summary>
        private void UpdateSelectionHint() { int count = CurrentTiles().Count(t => t.Selected); Find<System.Windows.Controls.TextBlock>("SelectionText").Text = "已选 " + count + " 项　Delete 删除 · 拖到桌面移出 · Esc 取消"; ShowPart("SelectionHint", count > 0 && !Find<System.Windows.Controls.Border>("ImportStatus").IsVisible); }
        /// <summary>
        /// A header drags its whole group, a selected tile drags the entire selection, and an
        /// unselected tile drags only itself.
        /// </summary>
        private ShortcutEntry[] DragTiles(ButtonBase source)
        {
            var target = source.DataContext as Group;
            if (source is System.Windows.Controls.Primitives.ToggleButton && target != null)
                return target.Tiles.Select(item => item.Entry).ToArray();
            var tile = source.DataContext as Tile;
            if (tile == null) return new ShortcutEntry[0];
            return tile.Selected ? SelectedEntries() : new[] { tile.Entry };
        }
        private static System.Windows.Controls.Expander GroupAt(DependencyObject source)
        {
            while (source is Visual)
            {
                var found = source as System.Windows.Controls.Expander;
                if (found != null) return found;
                source = VisualTreeHelper.GetParent(source);
            }
            return null;
        }
        /// <summary>
        /// Marks the hovered group through Selector's IsSelected attached property and gives the
        /// whole surface the accent border when a drop outside any group would be accepted.
        /// </summary>
        private void HighlightDrop(System.Windows.Controls.Expander group, bool canImport)
        {
            if (dropGroup != group)
            {
                if (dropGroup != null) Selector.SetIsSelected(dropGroup, false);
                dropGroup = group;
                if (dropGroup != null) Selector.SetIsSelected(dropGroup, true);
            }
            if (canImport && group == null) dropSurface.BorderBrush = (System.Windows.Media.Brush)Window.Resources["Accent"]; else dropSurface.ClearValue(System.Windows.Controls.Border.BorderBrushProperty);
        }
        /// <summary>
        /// Ctrl-click toggles a tile's selection instead of launching it.
        /// </summary>
        private void OnAppClick(object sender, RoutedEventArgs args)
        {
            var button = args.OriginalSource as Button;
            var entry = button == null ? null : button.Tag as ShortcutEntry;
            if (entry == null) return;
            var tile = (Tile)button.DataContext;
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) { tile.Selected = !tile.Selected; UpdateSelectionHint(); }
            else launcher.LaunchFromPanel(entry);
            args.Handled = true;
        }
        /// <summary>
        /// While Alt is held the key arrives as Key.System, with the actual key in SystemKey.
        /// </summary>
        private static bool IsAlt(KeyEventArgs args)
        {
            Key key = args.Key == Key.System ? args.SystemKey : args.Key;
            return key == Key.LeftAlt || key == Key.RightAlt;
        }
        /// <summary>
        /// Keys are handled in layers: trigger-key capture, Alt, then the daily page, preview,
        /// prompt and settings each take only their own keys and return, so keys never reach the
        /// page behind them.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs args)
        {
            if (launcher.CaptureTriggerKey(args)) { args.Handled = true; return; }
            if (IsAlt(args)) { Window.Resources.Remove("NavigationFocusBrush"); args.Handled = true; return; }
            // Navigation keys turn on the accent focus brush that mouse presses and Alt remove.
            if (args.Key == Key.Tab || args.Key == Key.Left || args.Key == Key.Right
                || args.Key == Key.Up || args.Key == Key.Down)
                Window.Resources["NavigationFocusBrush"] = Window.Resources["Accent"];
            if (DailyVisible)
            {
                if (args.Key == Key.Escape) { CloseDaily(); args.Handled = true; }
                return;
            }
            if (previewEntry != null && !SettingsVisible)
            {
                if (args.Key == Key.Escape) { ClosePreview(); args.Handled = true; }
                else if (photoGroup != null && (args.Key == Key.Left || args.Key == Key.Right)) { StepPreview(args.Key == Key.Left ? -1 : 1); args.Handled = true; }
                return;
            }
            if (PowerPromptVisible)
            {
                if (args.Key == Key.Escape) { DismissPowerPrompt(); args.Handled = true; }
                return;
            }
            if (SettingsVisible)
            {
                if (args.Key == Key.Escape) { ShowSettingsPage(false); args.Handled = true; }
                return;
            }
            // Delete outside the search box removes the selection, or the focused tile if nothing
            // is selected; repeats are swallowed so a held key asks only once.
            if (args.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && !search.IsKeyboardFocusWithin)
            {
                var selectedEntries = SelectedEntries(); var focused = TileAt(Keyboard.FocusedElement as DependencyObject);
                if (selectedEntries.Length == 0 && focused != null && focused.IsVisible) selectedEntries = new[] { (ShortcutEntry)focused.Tag };
                if (selectedEntries.Length > 0) { args.Handled = true; if (!args.IsRepeat) launcher.RequestDelete(selectedEntries); }
                return;
            }
            if (args.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control && !search.IsKeyboardFocusWithin)
            {
                foreach (Tile tile in CurrentTiles()) tile.Selected = true;
                UpdateSelectionHint();
                args.Handled = true;
                return;
            }
            var current = TileAt(Keyboard.FocusedElement as DependencyObject);
            // The context-menu key or Shift+F10 opens the focused tile's menu at its centre.
            if ((args.Key == Key.Apps || (args.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)) && current != null)
            {
                args.Handled = true;
                ShowTileMenu(current, current.PointToScreen(new System.Windows.Point(current.ActualWidth / 2, current.ActualHeight / 2)));
                return;
            }
            if ((args.Key == Key.K || args.Key == Key.F) && Keyboard.Modifiers == ModifierKeys.Control) { FocusSearch(); args.Handled = true; return; }
            // Escape peels back one layer per press: device drawer, running selection, selected
            // tiles, search text, and finally hides the window.
            if (args.Key == Key.Escape)
            {
                if (launcher.CloseDeviceDrawer()) args.Handled = true;
                else if (selectionOrigin != null) EndSelection();
                else if (CurrentTiles().Any(tile => tile.Selected)) { foreach (Tile tile in CurrentTiles()) tile.Selected = false; UpdateSelectionHint(); }
                else if (search.Text.Length != 0) ClearSearch();
                else Window.Hide();
                args.Handled = true;
            }
            else if (args.Key == Key.Return && search.IsKeyboardFocusWithin && search.Text.Trim().Length != 0)
            {
                if (results.Items.Count > 0) launcher.LaunchFromPanel(((Tile)results.Items[0]).Entry);
                else if (firstToolMatch != null) OpenTool(firstToolMatch);
                args.Handled = true;
            }
        }
        /// <summary>
        /// Resolves a named XAML element by cast; a wrong type throws here.
        /// </summary>
        private T Find<T>(string name) where T : FrameworkElement { return (T)Window.FindName(name); }
        internal string ActivePage { get; private set; }
        private System.Windows.Media.Brush Blue { get { return (System.Windows.Media.Brush)Window.Resources["Accent"]; } }
        private System.Windows.Media.Brush Soft { get { return (System.Windows.Media.Brush)Window.Resources["SelectedFill"]; } }
        /// <summary>
        /// Freezing makes the brush immutable and usable from any thread, which the shared static
        /// brushes rely on.
        /// </summary>
        private static System.Windows.Media.Brush Paint(string color)
        {
            var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Builds one tab per page; the titles double as ActivePage values, so the four strings
        /// here must match every page comparison in the class.
        /// </summary>
        private void InitializePages()
        {
            ActivePage = "应用";
            string[] glyphs = { "\uECA5", "\uE8B7", "\uE774", "\uE713" };
            string[] titles = { "应用", "文件", "网址", "系统" };
            for (int i = 0; i < titles.Length; i++)
            {
                string title = titles[i];
                var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(Glyph(glyphs[i], 14));
                content.Children.Add(new System.Windows.Controls.TextBlock { Text = title, Margin = new Thickness(7, 0, 0, 0) });
                var tab = ButtonFor(title, content, () => SelectPage(title));
                tab.Margin = new Thickness(1, 0, 1, 0);
                tabs.Add(title, tab);
                Find<UniformGrid>("PageTabs").Children.Add(tab);
            }
            Find<System.Windows.Controls.Button>("CancelPower").Click += delegate { DismissPowerPrompt(); };
            // The action is copied before dismissing, because dismissing clears promptAction and
            // restores the UI, which lets the action open another prompt.
            Find<System.Windows.Controls.Button>("ConfirmPower").Click += delegate { var action = promptAction; DismissPowerPrompt(); if (action != null) action(); };
            Window.IsVisibleChanged += delegate { if (!Window.IsVisible) DismissPowerPrompt(); };
            UpdatePageChrome();
        }
        /// <summary>
        /// Files and System pages open no group by default; Apps opens the frequent group and
        /// Websites opens its page group.
        /// </summary>
        private string DefaultGroup()
        {
            if (ActivePage == "文件" || ActivePage == "系统") return null;
            return ActivePage == "应用" ? library.FrequentGroup : library.PageGroup(ActivePage);
        }
        /// <summary>
        /// Switches page, reloads groups and clears search and tool navigation; ignored while a
        /// prompt is up.
        /// </summary>
        private void SelectPage(string page)
        {
            if (PowerPromptVisible) return;
            if (previewEntry != null) ClosePreview();
            if (page == "文件" || page == "网址")
            {
                // Files and Websites first touch their page group so a read or save error is shown
                // and the current page stays put.
                try { library.PageGroup(page); }
                catch (Exception error)
                {
                    System.Windows.MessageBox.Show(Window, error.Message, "无法读取或保存分组",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            EndSelection();
            ActivePage = page;
            toolGroup = toolSection = null;
            // Clearing ItemsSource makes Refresh open the new page's default group instead of
            // keeping the previous expansion.
            groups.ItemsSource = null;
            ClearSearch();
            UpdatePageChrome();
            Refresh();
            contentScroll.ScrollToTop();
        }
        /// <summary>
        /// Updates tab colours, page buttons and the Files intro strip for ActivePage, and
        /// recomputes whether drops are allowed.
        /// </summary>
        private void UpdatePageChrome()
        {
            foreach (var pair in tabs)
            {
                bool selected = pair.Key == ActivePage;
                pair.Value.Background = selected ? Soft : System.Windows.Media.Brushes.White;
                pair.Value.Foreground = selected ? Blue : Secondary;
                pair.Value.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            }
            ShowPart("NewGroupButton", ActivePage == "应用" || ActivePage == "网址");
            ShowPart("AddFilesButton", ActivePage == "文件");
            ShowPart("AddWebsite", ActivePage == "网址");
            launcher.RefreshActionHint();
            ShowPart("TidyButton", ActivePage == "文件" || ActivePage == "应用");
            // Dropping requires a non-System page with no settings, daily page, preview or prompt
            // covering the library.
            dropSurface.AllowDrop = ActivePage != "系统" && !SettingsVisible && !DailyVisible && previewEntry == null && !PowerPromptVisible;
            var page = Find<StackPanel>("PageIntro");
            page.Children.Clear();
            if (ActivePage == "文件") page.Children.Add(ShortcutStrip(SystemTools.Places));
        }
        /// <summary>
        /// One row of three equal buttons styled as a shortcut bar.
        /// </summary>
        private Border ShortcutStrip(IEnumerable<SystemTool> tools)
        {
            var row = new UniformGrid { Rows = 1, Columns = 3 };
            foreach (SystemTool tool in tools)
            {
                var button = ButtonFor(tool.Name, tool.Name, () => OpenTool(tool));
                button.Style = (Style)Window.Resources["ShortcutAction"];
                button.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                row.Children.Add(button);
            }
            return new Border { Style = (Style)Window.Resources["ShortcutBar"], Child = row };
        }
        private void ShowPart(string name, bool visible) { Find<FrameworkElement>(name).Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
        private System.Windows.Controls.TextBlock Heading(string text)
        {
            return new System.Windows.Controls.TextBlock { Text = text, FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = Ink, Margin = new Thickness(5, 9, 0, 16) };
        }
        private static System.Windows.Controls.TextBlock Glyph(string value, double size)
        {
            return new System.Windows.Controls.TextBlock { Text = value, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        }
        /// <summary>
        /// Every code-built button gets an automation name, because many show only a glyph or a
        /// composite layout.
        /// </summary>
        private System.Windows.Controls.Button ButtonFor(string name, object content, Action click)
        {
            var button = new System.Windows.Controls.Button { Style = (Style)Window.Resources["Action"], Content = content,
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Foreground = Ink };
            AutomationProperties.SetName(button, name);
            button.Click += delegate { click(); };
            return button;
        }
        /// <summary>
        /// Fixed 108 by 76 cells with a glyph over the tool name, wrapping as the width allows.
        /// </summary>
        private WrapPanel ToolGrid(IEnumerable<SystemTool> tools)
        {
            var grid = new WrapPanel { Margin = new Thickness(3, 3, 1, 10) };
            foreach (var tool in tools)
            {
                var content = new System.Windows.Controls.StackPanel();
                var icon = Glyph(tool.Glyph, 25); icon.Foreground = Blue;
                content.Children.Add(icon);
                content.Children.Add(new System.Windows.Controls.TextBlock { Text = tool.Name, HorizontalAlignment = HorizontalAlignment.Center, FontSize = 12, Margin = new Thickness(0, 7, 0, 0) });
                var button = ButtonFor(tool.Name, content, () => OpenTool(tool));
                button.Width = 108; button.Height = 76; button.ToolTip = tool.Name;
                grid.Children.Add(button);
            }
            return grid;
        }
        /// <summary>
        /// With a query it lists matching tools and places and returns their count; without one it
        /// draws the System page and returns 0 so the tool list never adds to the result count.
        /// </summary>
        private int RenderTools(SearchQuery query)
        {
            var body = Find<System.Windows.Controls.StackPanel>("ToolList"); body.Children.Clear();
            firstToolMatch = null;
            if (query != null)
            {
                // Tools and places share one ranking; the first is kept for Enter.
                var matches = SystemTools.All.Concat(SystemTools.Places).Select(t => new { Tool = t, Score = query.Score(t.SearchNames) })
                    .Where(hit => hit.Score >= 0).OrderByDescending(hit => hit.Score).Select(hit => hit.Tool).ToArray();
                if (matches.Length > 0)
                {
                    firstToolMatch = matches[0];
                    body.Children.Add(Heading("工具与位置")); body.Children.Add(ToolGrid(matches));
                }
                return matches.Length;
            }
            if (ActivePage != "系统") return 0;
            // Other pages get an empty tool list when not searching.
            if (toolGroup == null) RenderToolHome(body); else RenderToolGroup(body);
            return 0;
        }
        private void RenderToolHome(System.Windows.Controls.StackPanel body)
        {
            // Single requires exactly one tool with each of these names.
            body.Children.Add(ShortcutStrip(new[] { "睡眠", "重启", "关机" }.Select(n => SystemTools.All.Single(t => t.Name == n))));
            // Tints and colours pair by index with SystemTools.Groups, so the arrays' six entries
            // cap the number of groups.
            string[] tints = { "#EAF2FF", "#E1F5F1", "#F0ECFB", "#EAF2F7", "#E6F5EE", "#FFF0E7" };
            string[] colors = { "#2966C2", "#087D85", "#715BB1", "#326A8F", "#13826B", "#A45337" };
            for (int i = 0; i < SystemTools.Groups.Length; i++)
            {
                string name = SystemTools.Groups[i];
                var content = new DockPanel { LastChildFill = true };
                var icon = Glyph(SystemTools.Glyphs[i], 18); icon.Foreground = Paint(colors[i]);
                content.Children.Add(new Border { Background = Paint(tints[i]), CornerRadius = new CornerRadius(8), Width = 34, Height = 34, Child = icon, Margin = new Thickness(0, 0, 12, 0) });
                var chevron = Glyph("\uE76C", 12); chevron.Foreground = Secondary; DockPanel.SetDock(chevron, Dock.Right); content.Children.Add(chevron);
                var labels = new System.Windows.Controls.StackPanel { VerticalAlignment = VerticalAlignment.Center };
                labels.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontWeight = FontWeights.SemiBold, FontSize = 14 });
                labels.Children.Add(new System.Windows.Controls.TextBlock { Text = SystemTools.Details[i], FontSize = 11, Foreground = Secondary, Margin = new Thickness(0, 2, 0, 0) });
                content.Children.Add(labels);
                // Opening a group also expands its first section.
                var button = WideButton(name, content, delegate { toolGroup = name; toolSection = SystemTools.All.First(t => t.Group == name).Section; UpdateSearch(); contentScroll.ScrollToTop(); });
                button.Padding = new Thickness(5, 0, 8, 0); button.Height = 56;
                body.Children.Add(button);
            }
        }
        private System.Windows.Controls.Button WideButton(string name, object content, Action click)
        {
            var button = ButtonFor(name, content, click);
            button.Style = (Style)Window.Resources["WideAction"];
            return button;
        }
        /// <summary>
        /// Draws the open group with a back row and one collapsible header per section, in the
        /// order sections first appear.
        /// </summary>
        private void RenderToolGroup(System.Windows.Controls.StackPanel body)
        {
            var back = WideButton("返回系统工具", "‹   系统工具", delegate { toolGroup = toolSection = null; UpdateSearch(); contentScroll.ScrollToTop(); });
            back.Foreground = Blue; back.Padding = new Thickness(5, 0, 0, 0);
            body.Children.Add(back);
            body.Children.Add(Heading(toolGroup));
            foreach (var section in SystemTools.All.Where(t => t.Group == toolGroup).GroupBy(t => t.Section))
            {
                string name = section.Key;
                bool expanded = toolSection == name;
                // Clicking the open section closes it, and any other opens it alone.
                var header = WideButton(name, (expanded ? "⌄   " : "›   ") + name + "     " + section.Count(), delegate { toolSection = toolSection == name ? null : name; UpdateSearch(); });
                header.Background = expanded ? Soft : System.Windows.Media.Brushes.White; header.Padding = new Thickness(10, 0, 0, 0); header.Foreground = Blue;
                body.Children.Add(header); if (expanded) body.Children.Add(ToolGrid(section));
            }
        }
        internal bool PowerPromptVisible { get { return promptAction != null; } }
        /// <summary>
        /// Tools without a Confirmation text run at once; others go through the prompt in the
        /// caution colour.
        /// </summary>
        private void OpenTool(SystemTool tool)
        {
            if (tool.Confirmation == null) { ExecuteTool(tool); return; }
            string title = tool.Name == "重启" || tool.Name == "关机" ? tool.Name + "这台电脑？" : "确认" + tool.Name + "？";
            ShowPrompt(title, tool.Confirmation, "确认" + tool.Name, tool.Glyph, delegate { ExecuteTool(tool); }, true);
        }
        /// <summary>
        /// Shows the confirmation overlay, remembers focus to restore later, disables the library
        /// page and title bar, and turns dropping off until dismissed.
        /// </summary>
        internal void ShowPrompt(string title, string detail, string confirm, string glyph,
            Action action, bool caution = false, System.Windows.FrameworkElement fields = null,
            System.Windows.Controls.Control focus = null)
        {
            promptReturnFocus = Keyboard.FocusedElement as System.Windows.UIElement;
            promptAction = action;
            Find<System.Windows.Controls.TextBlock>("PowerTitle").Text = title; Find<System.Windows.Controls.TextBlock>("PowerDetail").Text = detail;
            ShowPart("PowerDetail", !string.IsNullOrEmpty(detail));
            var confirmButton = Find<System.Windows.Controls.Button>("ConfirmPower"); confirmButton.Content = confirm; confirmButton.IsEnabled = true;
            // Enter confirms only when extra fields are shown; otherwise focus starts on Cancel so
            // a stray Enter does not confirm.
            confirmButton.IsDefault = fields != null;
            confirmButton.Background = caution ? Paint("#AB453B") : Blue;
            var signal = Find<System.Windows.Controls.TextBlock>("PromptGlyph"); signal.Text = glyph; signal.Foreground = confirmButton.Background;
            var promptFields = Find<System.Windows.Controls.StackPanel>("PromptFields");
            promptFields.Children.Clear();
            if (fields != null) promptFields.Children.Add(fields);
            Find<System.Windows.Controls.Grid>("LibraryPage").IsEnabled = false; Find<System.Windows.Controls.Border>("TitleBar").IsEnabled = false;
            dropSurface.AllowDrop = false;
            ShowPart("PowerOverlay", true);
            (focus ?? Find<System.Windows.Controls.Button>("CancelPower")).Focus();
        }
        /// <summary>
        /// Safe to call repeatedly; it restores focus only when the earlier element is still
        /// visible and the window active.
        /// </summary>
        private void DismissPowerPrompt()
        {
            if (promptAction == null) return;
            promptAction = null;
            Find<System.Windows.Controls.Button>("ConfirmPower").IsDefault = false;
            Find<System.Windows.Controls.StackPanel>("PromptFields").Children.Clear();
            ShowPart("PowerOverlay", false); Find<System.Windows.Controls.Grid>("LibraryPage").IsEnabled = true; Find<System.Windows.Controls.Border>("TitleBar").IsEnabled = true;
            // Preview or the daily page can be open behind the prompt, but only System and
            // settings are checked here.
            dropSurface.AllowDrop = ActivePage != "系统" && !SettingsVisible;
            if (promptReturnFocus != null && promptReturnFocus.IsVisible && Window.IsActive)
                promptReturnFocus.Focus();
            promptReturnFocus = null;
        }
        /// <summary>
        /// AfterOpen, which may hide the panel, runs only after a successful open.
        /// </summary>
        private void ExecuteTool(SystemTool tool)
        {
            try { tool.Open(); AfterOpen(); }
            catch (Exception error) { System.Windows.MessageBox.Show(Window, "此 Windows 环境无法打开该工具。\n" + error.Message, tool.Name, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); }
        }
        /// <summary>
        /// The session file sits next to the library's storage folder; a missing, malformed or
        /// unreadable file leaves lastSession null and nothing is restored.
        /// </summary>
        private void LoadSession()
        {
            sessionFile = Path.Combine(Path.GetDirectoryName(library.StorageDirectory), "panel-state.xml");
            try { if (File.Exists(sessionFile)) lastSession = XElement.Load(sessionFile); }
            catch (System.Xml.XmlException) { } catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            // The session is stored both on close and on every hide.
            Window.Closing += delegate { StoreSession(); };
            Window.IsVisibleChanged += delegate (object sender, DependencyPropertyChangedEventArgs args) { if (!Window.IsVisible) StoreSession(); };
        }
        /// <summary>
        /// Writes the panel state only after placement and restoration, and only in normal state,
        /// so restored or maximised bounds are never saved.
        /// </summary>
        internal void StoreSession()
        {
            if (!placed || !restored || Window.WindowState != WindowState.Normal) return;
            var current = new XElement("panel",
                new XAttribute("page", ActivePage),
                new XAttribute("group", SingleExpandedGroup() ?? ""),
                new XAttribute("offset", contentScroll.VerticalOffset),
                new XAttribute("x", Window.Left), new XAttribute("y", Window.Top),
                new XAttribute("width", Window.Width), new XAttribute("height", Window.Height),
                new XAttribute("search", search.Text), new XAttribute("large", largeResults),
                new XAttribute("tool", toolGroup ?? ""), new XAttribute("section", toolSection ?? ""));
            // Settings is recorded as 1 for the usage section and 0 for any other.
            if (SettingsVisible) current.SetAttributeValue("settings", Find<ListBoxItem>("UsageSection").IsSelected ? 1 : 0);
            if (previewEntry != null) current.SetAttributeValue("preview", previewEntry.Id);
            if (photoGroup != null) current.SetAttributeValue("photoGroup", true);
            // An identical state skips the disk write.
            if (XNode.DeepEquals(current, lastSession)) return;
            try
            {
                // Writing to a temporary file and swapping it in leaves the old file intact if
                // writing fails; on error lastSession keeps the older value so the next call tries
                // again.
                Directory.CreateDirectory(Path.GetDirectoryName(sessionFile));
                var temporary = sessionFile + ".tmp";
                current.Save(temporary);
                if (File.Exists(sessionFile)) File.Replace(temporary, sessionFile, null); else File.Move(temporary, sessionFile);
                lastSession = current;
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Parses with the invariant culture; a missing, unparsable, NaN or infinite value gives
        /// the fallback.
        /// </summary>
        private double SavedNumber(string key, double fallback)
        {
            double value;
            return lastSession == null || !double.TryParse((string)lastSession.Attribute(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value) ? fallback : value;
        }
        /// <summary>
        /// Picks the screen under the saved window centre and clamps the saved size and position
        /// into that screen's work area, converting device pixels to units with the system DPI.
        /// </summary>
        private void RestoreBounds()
        {
            if (lastSession == null) return;
            double x = SavedNumber("x", Window.Left), y = SavedNumber("y", Window.Top),
                width = SavedNumber("width", Window.Width), height = SavedNumber("height", Window.Height);
            using (var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
            {
                // At 144 DPI the scale is 1.5, so a centre at 1200 units is looked up at 1800
                // pixels.
                double scaleX = graphics.DpiX / 96, scaleY = graphics.DpiY / 96;
                System.Drawing.Rectangle area = Forms.Screen.FromPoint(new System.Drawing.Point((int)((x + width / 2) * scaleX), (int)((y + height / 2) * scaleY))).WorkingArea;
                // Minimum height is 780 unless the screen's work area is shorter.
                Window.MinHeight = Math.Min(780, area.Height / scaleY);
                Window.Width = Math.Max(Window.MinWidth, Math.Min(width, area.Width / scaleX));
                Window.Height = Math.Max(Window.MinHeight, Math.Min(height, area.Height / scaleY));
                // Left and top are clamped so the whole window stays within the work area.
                Window.Left = Math.Max(area.Left / scaleX, Math.Min(x, area.Right / scaleX - Window.Width));
                Window.Top = Math.Max(area.Top / scaleY, Math.Min(y, area.Bottom / scaleY - Window.Height));
            }
        }
        /// <summary>
        /// Runs once, on first Show: selects the saved page, then restores open group, result size,
        /// tool navigation, search text, scroll offset, preview and settings section.
        /// </summary>
        private void RestorePage()
        {
            if (restored) return;
            restored = true;
            if (lastSession == null) return;
            string page = (string)lastSession.Attribute("page");
            // A missing or unknown page name skips restoring entirely.
            if (!tabs.ContainsKey(page ?? "")) return;
            SelectPage(page);
            string openGroup = (string)lastSession.Attribute("group");
            foreach (Group group in groups.Items.OfType<Group>()) group.Expanded = group.Name == openGroup;
            largeResults = (string)lastSession.Attribute("large") == "true";
            string savedTool = (string)lastSession.Attribute("tool");
            // Set after SelectPage, which clears tool navigation.
            if (page == "系统" && SystemTools.Groups.Contains(savedTool)) { toolGroup = savedTool; toolSection = (string)lastSession.Attribute("section"); }
            search.Text = (string)lastSession.Attribute("search") ?? "";
            // Needed even when the text did not change, since TextChanged then does not fire, and
            // it applies largeResults.
            UpdateSearch();
            double offset = SavedNumber("offset", 0);
            // Deferred to Loaded priority so layout has produced the content height before
            // scrolling.
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() => contentScroll.ScrollToVerticalOffset(offset)));
            Guid remembered;
            if (Guid.TryParse((string)lastSession.Attribute("preview"), out remembered))
            {
                // A picture preview reloads the ordered picture list; a result preview reopens
                // only if the entry is still among the restored results.
                if ((string)lastSession.Attribute("photoGroup") == "true")
                {
                    List<ShortcutEntry> pictures = library.OrderedPictures();
                    ShortcutEntry current = pictures.FirstOrDefault(e => e.Id == remembered);
                    if (current != null) OpenPhotoGroup(pictures, current);
                }
                else
                {
                    var item = results.Items.OfType<Tile>().FirstOrDefault(tile => tile.Entry.Id == remembered);
                    if (item != null) Preview(item.Entry);
                }
            }
            int savedSettings;
            if (int.TryParse((string)lastSession.Attribute("settings"), out savedSettings))
            {
                launcher.RestoreSettings();
                // 1 selects the usage section and any other number the hotkeys section; 2 also
                // opens the skin page.
                Find<ListBoxItem>(savedSettings == 1 ? "UsageSection" : "HotkeysSection").IsSelected = true;
                if (savedSettings == 2) OpenSkinPage();
            }
        }
        /// <summary>
        /// Switches to the preview page at once, loads content in the background, and shows text,
        /// an image, or the entry's icon as a fallback.
        /// </summary>
        private async void Preview(ShortcutEntry entry)
        {
            previewVersion++;
            int version = previewVersion;
            previewEntry = entry;
            Find<System.Windows.Controls.Button>("BackToResults").Content = photoGroup == null ? "‹  搜索结果" : "‹  图片素材";
            Find<System.Windows.Controls.Button>("PreviousResult").Content = photoGroup == null ? "上一项" : "上一张";
            Find<System.Windows.Controls.Button>("NextResult").Content = photoGroup == null ? "下一项" : "下一张";
            Find<System.Windows.Controls.Button>("OpenPreviewFile").Content = photoGroup == null ? "打开" : "用默认应用打开";
            zoomed = false;
            ShowPart("LibraryPage", false);
            ShowPart("ResultPreview", true);
            dropSurface.AllowDrop = false;
            var image = Find<System.Windows.Controls.Image>("PreviewFit");
            image.Source = null;
            // Limits are cleared because the icon fallback caps the image at 96.
            image.MaxWidth = image.MaxHeight = double.PositiveInfinity;
            Find<System.Windows.Controls.Image>("PreviewBigger").Source = null;
            ShowPart("PreviewFit", true);
            ShowPart("PreviewScroll", false);
            ShowPart("PreviewText", false);
            ShowPart("PreviewZoom", false);
            Find<System.Windows.Controls.TextBlock>("PreviewTitle").Text = entry.Name;
            Find<System.Windows.Controls.TextBlock>("PreviewDetail").Text = entry.Category;
            Find<System.Windows.Controls.TextBlock>("PreviewMessage").Text = "正在读取预览…";
            Find<System.Windows.Controls.Button>("BackToResults").Focus();
            UpdatePreviewPosition();

            try
            {
                PreviewContent content = await Task.Run(() =>
                    PreviewContent.Load(library.LaunchPath(entry)));

                // A newer Preview or ClosePreview bumped the version meanwhile, so this result is
                // dropped.
                if (version != previewVersion)
                    return;

                Find<System.Windows.Controls.TextBlock>("PreviewDetail").Text =
                    entry.Category + "　" + content.Detail;
                Find<System.Windows.Controls.TextBlock>("PreviewMessage").Text =
                    content.Message;

                if (content.Text != null)
                {
                    Find<System.Windows.Controls.TextBox>("PreviewText").Text = content.Text;
                    Find<System.Windows.Controls.TextBox>("PreviewText").ScrollToHome();
                    ShowPart("PreviewText", true);
                    ShowPart("PreviewZoom", true);
                    SetPreviewZoom();
                    return;
                }

                if (content.Image != null)
                {
                    image.Source = content.Image;
                    // The same image fills both the fitted view and the scrollable double-size
                    // view.
                    Find<System.Windows.Controls.Image>("PreviewBigger").Source = content.Image;
                    ShowPart("PreviewZoom", true);
                    SetPreviewZoom();
                    return;
                }

                ImageSource icon = await Task.Run(() => launcher.IconFor(entry));

                if (version != previewVersion)
                    return;

                // Without text or image the entry's icon is shown no larger than 96.
                image.MaxWidth = image.MaxHeight = 96;
                image.Source = icon;
            }
            catch
            {
                // Errors are reported only for the current preview.
                if (version == previewVersion)
                    Find<System.Windows.Controls.TextBlock>("PreviewMessage").Text =
                        "无法读取预览，可返回结果或点「打开」。";
            }
        }
        private void InitializeResultView()
        {
            Find<System.Windows.Controls.Button>("ResultSize").Click += delegate { ToggleResultSize(); };
            Find<System.Windows.Controls.Button>("BackToResults").Click += delegate { ClosePreview(); };
            Find<System.Windows.Controls.Button>("PreviousResult").Click += delegate { StepPreview(-1); };
            Find<System.Windows.Controls.Button>("NextResult").Click += delegate { StepPreview(1); };
            Find<System.Windows.Controls.Button>("OpenPreviewFile").Click += delegate {
                var entry = previewEntry;
                if (entry != null) launcher.OpenFileDirectly(entry); };
            // Toggles zoom, and recomputes a zoomed image when the preview area resizes.
            Find<System.Windows.Controls.Button>("PreviewZoom").Click += delegate { zoomed = !zoomed; SetPreviewZoom(); };
            Find<System.Windows.Controls.Grid>("PreviewArea").SizeChanged += delegate { if (zoomed) SetPreviewZoom(); };
        }
        private void ToggleResultSize()
        {
            largeResults = !largeResults;
            UpdateSearch();
        }
        /// <summary>
        /// One-item menu that toggles between standard and enlarged result tiles.
        /// </summary>
        private void ShowResultSizes()
        {
            var menu = new ContextMenu { Style = (Style)Window.Resources["PopupMenu"] };
            var item = new MenuItem { Header = largeResults ? "恢复标准大小" : "放大查看搜索结果", Style = (Style)Window.Resources["PopupItem"] };
            item.Click += delegate { ToggleResultSize(); };
            menu.Items.Add(item);
            menu.IsOpen = true;
        }
        /// <summary>
        /// A right-clicked tile that is not selected becomes the only selection; several selected
        /// entries get the selection menu at the pointer, one gets the file menu.
        /// </summary>
        private void ShowTileMenu(Button tile, System.Windows.Point location)
        {
            var item = (Tile)tile.DataContext;
            if (!item.Selected) { foreach (Tile other in CurrentTiles()) other.Selected = other == item; UpdateSelectionHint(); }
            tile.Focus();
            var entries = SelectedEntries();
            if (entries.Length > 1)
            {
                var popup = launcher.CreateSelectionMenu(entries);
                popup.PlacementTarget = tile; popup.Placement = PlacementMode.RelativePoint;
                var point = tile.PointFromScreen(location); popup.HorizontalOffset = point.X; popup.VerticalOffset = point.Y;
                popup.IsOpen = true;
            }
            else
                launcher.ShowFileMenu(item.Entry, location, results.IsVisible ? Preview : (Action<ShortcutEntry>)null);
        }
        /// <summary>
        /// photoGroup is set before Preview so labels use picture wording and stepping walks the
        /// pictures.
        /// </summary>
        internal void OpenPhotoGroup(IList<ShortcutEntry> pictures, ShortcutEntry selected)
        {
            photoGroup = pictures;
            Preview(selected);
        }
        /// <summary>
        /// Pictures whose files no longer exist are dropped on each call, so position and stepping
        /// skip them.
        /// </summary>
        private List<ShortcutEntry> PreviewItems()
        {
            return photoGroup != null
                ? photoGroup.Where(entry => System.IO.File.Exists(library.LaunchPath(entry))).ToList()
                : results.Items.OfType<Tile>().Select(t => t.Entry).ToList();
        }
        /// <summary>
        /// Moves by delta without wrapping; at either end nothing happens.
        /// </summary>
        private void StepPreview(int delta)
        {
            var items = PreviewItems();
            int index = items.FindIndex(t => previewEntry != null && t.Id == previewEntry.Id);
            if (index >= 0 && index + delta >= 0 && index + delta < items.Count)
                Preview(items[index + delta]);
        }
        /// <summary>
        /// Closes the preview if its entry left the list; index 2 of 5 shows "3 / 5" with both
        /// buttons enabled.
        /// </summary>
        private void UpdatePreviewPosition()
        {
            if (previewEntry == null) return;
            var items = PreviewItems();
            int index = items.FindIndex(t => t.Id == previewEntry.Id);
            if (index < 0) { ClosePreview(); return; }
            Find<System.Windows.Controls.Button>("PreviousResult").IsEnabled = index > 0;
            Find<System.Windows.Controls.Button>("NextResult").IsEnabled =index + 1 < items.Count;
            Find<System.Windows.Controls.TextBlock>("PreviewPosition").Text = (index + 1) + " / " + items.Count;
        }
        /// <summary>
        /// Text previews switch font size between 15 and 28; images are sized to twice the
        /// fit-to-area scale.
        /// </summary>
        private void SetPreviewZoom()
        {
            Find<System.Windows.Controls.Button>("PreviewZoom").Content = zoomed ? "适应面板" : "放大 2 倍";
            if (Find<System.Windows.Controls.TextBox>("PreviewText").Visibility == Visibility.Visible) { Find<System.Windows.Controls.TextBox>("PreviewText").FontSize = zoomed ? 28 : 15; return; }
            var image = Find<System.Windows.Controls.Image>("PreviewBigger"); var area = Find<System.Windows.Controls.Grid>("PreviewArea");
            if (image.Source == null) return;
            // For a 600 by 400 area and a 1200 by 600 image the scale is min(0.5, 0.67) = 0.5, so
            // the zoomed image is 1200 by 600.
            double scale = Math.Min(area.ActualWidth / image.Source.Width, area.ActualHeight / image.Source.Height);
            image.Width = Math.Max(1, image.Source.Width * scale * 2); image.Height = Math.Max(1, image.Source.Height * scale * 2);
            ShowPart("PreviewFit", !zoomed); ShowPart("PreviewScroll", zoomed);
            if (!zoomed) Find<ScrollViewer>("PreviewScroll").ScrollToHome();
        }
        /// <summary>
        /// Bumping the version drops any load still running; focus returns to search after pictures
        /// or to the size button after results.
        /// </summary>
        private void ClosePreview()
        {
            if (previewEntry == null) return;
            previewEntry = null;
            bool photoStrip = photoGroup != null;
            photoGroup = null;
            previewVersion++;
            zoomed = false;
            var bigger = Find<System.Windows.Controls.Image>("PreviewBigger");
            var fit = Find<System.Windows.Controls.Image>("PreviewFit");
            fit.Source = null;
            bigger.Source = null;
            Find<System.Windows.Controls.TextBox>("PreviewText").Clear();
            ShowPart("ResultPreview", false);
            ShowPart("LibraryPage", !SettingsVisible);
            dropSurface.AllowDrop = !SettingsVisible && ActivePage != "系统";
            if (!SettingsVisible)
            {
                if (photoStrip) FocusSearch();
                else Find<System.Windows.Controls.Button>("ResultSize").Focus();
            }
        }
        private bool DailyVisible { get { return Find<System.Windows.Controls.Border>("DailyPage").Visibility == Visibility.Visible; } }
        /// <summary>
        /// Loads daily.xml, or starts from an empty root when absent or unreadable, applies the
        /// saved skin without saving, builds a Monday-first calendar and wires weather.
        /// </summary>
        private void InitializeDaily()
        {
            dailyPath = Path.Combine(Path.GetDirectoryName(library.StorageDirectory), "daily.xml");
            dailyPrefs = new XElement("daily");
            try { if (File.Exists(dailyPath)) dailyPrefs = XElement.Load(dailyPath); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            catch (System.Xml.XmlException) { }
            ApplySkin((string)dailyPrefs.Attribute("skin"), false);
            Find<System.Windows.Controls.Button>("DailyButton").Click += delegate { OpenDaily("日历"); };
            Find<System.Windows.Controls.Button>("WeatherButton").Click += delegate { OpenDaily("天气"); };
            Find<System.Windows.Controls.Button>("BackFromDaily").Click += delegate { CloseDaily(); };
            Find<System.Windows.Controls.Button>("SkinButton").Click += delegate { OpenDaily("外观皮肤"); };
            Find<System.Windows.Controls.Button>("CalendarToday").Click += delegate { ChooseDate(DateTime.Today); };
            Find<System.Windows.Controls.Button>("MonthPrevious").Click += delegate { month = month.AddMonths(-1); RenderMonth(); };
            Find<System.Windows.Controls.Button>("MonthNext").Click += delegate { month = month.AddMonths(1); RenderMonth(); };
            foreach (char label in "一二三四五六日")
                Find<UniformGrid>("WeekdayLabels").Children.Add(new System.Windows.Controls.TextBlock { Text = label.ToString(), Foreground = Secondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            ChooseDate(DateTime.Today);
            InitializeWeather();
            dailyClock.Tick += delegate { RefreshToday(); };
            Window.IsVisibleChanged += delegate {
                // On hide the clock stops; an interrupted weather request is retried on the next
                // show by resetting nextWeatherCheck before cancelling.
                if (Window.IsVisible) { RefreshToday(); dailyClock.Start(); }
                else { dailyClock.Stop(); if (weatherRequest != null) nextWeatherCheck = DateTimeOffset.MinValue; CancelWeather(); CloseDaily(); } };
        }
        /// <summary>
        /// dailyPrefs changes only after the write succeeds; exceptions reach callers, which report
        /// them.
        /// </summary>
        private void SaveDaily(XElement updated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dailyPath));
            var temporary = dailyPath + ".tmp";
            updated.Save(temporary);
            if (File.Exists(dailyPath)) File.Replace(temporary, dailyPath, null);
            else File.Move(temporary, dailyPath);
            dailyPrefs = updated;
        }
        /// <summary>
        /// An unknown or missing name falls back to the first skin; when saving fails the message
        /// is shown and the current colours stay.
        /// </summary>
        private void ApplySkin(string name, bool save)
        {
            var palette = Skins.FirstOrDefault(item => item[0] == name) ?? Skins[0];
            if (save)
            {
                try
                {
                    var updated = new XElement(dailyPrefs);
                    updated.SetAttributeValue("skin", palette[0]);
                    SaveDaily(updated);
                }
                catch (Exception error)
                {
                    Find<System.Windows.Controls.TextBlock>("SkinStatus").Text = "无法保存皮肤：" + error.Message;
                    return;
                }
            }
            string[] keys = { "Accent", "HeaderTint", "Field", "Line", "SelectedFill", "FooterSurface" };
            for (int i = 0; i < keys.Length; i++) Window.Resources[keys[i]] = Paint(palette[i + 1]);
            // The header gradient runs from white to the skin's header tint at a 10-degree angle.
            Window.Resources["HeaderBackground"] = new LinearGradientBrush(System.Windows.Media.Colors.White,
                ((SolidColorBrush)Window.Resources["HeaderTint"]).Color, 10);
            var choices = Find<UniformGrid>("SkinChoices");
            choices.Children.Clear();
            foreach (var item in Skins)
            {
                // Reference equality with the chosen row marks the current skin.
                bool selected = palette == item;
                var sample = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 3) };
                sample.Children.Add(new Border { Height = 20, Background = Paint(item[2]), CornerRadius = new CornerRadius(4, 4, 0, 0) });
                sample.Children.Add(new Border { Height = 5, Width = 36, Background = Paint(item[1]), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(7, 6, 0, 0), CornerRadius = new CornerRadius(2) });
                sample.Children.Add(new Border { Height = 4, Background = Paint(item[4]), Margin = new Thickness(7, 5, 10, 6), CornerRadius = new CornerRadius(2) });
                var swatches = new UniformGrid { Rows = 1, Margin = new Thickness(6, 0, 6, 6) };
                foreach (int index in new int[] { 1, 2, 5 })
                    swatches.Children.Add(new Border { Background = Paint(item[index]), Height = 8, CornerRadius = new CornerRadius(3), Margin = new Thickness(1, 0, 2, 0) });
                sample.Children.Add(swatches);
                var content = new System.Windows.Controls.StackPanel();
                content.Children.Add(new Border { Child = sample, Background = Paint(item[3]), BorderBrush = Paint(item[4]), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5) });
                var label = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
                if (selected) { var mark = Glyph("\uE73E", 13); mark.Foreground = Blue; DockPanel.SetDock(mark, Dock.Right); label.Children.Add(mark); }
                label.Children.Add(new System.Windows.Controls.TextBlock { Text = item[0], FontSize = 12 });
                content.Children.Add(label);
                var button = WideButton(item[0], content, () => ApplySkin(item[0], true));
                button.Background = selected ? Soft : System.Windows.Media.Brushes.White; button.BorderBrush = selected ? Blue : Paint(item[4]); button.BorderThickness = new Thickness(1);
                button.Height = 116; button.Margin = new Thickness(3, 3, 5, 6); button.Padding = new Thickness(10, 8, 10, 8); button.ToolTip = selected ? "当前皮肤" : "应用" + item[0] + "配色";
                choices.Children.Add(button);
                if (save && selected && DailyVisible) button.Focus();
            }
            Find<System.Windows.Controls.TextBlock>("SkinStatus").Text = "";
            UpdatePageChrome();
            // Tool buttons and calendar days copy brushes when built, so they are rebuilt after a
            // change.
            if (save) { UpdateSearch(); RenderMonth(); }
        }
        /// <summary>
        /// Called on show and each minute: rolls the date at midnight, re-renders the cached
        /// forecast when its local day ends, and starts a background weather load when one is due.
        /// </summary>
        private void RefreshToday()
        {
            DateTime today = DateTime.Today;
            if (displayedToday != today)
            {
                // The calendar follows the new day only if the old today was selected in its own
                // month.
                bool followToday = selectedDate == displayedToday && month.Year == displayedToday.Year && month.Month == displayedToday.Month;
                displayedToday = today;
                string date = today.ToString("yyyy年M月d日  dddd", chinese);
                Find<System.Windows.Controls.TextBlock>("HeaderDate").Text = today.ToString("M月d日 ddd", chinese);
                Find<System.Windows.Controls.TextBlock>("TodayDate").Text = date;
                Find<System.Windows.Controls.Button>("DailyButton").ToolTip = date + " · 查看日历";
                if (followToday) ChooseDate(today); else RenderMonth();
                nextWeatherCheck = DateTimeOffset.MinValue;
            }
            if (DateTimeOffset.UtcNow >= weatherDayEnds)
            {
                RenderForecast(displayedForecast);
                nextWeatherCheck = DateTimeOffset.MinValue;
            }
            // Background loads wait for no running request and the due time, and are skipped while
            // the city picker is open on the visible weather page; interactive false avoids asking
            // for location access.
            if (weatherRequest == null && DateTimeOffset.UtcNow >= nextWeatherCheck &&
                (!DailyVisible || !Find<StackPanel>("WeatherBody").IsVisible ||
                !Find<StackPanel>("CityPicker").IsVisible)) LoadWeather(false, false);
        }
        internal void OpenSkinPage() { OpenDaily("外观皮肤"); }
        /// <summary>
        /// Maps a daily page to the header button that opens it, so closing can return focus there.
        /// </summary>
        private string DailyOpener(string page)
        {
            return page == "天气" ? "WeatherButton" : page == "外观皮肤" ? "SkinButton" : "DailyButton";
        }
        private void OpenDaily(string page)
        {
            if (PowerPromptVisible) return;
            // Opening the page that is already shown closes it instead.
            if (DailyVisible && Find<System.Windows.Controls.TextBlock>("UtilityTitle").Text == page) { CloseDaily(); return; }
            EndSelection();
            ShowPart("DailyPage", true);
            dropSurface.AllowDrop = false;
            // The calendar always opens on today.
            if (page == "日历") ChooseDate(DateTime.Today);
            Find<System.Windows.Controls.TextBlock>("UtilityTitle").Text = page;
            ShowPart("DateBanner", page != "外观皮肤");
            ShowPart("CalendarBody", page == "日历");
            ShowPart("SkinBody", page == "外观皮肤");
            ShowPart("WeatherBody", page == "天气");
            if (page == "天气") LoadWeather(false);
            Find<System.Windows.Controls.Button>("BackFromDaily").Focus();
        }
        private void CloseDaily()
        {
            // Focus returns to the opener button only when the window is still visible.
            if (!DailyVisible) return; string opener = DailyOpener(Find<System.Windows.Controls.TextBlock>("UtilityTitle").Text);
            ShowPart("DailyPage", false);
            dropSurface.AllowDrop = !SettingsVisible && previewEntry == null && ActivePage != "系统";
            if (Window.IsVisible) Find<System.Windows.Controls.Button>(opener).Focus();
        }
        private void ChooseDate(DateTime date)
        {
            selectedDate = date.Date;
            month = new DateTime(date.Year, date.Month, 1);
            RenderMonth();
        }
        /// <summary>
        /// Draws six weeks starting Monday; a month that begins on Wednesday gives lead 2, so the
        /// first two cells are the previous month's last days.
        /// </summary>
        private void RenderMonth()
        {
            Find<System.Windows.Controls.TextBlock>("CalendarMonth").Text = month.ToString("yyyy年 M月", chinese);
            ShowPart("SelectedDateCard", selectedDate != DateTime.Today);
            Find<System.Windows.Controls.TextBlock>("SelectedDateLabel").Text = "已选　" +
                selectedDate.ToString("yyyy年M月d日  dddd", chinese);
            var days = Find<UniformGrid>("MonthDays"); days.Children.Clear();
            // DayOfWeek counts from Sunday as 0, and adding 6 modulo 7 makes Monday 0 and Sunday
            // 6.
            int lead = ((int)month.DayOfWeek + 6) % 7;
            bool firstMonth = month.Year == 1 && month.Month == 1;
            bool lastMonth = month.Year == 9999 && month.Month == 12;
            Find<System.Windows.Controls.Button>("MonthPrevious").IsEnabled = !firstMonth;
            Find<System.Windows.Controls.Button>("MonthNext").IsEnabled = !lastMonth;
            for (int i = 0; i < 42; i++)
            {
                int offset = i - lead;
                // Cells before January of year 1 or after December 9999 stay empty, since AddDays
                // there would leave the DateTime range.
                if ((firstMonth && offset < 0) || (lastMonth && offset >= 31))
                {
                    days.Children.Add(new Border());
                    continue;
                }
                DateTime date = month.AddDays(offset);
                bool selected = date.Date == selectedDate;
                var day = ButtonFor(date.ToString("yyyy-MM-dd"), date.Day.ToString(), () => ChooseDate(date));
                day.Height = 35; day.Margin = new Thickness(2);
                // Selected days are white on accent, today has the soft fill and bold text, and
                // days of adjacent months use the secondary colour.
                day.Foreground = selected ? System.Windows.Media.Brushes.White : date.Month == month.Month ? Ink : Secondary;
                day.Background = selected ? Blue : date.Date == DateTime.Today ? Soft : System.Windows.Media.Brushes.Transparent;
                if (date.Date == DateTime.Today) day.FontWeight = FontWeights.Bold;
                days.Children.Add(day);
            }
        }
        /// <summary>
        /// Returns a place name for coordinates, reusing the cached name when the point rounded to
        /// two decimals is unchanged; the lookup has its own 4-second limit.
        /// </summary>
        private async Task<string> WeatherLocality(City place, XElement cached, CancellationToken token)
        {
            string point = string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2}", place.latitude, place.longitude);
            string cachedName = cached == null ? null : (string)cached.Attribute("locality");
            if (!string.IsNullOrEmpty(cachedName) && (string)cached.Attribute("point") == point) return cachedName;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                try
                {
                    string url = string.Format(CultureInfo.InvariantCulture,
                        "https://api.bigdatacloud.net/data/reverse-geocode-client?latitude={0:F2}&longitude={1:F2}&localityLanguage=zh", place.latitude, place.longitude);
                    LocalAddress address = await ReadJson<LocalAddress>(url, timeout.Token);
                    // Takes the first non-blank of city, locality and subdivision.
                    return (new[] { address.city, address.locality, address.principalSubdivision }).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                }
                catch (Exception)
                {
                    // A failure caused by the outer request's cancellation rethrows so the caller
                    // stops; a timeout or other failure returns null.
                    token.ThrowIfCancellationRequested();
                    return null;
                }
            }
        }
        private void InitializeWeather()
        {
            Find<System.Windows.Controls.Button>("RefreshWeather").Click += delegate { LoadWeather(true); };
            Find<System.Windows.Controls.Button>("UseLocation").Click += delegate { SetPlace(null); };
            Find<System.Windows.Controls.Button>("FindCity").Click += delegate { SearchCities(); };
            Find<System.Windows.Controls.Button>("ToggleCityPicker").Click += delegate {
                bool open = Find<StackPanel>("CityPicker").Visibility != Visibility.Visible;
                ShowCityPicker(open); if (open) Find<System.Windows.Controls.TextBox>("CityQuery").Focus(); };
            Find<System.Windows.Controls.TextBox>("CityQuery").KeyDown += delegate (object sender, KeyEventArgs e) {
                if (e.Key == Key.Return) { e.Handled = true; SearchCities(); } };
            ((Hyperlink)Find<TextBlock>("WeatherCredit").Inlines.FirstInline).RequestNavigate += delegate (object sender, RequestNavigateEventArgs e) {
                e.Handled = true;
                // The credit link opens in the shell's default handler; failure shows a message
                // instead.
                try { System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }; using (System.Diagnostics.Process.Start(startInfo)) { } }
                catch (System.ComponentModel.Win32Exception) { WeatherMessage("无法打开数据来源网页。"); } };
        }
        private void CancelWeather()
        {
            if (weatherRequest != null) { weatherRequest.Cancel(); weatherRequest = null; }
        }
        /// <summary>
        /// Cancelling first makes each new request supersede the previous one.
        /// </summary>
        private CancellationTokenSource BeginWeather()
        {
            CancelWeather();
            weatherRequest = new CancellationTokenSource();
            return weatherRequest;
        }
        private void EndWeather(CancellationTokenSource request)
        {
            // A superseded request finishing late must not clear the newer one, but it always
            // disposes its own source.
            if (weatherRequest == request) weatherRequest = null;
            request.Dispose();
        }
        private void ShowCityPicker(bool open)
        {
            ShowPart("CityPicker", open);
            Find<System.Windows.Controls.Button>("ToggleCityPicker").Content = open ? "收起选城" : "选择城市";
        }
        private void WeatherMessage(string value) { Find<System.Windows.Controls.TextBlock>("WeatherStatus").Text = value; }
        /// <summary>
        /// Joins name, region and country with " · ", dropping empty and repeated parts, so a
        /// region equal to the city name appears once.
        /// </summary>
        private static string PlaceName(City city) { return string.Join(" · ", (new[] { city.name, city.admin1, city.country }).Where(s => !string.IsNullOrEmpty(s)).Distinct()); }
        /// <summary>
        /// A null city means automatic location; the choice is saved, then the forecast reloads
        /// forced.
        /// </summary>
        private void SetPlace(City city)
        {
            var updated = new XElement(dailyPrefs); updated.Elements("city").Remove();
            if (city != null) updated.Add(new XElement("city", new XAttribute("name", PlaceName(city)),
                new XAttribute("lat", city.latitude), new XAttribute("lon", city.longitude)));
            try { SaveDaily(updated); }
            catch (Exception error) { WeatherMessage("无法保存天气位置：" + error.Message); return; }
            Find<StackPanel>("CityMatches").Children.Clear();
            Find<System.Windows.Controls.TextBox>("CityQuery").Clear();
            ShowCityPicker(false);
            LoadWeather(true);
        }
        /// <summary>
        /// Non-success status throws; the body is deserialised off the UI thread.
        /// </summary>
        private static async Task<T> ReadJson<T>(string url, CancellationToken token)
        {
            using (var response = await weatherHttp.GetAsync(url, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return new JavaScriptSerializer().Deserialize<T>(body);
            }
        }
        /// <summary>
        /// Shares the weather request slot, so a search cancels any forecast load and the other way
        /// round.
        /// </summary>
        private async void SearchCities()
        {
            string query = Find<System.Windows.Controls.TextBox>("CityQuery").Text.Trim();
            var matches = Find<StackPanel>("CityMatches");
            var request = BeginWeather();
            matches.Children.Clear();
            try
            {
                if (query.Length == 0) { WeatherMessage("请输入城市名称。"); return; }
                WeatherMessage("正在查找城市…");
                string url = "https://geocoding-api.open-meteo.com/v1/search?count=5&language=zh&format=json&name=" + Uri.EscapeDataString(query);
                Locations found = await ReadJson<Locations>(url, request.Token);
                if (request.IsCancellationRequested) return;
                City[] cities = found.results ?? new City[0];
                WeatherMessage(cities.Length == 0 ? "没有找到城市，可试试地级市名称或拼音。" : "请选择天气位置。");
                foreach (City city in cities)
                {
                    string label = PlaceName(city);
                    var option = WideButton(label, new System.Windows.Controls.TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis }, () => SetPlace(city));
                    option.Padding = new Thickness(8, 0, 4, 0); option.Height = 34; matches.Children.Add(option);
                }
            }
            catch (Exception)
            {
                if (!request.IsCancellationRequested) WeatherMessage("城市搜索暂不可用，请检查网络后重试。");
            }
            finally
            {
                EndWeather(request);
            }
        }
        /// <summary>
        /// Interactive calls ask Windows for access, background calls only check the current
        /// status, so a background refresh never prompts; coordinates are rounded to two decimals.
        /// </summary>
        private static async Task<City> Locate(CancellationToken token, bool interactive)
        {
            if (interactive)
            {
                var access = await WindowsAsync.Read(Windows.Devices.Geolocation.Geolocator.RequestAccessAsync(), token);
                if (access != Windows.Devices.Geolocation.GeolocationAccessStatus.Allowed)
                    throw new System.UnauthorizedAccessException();
            }
            else if (Windows.Devices.Enumeration.DeviceAccessInformation
                .CreateFromDeviceClass(Windows.Devices.Enumeration.DeviceClass.Location)
                .CurrentStatus != Windows.Devices.Enumeration.DeviceAccessStatus.Allowed)
                throw new System.UnauthorizedAccessException();
            var locator = new Windows.Devices.Geolocation.Geolocator
            { DesiredAccuracy = Windows.Devices.Geolocation.PositionAccuracy.Default };
            var geoposition = await WindowsAsync.Read(locator.GetGeopositionAsync(
                TimeSpan.FromMinutes(15), TimeSpan.FromSeconds(12)), token);
            var point = geoposition.Coordinate.Point.Position;
            return new City { name = "当前位置", latitude = Math.Round(point.Latitude, 2), longitude = Math.Round(point.Longitude, 2) };
        }
        /// <summary>
        /// Shows the cached forecast for the current location key, skips the network when it is
        /// fresh enough, otherwise locates, fetches and caches a new forecast.
        /// </summary>
        private async void LoadWeather(bool force, bool interactive = true)
        {
            var request = BeginWeather();
            var prefs = dailyPrefs.Element("city");
            // The cache key is "auto" for automatic location or the saved latitude and longitude,
            // so a cached forecast is used only for the same choice.
            string locationKey = prefs == null ? "auto" : (string)prefs.Attribute("lat") + "," + (string)prefs.Attribute("lon");
            var saved = dailyPrefs.Element("forecast");
            bool displayed = false;
            // Set first so a failed attempt is retried about 5 minutes later.
            nextWeatherCheck = DateTimeOffset.UtcNow.AddMinutes(5);
            string phase = "location";
            try
            {
                if (saved != null && (string)saved.Attribute("key") != locationKey) saved = null;
                displayed = RenderForecast(saved);
                if (!displayed) Find<System.Windows.Controls.TextBlock>("HeaderWeather").Text = "天气更新中";
                // Network is skipped only when not forced, a forecast is showing, and the place is
                // fixed or the cached place is not the literal current-location name.
                if (!force && displayed && (prefs != null || (string)saved.Attribute("place") != "当前位置"))
                {
                    DateTimeOffset refreshAfter;
                    // A live reading saved no more than 15 minutes ago is kept: saved at 10:00 and
                    // now 10:07 means no request, with the next check at 10:15.
                    if (Find<System.Windows.Controls.TextBlock>("Temperature").Visibility == Visibility.Visible &&
                        DateTimeOffset.TryParse((string)saved.Attribute("saved"), out refreshAfter) &&
                        DateTimeOffset.UtcNow >= refreshAfter && DateTimeOffset.UtcNow < refreshAfter.AddMinutes(15))
                    {
                        nextWeatherCheck = refreshAfter.AddMinutes(15);
                        WeatherMessage("");
                        return;
                    }
                }
                City place;
                if (prefs == null)
                {
                    WeatherMessage("正在获取 Windows 当前位置…");
                    place = await Locate(request.Token, interactive);
                }
                else place = new City { name = (string)prefs.Attribute("name"), latitude = (double)prefs.Attribute("lat"), longitude = (double)prefs.Attribute("lon") };
                if (request.IsCancellationRequested) return;
                // phase tells the error handler whether locating or the forecast request failed.
                phase = "forecast";
                WeatherMessage("正在更新天气…");
                string url = string.Format(CultureInfo.InvariantCulture,
                    "https://api.open-meteo.com/v1/forecast?latitude={0}&longitude={1}&current=temperature_2m,weather_code&daily=weather_code,temperature_2m_min,temperature_2m_max&timezone=auto&forecast_days=3",
                    place.latitude, place.longitude);
                // The locality lookup and forecast run concurrently; a fixed city uses its stored
                // name.
                Task<string> localityTask = prefs == null ? WeatherLocality(place, saved, request.Token) : Task.FromResult(place.name);
                Task<Forecast> forecastTask = ReadJson<Forecast>(url, request.Token);
                await Task.WhenAll(localityTask, forecastTask);
                Forecast forecast = forecastTask.Result;
                string locality = localityTask.Result;
                string coordinates = string.Format(CultureInfo.InvariantCulture, "{0:F2},{1:F2}", place.latitude, place.longitude);
                // Without a locality the coordinates become the name, such as 31.23°N 121.47°E.
                string address = locality ?? string.Format(CultureInfo.InvariantCulture, "{0:F2}°{1} {2:F2}°{3}",
                    Math.Abs(place.latitude), place.latitude >= 0 ? "N" : "S", Math.Abs(place.longitude), place.longitude >= 0 ? "E" : "W");
                if (request.IsCancellationRequested) return;
                // The saved attribute is UTC and drives the 15-minute freshness check above.
                var result = new XElement("forecast", new XAttribute("key", locationKey), new XAttribute("saved", DateTimeOffset.UtcNow), new XAttribute("place", address), new XAttribute("point", coordinates), locality == null ? null : new XAttribute("locality", locality), new XAttribute("temperature", Math.Round(forecast.current.temperature_2m)),
                    new XAttribute("code", forecast.current.weather_code), new XAttribute("time", forecast.current.time));
                for (int i = 0; i < forecast.daily.time.Length; i++)
                    result.Add(new XElement("day", new XAttribute("date", forecast.daily.time[i]), new XAttribute("code", forecast.daily.weather_code[i]),
                        new XAttribute("low", Math.Round(forecast.daily.temperature_2m_min[i])), new XAttribute("high", Math.Round(forecast.daily.temperature_2m_max[i]))));
                if (forecast.utc_offset_seconds != null)
                    result.SetAttributeValue("utcOffset", forecast.utc_offset_seconds.Value);
                displayed = RenderForecast(result);
                nextWeatherCheck = DateTimeOffset.UtcNow.AddMinutes(15);
                var updated = new XElement(dailyPrefs);
                updated.Elements("forecast").Remove();
                updated.Add(result);
                // A cache write failure still leaves the new forecast on screen.
                try { SaveDaily(updated); WeatherMessage(displayed ? "" : "暂未取得今日天气，可稍后刷新。"); }
                catch (Exception) { WeatherMessage("本次天气已更新，本地缓存未保存。"); }
            }
            catch (Exception error)
            {
                // Cancellation is silent, since a newer request or a hide caused it.
                if (request.IsCancellationRequested) return;
                string problem = phase == "forecast" ? "天气更新失败，请检查网络后刷新。" :
                    error is System.UnauthorizedAccessException ? "Windows 未授权定位。可在系统设置中允许位置访问，或在下方选择城市。" :
                    "暂时无法取得当前位置，可重试或在下方选择城市。";
                // A failed automatic location in interactive mode opens the city picker as the
                // alternative.
                if (phase == "location" && prefs == null && interactive) ShowCityPicker(true);
                if (!displayed)
                {
                    Find<System.Windows.Controls.TextBlock>("HeaderWeather").Text = phase == "location" ? "选择位置" : "天气暂缺";
                    Find<System.Windows.Controls.Button>("WeatherButton").ToolTip = problem;
                }
                WeatherMessage((displayed ? "正在显示已保存的天气。" : "") + problem);
            }
            finally
            {
                EndWeather(request);
            }
        }
        /// <summary>
        /// Renders a cached or fresh forecast element and reports whether anything was shown; it
        /// also sets when the displayed day ends.
        /// </summary>
        private bool RenderForecast(XElement result)
        {
            displayedForecast = result;
            weatherDayEnds = DateTimeOffset.MaxValue;
            var header = Find<System.Windows.Controls.TextBlock>("HeaderWeather");
            var button = Find<System.Windows.Controls.Button>("WeatherButton");
            header.Text = "今日天气"; Find<System.Windows.Controls.TextBlock>("HeaderPlace").Text = ""; button.ToolTip = "查看今日天气";
            ShowPart("WeatherSymbol", false);
            var days = Find<System.Windows.Controls.StackPanel>("ForecastDays"); days.Children.Clear();
            ShowPart("ForecastCard", false);
            if (result == null) return false;
            int offsetSeconds;
            // The report's offset is used when it is whole minutes within ±50400 seconds,
            // otherwise machine local time; UTC 17:30 with offset 28800 gives local 01:30, so
            // today moves forward.
            bool hasReportOffset = int.TryParse((string)result.Attribute("utcOffset"), out offsetSeconds) &&
                Math.Abs((long)offsetSeconds) <= 50400 && offsetSeconds % 60 == 0;
            DateTimeOffset reference = hasReportOffset ? DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromSeconds(offsetSeconds)) : DateTimeOffset.Now;
            DateTime localDate = reference.Date;
            string dateKey = localDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            XElement[] forecastDays = result.Elements("day").ToArray();
            var todayForecast = forecastDays.FirstOrDefault(day => (string)day.Attribute("date") == dateKey);
            DateTime observed;
            // A response received near midnight may report the previous local day.
            // In that case today's daily high/low is preferable to that stale hour.
            bool useCurrent = DateTime.TryParse((string)result.Attribute("time"),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out observed) &&
                observed.Date == localDate && result.Attribute("temperature") != null &&
                result.Attribute("code") != null;
            XElement current = useCurrent ? result : todayForecast;
            int presentCode;
            // Nothing is shown when neither today's reading nor today's daily entry has a usable
            // code.
            if (current == null || !int.TryParse((string)current.Attribute("code"), out presentCode)) return false;
            DateTime nextDay = localDate.AddDays(1);
            // The rendered day ends at the next local midnight in the same offset, when
            // RefreshToday re-renders.
            weatherDayEnds = new DateTimeOffset(nextDay, hasReportOffset
                ? reference.Offset : TimeZoneInfo.Local.GetUtcOffset(nextDay));
            string condition = WeatherName(presentCode);
            string temperature = (string)result.Attribute("temperature") + "℃";
            string place = (string)result.Attribute("place");
            string detail = useCurrent ? observed.ToString("M月d日 HH:mm", chinese) + " 当地观测" :
                "当地 " + localDate.ToString("M月d日", chinese) + " 的预报";
            header.Text = useCurrent ? condition + " " + temperature : condition + " · 预报";
            // The header keeps only the part before the first "·", so "Name · Region" shows
            // "Name".
            Find<System.Windows.Controls.TextBlock>("HeaderPlace").Text = (place ?? "").Split(new[] { '·' }, 2)[0].Trim();
            string drawing = WeatherGeometry(presentCode);
            ShowPart("WeatherSymbol", drawing != null);
            if (drawing != null) Find<System.Windows.Shapes.Path>("WeatherDrawing").Data = Geometry.Parse(drawing);
            button.ToolTip = place + " · " + header.Text + "\n" + detail;
            Find<System.Windows.Controls.TextBlock>("ForecastPlace").Text = place;
            Find<System.Windows.Controls.TextBlock>("Conditions").Text = condition;
            Find<System.Windows.Controls.TextBlock>("Temperature").Text = useCurrent ? temperature : "";
            ShowPart("Temperature", useCurrent);
            Find<System.Windows.Controls.TextBlock>("ForecastStamp").Text = detail;
            bool hasRange = todayForecast != null && todayForecast.Attribute("low") != null && todayForecast.Attribute("high") != null;
            Find<System.Windows.Controls.TextBlock>("TodayRange").Text = hasRange
                ? "最低 " + (string)todayForecast.Attribute("low") + "°　最高 " + (string)todayForecast.Attribute("high") + "°" : "";
            ShowPart("TodayRange", hasRange);
            ShowPart("ForecastCard", true);
            // Lists only days after local today, skipping entries with an unparsable date or code.
            foreach (XElement dailyForecast in forecastDays)
            {
                DateTime forecastDate; int code;
                if (!DateTime.TryParseExact((string)dailyForecast.Attribute("date"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out forecastDate) || forecastDate <= localDate ||
                    !int.TryParse((string)dailyForecast.Attribute("code"), out code)) continue;
                var row = new DockPanel { Margin = new Thickness(4, 5, 4, 5) };
                var range = new System.Windows.Controls.TextBlock { Text = (string)dailyForecast.Attribute("low") + "° / " + (string)dailyForecast.Attribute("high") + "°", Foreground = Secondary };
                DockPanel.SetDock(range, Dock.Right); row.Children.Add(range);
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = forecastDate.ToString("M/d ddd", chinese), Width = 82 });
                row.Children.Add(new System.Windows.Controls.TextBlock { Text = WeatherName(code) }); days.Children.Add(row);
            }
            return true;
        }
        /// <summary>
        /// Symbol path for a weather code, grouped like WeatherName except that codes 1 and 2 share
        /// one drawing; unknown codes return null and hide the symbol.
        /// </summary>
        private static string WeatherGeometry(int code)
        {
            switch (code)
            {
                case 0: return "M12,7 A5,5 0 1 1 12,17 A5,5 0 1 1 12,7 M12,1 L12,4 M12,20 L12,23 M1,12 L4,12 M20,12 L23,12 M4,4 L6,6 M18,18 L20,20 M4,20 L6,18 M18,6 L20,4";
                case 1: case 2: return "M3,11 A4,4 0 0 1 10,6 M5,2 L6,4 M1,6 L3,7 M10,2 L9,4 M7,19 A4,4 0 1 1 8,11 A5,5 0 0 1 17,11 A4,4 0 1 1 18,19 Z";
                case 3: return "M6,18 A4.5,4.5 0 0 1 6,9 A6,6 0 0 1 17,9 A4.5,4.5 0 1 1 18,18 Z";
                case 45: case 48: return "M6,13 A4,4 0 0 1 6,5 A5.8,5.8 0 0 1 17,6 A3.5,3.5 0 1 1 18,13 Z M3,17 H17 M7,21 H21";
                case 51: case 53: case 55: return "M6,13 A4,4 0 0 1 6,5 A5.8,5.8 0 0 1 17,6 A3.5,3.5 0 1 1 18,13 Z M7,16 L5.5,18.5 M12,18 L10.5,20.5 M17,16 L15.5,18.5";
                case 56: case 57: case 66: case 67: return "M6,13 A4,4 0 0 1 6,5 A5.8,5.8 0 0 1 17,6 A3.5,3.5 0 1 1 18,13 Z M7,16 L5,20 M12,16 L10,20 M16,19 L18,17 L20,19 L18,21 Z";
                case 61: case 63: case 65: case 80: case 81: case 82: return "M6,13 A4,4 0 0 1 6,5 A5.8,5.8 0 0 1 17,6 A3.5,3.5 0 1 1 18,13 Z M7,16 L4,21 M12.5,16 L9.5,21 M18,16 L15,21";
                case 71: case 73: case 75: case 77: case 85: case 86: return "M6,13 A4,4 0 0 1 6,5 A5.8,5.8 0 0 1 17,6 A3.5,3.5 0 1 1 18,13 Z M7,16 V22 M4.5,17.5 L9.5,20.5 M4.5,20.5 L9.5,17.5 M17,16 V22 M14.5,17.5 L19.5,20.5 M14.5,20.5 L19.5,17.5";
                case 95: case 96: case 99: return "M6,13 A4,4 0 0 1 6,5 A5.8,5.8 0 0 1 17,6 A3.5,3.5 0 1 1 18,13 Z M12,14 L9,18 H14 L10,23";
                default: return null;
            }
        }
        /// <summary>
        /// Code names for the labels; unknown codes read as an unknown condition.
        /// </summary>
        private static string WeatherName(int code)
        {
            switch (code)
            {
                case 0: return "晴";
                case 1: return "大部晴朗";
                case 2: return "多云";
                case 3: return "阴";
                case 45: case 48: return "有雾";
                case 51: case 53: case 55: return "毛毛雨";
                case 56: case 57: case 66: case 67: return "冻雨";
                case 61: return "小雨";
                case 63: return "中雨";
                case 65: return "大雨";
                case 71: case 73: case 75: case 77: return "降雪";
                case 80: case 81: case 82: return "阵雨";
                case 85: case 86: return "阵雪";
                case 95: return "雷雨";
                case 96: case 99: return "雷雨伴冰雹";
                default: return "天气状况未知";
            }
        }
        /// <summary>
        /// Lower-case property names mirror the JSON field names that JavaScriptSerializer binds.
        /// </summary>
        private sealed class City { public string name { get; set; } public string admin1 { get; set; } public string country { get; set; } public double latitude { get; set; } public double longitude { get; set; } }
        private sealed class LocalAddress { public string city { get; set; } public string locality { get; set; } public string principalSubdivision { get; set; } }
        private sealed class Locations { public City[] results { get; set; } }
        private sealed class CurrentWeather { public double temperature_2m { get; set; } public int weather_code { get; set; } public string time { get; set; } }
        private sealed class Days { public string[] time { get; set; } public double[] temperature_2m_max { get; set; } public double[] temperature_2m_min { get; set; } public int[] weather_code { get; set; } }
        /// <summary>
        /// utc_offset_seconds is nullable so a missing field stays null instead of reading as zero.
        /// </summary>
        private sealed class Forecast { public int? utc_offset_seconds { get; set; } public CurrentWeather current { get; set; } public Days daily { get; set; } }
    }
}
