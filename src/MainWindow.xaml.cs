/*
 * Runs device enrollment for this PC and, once the stored state holds an active identity, a
 * management dashboard for server status, performance history, enrollment requests, managed
 * devices and server operations. A slide-in drawer picks a page key. ApplyDesktopPageVisibility
 * turns that key and the registration state into panel visibility, and RenderState rebuilds
 * badges, enrollment controls and status text from the stored state and pending enrollment, then
 * finishes with that same visibility pass. Server calls run through RunControlAsync,
 * RunEnrollmentAsync and the Refresh methods, which pass their failures to
 * HandleIdentityRejectionAsync; it wipes local identity and view data when a rejection is
 * confirmed. A one-minute DispatcherTimer, started only while an identity exists, refreshes the
 * dashboard and, if that tab is selected, the metrics.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NorvoLio.Desktop.Core;
using NorvoLio.Desktop.Enrollment;
using NorvoLio.Desktop.Network;
using NorvoLio.Desktop.Renewal;
using NorvoLio.Desktop.Update;
using NorvoLio.Desktop.UI;

namespace NorvoLio.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each entry pairs the node and service that Logs_Click passes to LogsAsync with the label
    /// shown in the combo box and used in the result window title.
    /// </summary>
    private sealed record LogTarget(string Node, string Service, string Label)
    {
        /// <summary>
        /// The order of this list is the combo box order, and the constructor selects index 0, so
        /// the first entry is the default log target.
        /// </summary>
        public static IReadOnlyList<LogTarget> All { get; } =
        [
            new("main", "apache", "MAIN / Apache"),
            new("main", "ssh", "MAIN / SSH"),
            new("main", "gatekeeper", "MAIN / Gatekeeper"),
            new("main", "mysql", "MAIN / MySQL"),
            new("main", "norvolio", "MAIN / NorvoLio"),
            new("main", "ddns", "MAIN / DDNS"),
            new("vpn", "vpn", "VPN / SoftEther")
        ];
    }

    /// <summary>
    /// Page keys. NavigateDrawer_Click takes a drawer button's string Tag as the key, and
    /// DrawerButtons pairs each key with its button. A registered user navigating to a key not
    /// listed here gets no card shown and the default title.
    /// </summary>
    private const string DeviceStatusPage = "device-status";
    private const string DeviceEnrollmentPage = "device-enrollment";
    private const string ServerStatusPage = "server-status";
    private const string ReferencePage = "reference";
    private const string PerformancePage = "performance";
    private const string EnrollmentsPage = "enrollments";
    private const string OperationsPage = "operations";
    private const string DevicesPage = "devices";

    /// <summary>
    /// Foreground and background pairs that SetBadge applies for each badge state. Primary also
    /// marks the selected drawer button. They are frozen by BrushFrom, so these static instances
    /// are read-only and can be shared.
    /// </summary>
    private static readonly Brush SuccessBrush = BrushFrom("#067647");
    private static readonly Brush SuccessBackground = BrushFrom("#ECFDF3");
    private static readonly Brush WarningBrush = BrushFrom("#B54708");
    private static readonly Brush WarningBackground = BrushFrom("#FFFAEB");
    private static readonly Brush MutedBrush = BrushFrom("#627D98");
    private static readonly Brush MutedBackground = BrushFrom("#EDF3F8");
    private static readonly Brush PrimaryBrush = BrushFrom("#155EEF");
    private static readonly Brush PrimaryBackground = BrushFrom("#EFF4FF");
    /// <summary>
    /// Both drawer animations share this duration, so the slide and the scrim fade end together.
    /// </summary>
    private static readonly Duration DrawerAnimationDuration = new(TimeSpan.FromMilliseconds(180));

    private readonly DesktopServices _services;
    /// <summary>
    /// One TextBox per code group, in display order. Each box's Tag equals its index here, which
    /// the key, text and paste handlers use to find its neighbours.
    /// </summary>
    private readonly List<TextBox> _enrollmentCodeParts = [];
    /// <summary>
    /// Created in the constructor but started only after an identity exists.
    /// HandleIdentityRejectionAsync stops it, and so does the window's Closed handler.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// These two flags keep the dashboard refresh and the metrics refresh from overlapping. A
    /// request that arrives while either is running is dropped, not queued; a metrics selection
    /// changed meanwhile is fetched once the running metrics refresh ends.
    /// </summary>
    private bool _dashboardRefreshInProgress;
    private bool _metricsRefreshInProgress;
    /// <summary>
    /// The logical drawer state. It flips as soon as opening or closing starts, before the
    /// animation ends, and the close animation's Completed handlers read it.
    /// </summary>
    private bool _navigationDrawerOpen;
    /// <summary>
    /// True while code boxes are filled or cleared in code, so EnrollmentCodePart_TextChanged does
    /// not move focus from box to box during the fill.
    /// </summary>
    private bool _updatingEnrollmentCode;
    /// <summary>
    /// The current metric selection, initially MAIN over 24 hours. RefreshMetricsAsync snapshots
    /// both values at the start so it can detect a change made while a request is running.
    /// </summary>
    private string _metricNode = "main";
    private string _metricRange = "24h";
    /// <summary>
    /// The initial page applies only to a registered PC. For an unregistered one,
    /// ApplyDesktopPageVisibility redirects it to the enrollment page.
    /// </summary>
    private string _selectedPage = ServerStatusPage;

    public MainWindow(DesktopServices services)
    {
        _services = services;
        // InitializeComponent must run first, because every later step touches named XAML
        // elements.
        InitializeComponent();
        // Must precede RenderState, which enables or disables the boxes listed in
        // _enrollmentCodeParts.
        InitializeEnrollmentCodeInputs();
        LogTargetComboBox.ItemsSource = LogTarget.All;
        LogTargetComboBox.SelectedIndex = 0;
        // The lists start from parsed empty payloads, the same ones HandleIdentityRejectionAsync
        // uses to reset them.
        ServerStatusItemsControl.ItemsSource = ManagementModels.ParseServers("{\"nodes\":[]}");
        ServiceStatusItemsControl.ItemsSource = ManagementModels.ParseServices("{\"services\":[]}", "{\"services\":[]}");
        ClearMetricHistory();
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _statusTimer.Tick += StatusTimer_Tick;
        ManagementTabs.SelectionChanged += ManagementTabs_SelectionChanged;
        Loaded += MainWindow_Loaded;
        // Stops the timer when the window closes, so no tick starts a refresh against a closed
        // window.
        Closed += (_, _) => _statusTimer.Stop();
        // Gives the window a consistent state before it is shown. MainWindow_Loaded renders again
        // after reconciling the stored registration.
        RenderState();
    }

    /// <summary>
    /// Builds GroupCount boxes, each preceded by a dash except the first. For a count of three, the
    /// panel holds box, dash, box, dash, box.
    /// </summary>
    private void InitializeEnrollmentCodeInputs()
    {
        for (var part = 0; part < EnrollmentCodeFormat.GroupCount; part++)
        {
            if (part > 0)
            {
                EnrollmentCodePartsPanel.Children.Add(new TextBlock
                {
                    Text = "-",
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = MutedBrush,
                    Margin = new Thickness(2, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // The Number input scope only asks touch keyboards for a numeric layout. The digit
            // filtering itself comes from the PreviewTextInput and paste handlers.
            var scope = new System.Windows.Input.InputScope();
            scope.Names.Add(new System.Windows.Input.InputScopeName(
                System.Windows.Input.InputScopeNameValue.Number));
            var input = new TextBox
            {
                Width = 58,
                MaxLength = EnrollmentCodeFormat.GroupSize,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(5, 8, 5, 8),
                Margin = new Thickness(0),
                Tag = part,
                InputScope = scope
            };
            input.PreviewTextInput += EnrollmentCodePart_PreviewTextInput;
            input.TextChanged += EnrollmentCodePart_TextChanged;
            input.PreviewKeyDown += EnrollmentCodePart_PreviewKeyDown;
            // A pasting handler sees the clipboard content before it is inserted, so it can spread
            // or reject it.
            DataObject.AddPastingHandler(input, EnrollmentCodePart_Pasting);
            _enrollmentCodeParts.Add(input);
            EnrollmentCodePartsPanel.Children.Add(input);
        }
    }

    /// <summary>
    /// Blocks the whole composition if any character falls outside ASCII '0'..'9'. Input such as
    /// "12a", or full-width digits, inserts nothing.
    /// </summary>
    private static void EnrollmentCodePart_PreviewTextInput(object sender,
        System.Windows.Input.TextCompositionEventArgs e)
    {
        e.Handled = e.Text.Any(static character => character is < '0' or > '9');
    }

    /// <summary>
    /// Moves focus forward once a box holds a full group, except in the last box and during
    /// programmatic fills. With a group size of 4, typing the fourth digit in box 0 focuses box 1
    /// and selects its text, so the next digits replace what is there.
    /// </summary>
    private void EnrollmentCodePart_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingEnrollmentCode || sender is not TextBox { Tag: int part } input ||
            input.Text.Length != EnrollmentCodeFormat.GroupSize || part >= _enrollmentCodeParts.Count - 1)
        {
            return;
        }

        _enrollmentCodeParts[part + 1].Focus();
        _enrollmentCodeParts[part + 1].SelectAll();
    }

    /// <summary>
    /// Backspace in an empty box, other than the first, deletes the previous box's last character
    /// and puts the caret at its end. If the previous box holds "123", it becomes "12". Setting
    /// Handled keeps the key from reaching the empty box.
    /// </summary>
    private void EnrollmentCodePart_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Back ||
            sender is not TextBox { Text.Length: 0, Tag: int part } || part == 0)
        {
            return;
        }

        var previous = _enrollmentCodeParts[part - 1];
        if (previous.Text.Length > 0)
        {
            // This shortened text is below the group size, so the TextChanged handler it triggers
            // does not move focus forward again.
            previous.Text = previous.Text[..^1];
        }
        previous.Focus();
        previous.CaretIndex = previous.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// The paste has three outcomes. Non-text data is cancelled. Short all-digit text falls through
    /// to the normal paste into the current box. Anything else is normalized as a whole code and,
    /// if it is valid, spread across all boxes.
    /// </summary>
    private void EnrollmentCodePart_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText) ||
            e.DataObject.GetData(DataFormats.UnicodeText) is not string pastedText)
        {
            e.CancelCommand();
            return;
        }

        // An empty string also passes this test, so pasting it proceeds as an ordinary paste of
        // nothing.
        if (pastedText.Length <= EnrollmentCodeFormat.GroupSize &&
            pastedText.All(static character => character is >= '0' and <= '9'))
        {
            return;
        }

        // The loop below takes GroupSize characters per box from normalized, so it relies on
        // TryNormalize producing GroupCount times GroupSize characters.
        if (!EnrollmentCodeFormat.TryNormalize(pastedText, out var normalized))
        {
            e.CancelCommand();
            return;
        }

        // The flag stops each assignment from triggering the focus jump in TextChanged. The
        // finally block resets it even if a Substring call throws.
        _updatingEnrollmentCode = true;
        try
        {
            for (var index = 0; index < _enrollmentCodeParts.Count; index++)
            {
                _enrollmentCodeParts[index].Text = normalized.Substring(
                    index * EnrollmentCodeFormat.GroupSize, EnrollmentCodeFormat.GroupSize);
            }
        }
        finally
        {
            _updatingEnrollmentCode = false;
        }
        _enrollmentCodeParts[^1].Focus();
        _enrollmentCodeParts[^1].CaretIndex = EnrollmentCodeFormat.GroupSize;
        // Cancelling the default paste after filling the boxes stops the raw clipboard text from
        // also being inserted into the focused box.
        e.CancelCommand();
    }

    /// <summary>
    /// Joins the boxes without separators, so "1234" and "5678" give "12345678". No validation
    /// happens here; StartAsync receives this value as is.
    /// </summary>
    private string EnrollmentCodeValue() =>
        string.Concat(_enrollmentCodeParts.Select(static part => part.Text));

    /// <summary>
    /// Clears under _updatingEnrollmentCode so the emptied boxes do not trigger focus moves.
    /// </summary>
    private void ClearEnrollmentCode()
    {
        _updatingEnrollmentCode = true;
        try
        {
            foreach (var part in _enrollmentCodeParts)
            {
                part.Clear();
            }
        }
        finally
        {
            _updatingEnrollmentCode = false;
        }
    }

    private void OpenNavigationDrawer_Click(object sender, RoutedEventArgs e) => OpenNavigationDrawer();

    private void CloseNavigationDrawer_Click(object sender, RoutedEventArgs e) => CloseNavigationDrawer();

    private void NavigationScrim_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        CloseNavigationDrawer();

    /// <summary>
    /// Escape is consumed only while the drawer is open; otherwise the key passes on unhandled.
    /// </summary>
    private void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Escape || !_navigationDrawerOpen)
        {
            return;
        }
        CloseNavigationDrawer();
        e.Handled = true;
    }

    /// <summary>
    /// The button's string Tag is the page key. Enrollment and device lists are fetched on arrival
    /// because the timer refreshes only the dashboard and metrics. The refresh methods return early
    /// without an identity, so a refused navigation causes no request.
    /// </summary>
    private async void NavigateDrawer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string page })
        {
            return;
        }

        ShowDesktopPage(page);
        CloseNavigationDrawer();
        switch (page)
        {
            case EnrollmentsPage:
                await RefreshEnrollmentsAsync(showErrors: true);
                break;
            case DevicesPage:
                await RefreshDevicesAsync(showErrors: true);
                break;
        }
    }

    /// <summary>
    /// Both elements are made visible before animating, because collapsed elements are not
    /// rendered. The drawer slides in from its own width plus 10 to the left: a width of 280
    /// animates X from -290 to 0.
    /// </summary>
    private void OpenNavigationDrawer()
    {
        if (_navigationDrawerOpen)
        {
            return;
        }

        _navigationDrawerOpen = true;
        NavigationScrim.Visibility = Visibility.Visible;
        NavigationDrawer.Visibility = Visibility.Visible;
        NavigationScrim.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, DrawerAnimationDuration));
        NavigationDrawerTransform.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-NavigationDrawer.Width - 10, 0, DrawerAnimationDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        NavigationDrawer.Focus();
    }

    /// <summary>
    /// The flag is cleared first. Each Completed handler collapses its element only if the drawer
    /// is still closed, so reopening it within the 180 ms close does not end with a hidden drawer.
    /// BeginAnimation on the same property replaces any running animation.
    /// </summary>
    private void CloseNavigationDrawer()
    {
        if (!_navigationDrawerOpen)
        {
            return;
        }

        _navigationDrawerOpen = false;
        var translation = new DoubleAnimation(0, -NavigationDrawer.Width - 10,
            DrawerAnimationDuration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        translation.Completed += (_, _) =>
        {
            if (!_navigationDrawerOpen)
            {
                NavigationDrawer.Visibility = Visibility.Collapsed;
            }
        };
        NavigationDrawerTransform.BeginAnimation(TranslateTransform.XProperty, translation);

        var opacity = new DoubleAnimation(1, 0, DrawerAnimationDuration);
        opacity.Completed += (_, _) =>
        {
            if (!_navigationDrawerOpen)
            {
                NavigationScrim.Visibility = Visibility.Collapsed;
            }
        };
        NavigationScrim.BeginAnimation(UIElement.OpacityProperty, opacity);
    }

    /// <summary>
    /// Without an active identity, only the device status and enrollment pages can be chosen. Other
    /// requests are ignored with no message and leave _selectedPage unchanged.
    /// </summary>
    private void ShowDesktopPage(string page)
    {
        var registered = _services.State.Load().ActiveIdentity is not null;
        if (!registered && page is not DeviceStatusPage and not DeviceEnrollmentPage)
        {
            return;
        }

        _selectedPage = page;
        ApplyDesktopPageVisibility(registered);
        MainScrollViewer.ScrollToTop();
    }

    /// <summary>
    /// First normalizes _selectedPage: a registered PC cannot stay on the enrollment page, and an
    /// unregistered one is sent to enrollment unless it is on device status. The visibility of
    /// every card then follows from the normalized page. ManagementPanel is visible whenever the PC
    /// is registered, while its inner cards are switched individually.
    /// </summary>
    private void ApplyDesktopPageVisibility(bool registered)
    {
        if (registered && _selectedPage == DeviceEnrollmentPage)
        {
            _selectedPage = ServerStatusPage;
        }
        else if (!registered && _selectedPage != DeviceStatusPage)
        {
            _selectedPage = DeviceEnrollmentPage;
        }

        DeviceStatusCard.Visibility = _selectedPage == DeviceStatusPage
            ? Visibility.Visible
            : Visibility.Collapsed;
        EnrollmentPanel.Visibility = !registered && _selectedPage == DeviceEnrollmentPage
            ? Visibility.Visible
            : Visibility.Collapsed;
        ManagementPanel.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
        DashboardCard.Visibility = registered && _selectedPage == ServerStatusPage
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The or combinators belong to the is pattern, so this reads as registered and the page
        // being one of the five management keys.
        var managementVisible = registered && _selectedPage is ReferencePage or
            PerformancePage or EnrollmentsPage or OperationsPage or DevicesPage;
        ManagementMenuCard.Visibility = managementVisible ? Visibility.Visible : Visibility.Collapsed;
        if (managementVisible)
        {
            var (tab, title) = _selectedPage switch
            {
                PerformancePage => (PerformanceTab, "性能グラフ"),
                EnrollmentsPage => (EnrollmentTab, "登録申請管理"),
                OperationsPage => (OperationsTab, "サーバー操作"),
                DevicesPage => (DeviceTab, "管理端末"),
                _ => (ReferenceTab, "参照")
            };
            // Selecting a different tab raises ManagementTabs_SelectionChanged, which fetches
            // metrics when the performance tab becomes selected. Re-selecting a tab that is
            // already selected raises nothing.
            tab.IsSelected = true;
            ManagementMenuTitleTextBlock.Text = title;
        }
        CurrentPageTitleTextBlock.Text = _selectedPage switch
        {
            DeviceStatusPage => "端末ステータス",
            DeviceEnrollmentPage => "端末登録",
            ServerStatusPage => "サーバー状態",
            PerformancePage => "性能グラフ",
            EnrollmentsPage => "登録申請管理",
            OperationsPage => "サーバー操作",
            DevicesPage => "管理端末",
            _ => "参照"
        };
        // The enrollment entry is hidden once registered, while the management entries stay
        // visible but disabled until then.
        DrawerDeviceEnrollmentButton.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
        foreach (var button in ManagementDrawerButtons())
        {
            button.IsEnabled = registered;
        }
        UpdateDrawerSelection();
    }

    /// <summary>
    /// Highlights only the button whose page equals _selectedPage. FindResource throws if the
    /// TextBrush resource cannot be found.
    /// </summary>
    private void UpdateDrawerSelection()
    {
        foreach (var (button, page) in DrawerButtons())
        {
            var selected = page == _selectedPage;
            button.Background = selected ? PrimaryBackground : Brushes.Transparent;
            button.BorderBrush = selected ? PrimaryBrush : Brushes.Transparent;
            button.Foreground = selected ? PrimaryBrush : (Brush)FindResource("TextBrush");
        }
    }

    /// <summary>
    /// The six drawer entries that need an identity, server status included.
    /// ApplyDesktopPageVisibility enables them only when the PC is registered.
    /// </summary>
    private IEnumerable<Button> ManagementDrawerButtons()
    {
        yield return DrawerServerStatusButton;
        yield return DrawerReferenceButton;
        yield return DrawerPerformanceButton;
        yield return DrawerEnrollmentsButton;
        yield return DrawerOperationsButton;
        yield return DrawerDevicesButton;
    }

    /// <summary>
    /// One pair per page key, eight in all. UpdateDrawerSelection compares each key with
    /// _selectedPage.
    /// </summary>
    private IEnumerable<(Button Button, string Page)> DrawerButtons()
    {
        yield return (DrawerDeviceStatusButton, DeviceStatusPage);
        yield return (DrawerDeviceEnrollmentButton, DeviceEnrollmentPage);
        yield return (DrawerServerStatusButton, ServerStatusPage);
        yield return (DrawerReferenceButton, ReferencePage);
        yield return (DrawerPerformanceButton, PerformancePage);
        yield return (DrawerEnrollmentsButton, EnrollmentsPage);
        yield return (DrawerOperationsButton, OperationsPage);
        yield return (DrawerDevicesButton, DevicesPage);
    }

    /// <summary>
    /// Startup order: reconcile the stored registration, render, then run the update check without
    /// force, so an up-to-date result or a failure stays silent. Unregistered PCs stop there.
    /// Otherwise the renewal task is registered and a due renewal is run, the lists are refreshed,
    /// and the timer starts only if the identity survived those steps.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _services.Enrollment.ReconcileRegisteredState();
        RenderState();
        await CheckForUpdatesAsync(force: false);
        if (_services.State.Load().ActiveIdentity is null)
        {
            return;
        }

        SetBusy(true);
        string? taskWarning = null;
        try
        {
            await _services.RenewalTask.RegisterAsync();
        }
        catch (Exception error)
        {
            // The warning is kept rather than shown at once, because the renewal outcome below
            // writes StatusTextBlock and would overwrite it.
            taskWarning = "自動更新タスクを登録できませんでした。" + SafeError.Message(error);
        }
        try
        {
            var outcome = await _services.Renewal.RunIfDueAsync();
            if (outcome == RenewalOutcome.Completed)
            {
                StatusTextBlock.Text = "管理端末証明書を自動更新しました。";
                // preserveMessage keeps the renewal message that was just written instead of the
                // default registered text.
                RenderState(preserveMessage: true);
            }
            if (taskWarning is not null)
            {
                StatusTextBlock.Text = "注意: " + taskWarning;
            }
        }
        catch (Exception error)
        {
            if (await HandleIdentityRejectionAsync(error))
            {
                // The finally block still runs SetBusy(false) before this return, and the
                // refreshes below are skipped because the identity has been cleared.
                return;
            }
            StatusTextBlock.Text = "証明書の自動更新確認に失敗しました。" + SafeError.Message(error);
            if (taskWarning is not null)
            {
                StatusTextBlock.Text += "\n注意: " + taskWarning;
            }
        }
        finally
        {
            SetBusy(false);
        }
        await RefreshDashboardAsync(showErrors: true);
        await RefreshEnrollmentsAsync(showErrors: false);
        await RefreshDevicesAsync(showErrors: false);
        if (_services.State.Load().ActiveIdentity is not null)
        {
            _statusTimer.Start();
        }
    }

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e) =>
        await CheckForUpdatesAsync(force: true);

    /// <summary>
    /// force separates a button click from the startup check. Only a forced check reports an
    /// up-to-date result or an error, and a Skipped result is silent in both cases. The button
    /// stays disabled until the check ends, so checks cannot overlap.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool force)
    {
        CheckForUpdatesButton.IsEnabled = false;
        try
        {
            var result = await _services.Updates.CheckAsync(force);
            if (result.State == UpdateCheckState.Skipped)
            {
                return;
            }
            if (result.State == UpdateCheckState.UpToDate)
            {
                if (force)
                {
                    StatusTextBlock.Text = "Windows版は最新です。";
                }
                return;
            }
            // A result that is neither Skipped nor UpToDate but has no manifest is turned into an
            // exception, so it takes the same error path as a failed check.
            var manifest = result.Manifest ??
                throw new InvalidDataException("更新情報がありません。");
            var message = $"NorvoLio Desktop {manifest.VersionName}を" +
                "ダウンロードして更新しますか？";
            if (!string.IsNullOrWhiteSpace(manifest.ReleaseNotes))
            {
                message += "\n\n更新内容:\n" + manifest.ReleaseNotes;
            }
            if (MessageBox.Show(message,
                    "Windows版の更新", MessageBoxButton.YesNo, MessageBoxImage.Information) !=
                MessageBoxResult.Yes)
            {
                StatusTextBlock.Text = "Windows版の更新を保留しました。";
                return;
            }
            StatusTextBlock.Text = "署名済み更新を確認しています。" +
                "完了後にアプリを再起動します。";
            // Shutdown runs only after LaunchUpdateAsync completes; if it throws, the catch
            // reports the failure only for a forced check, and the app keeps running.
            await _services.Updates.LaunchUpdateAsync(manifest);
            Application.Current.Shutdown();
        }
        catch (Exception error)
        {
            if (force)
            {
                StatusTextBlock.Text = "Windows版の更新確認に失敗しました。" +
                    SafeError.Message(error);
            }
        }
        finally
        {
            CheckForUpdatesButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// With a pending Draft, the stored request is retried and the name and code boxes are ignored;
    /// RenderState disables them while anything is pending. Otherwise a new request starts from the
    /// boxes.
    /// </summary>
    private async void StartEnrollment_Click(object sender, RoutedEventArgs e) =>
        await RunEnrollmentAsync(async () => _services.Enrollment.PendingContext()?.Phase ==
            EnrollmentPendingPhase.Draft
                ? await _services.Enrollment.RetryAsync()
                : await _services.Enrollment.StartAsync(
                    DisplayNameTextBox.Text,
                    EnrollmentCodeValue()));

    private async void PollEnrollment_Click(object sender, RoutedEventArgs e) =>
        await RunEnrollmentAsync(_services.Enrollment.PollAsync);

    /// <summary>
    /// Runs synchronously. Its errors are shown directly and do not go through
    /// HandleIdentityRejectionAsync.
    /// </summary>
    private void DiscardEnrollment_Click(object sender, RoutedEventArgs e)
    {
        if (!Confirm("未完了の申請を破棄しますか？",
                "申請用のWindows保護鍵と保存済み登録資格情報を削除します。"))
        {
            return;
        }
        try
        {
            _services.Enrollment.DiscardPending();
            StatusTextBlock.Text = "未完了の登録申請を破棄しました。";
            RenderState(preserveMessage: true);
        }
        catch (Exception error)
        {
            StatusTextBlock.Text = "エラー: " + SafeError.Message(error);
        }
    }

    private async void RefreshNodes_Click(object sender, RoutedEventArgs e) =>
        await RefreshDashboardAsync(showErrors: true);

    private async void RefreshMetrics_Click(object sender, RoutedEventArgs e) =>
        await RefreshMetricsAsync(showErrors: true);

    /// <summary>
    /// Only "main" and "vpn" are accepted, so _metricNode never holds another value. Clicking a
    /// ToggleButton flips its own IsChecked, and UpdateMetricHeading resets every button to match
    /// the state, so clicking the active button leaves it checked.
    /// </summary>
    private async void MetricNode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string value } &&
            value is "main" or "vpn")
        {
            _metricNode = value;
            UpdateMetricHeading();
            await RefreshMetricsAsync(showErrors: true);
        }
    }

    /// <summary>
    /// Only the five ranges named in UpdateMetricHeading are accepted, and the buttons are
    /// re-synced there in the same way.
    /// </summary>
    private async void MetricRange_Click(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton { Tag: string value } &&
            value is "1h" or "24h" or "7d" or "30d" or "1y")
        {
            _metricRange = value;
            UpdateMetricHeading();
            await RefreshMetricsAsync(showErrors: true);
        }
    }

    /// <summary>
    /// SelectionChanged bubbles up from nested selectors such as combo boxes, so the e.Source check
    /// limits this handler to the TabControl's own tab changes.
    /// </summary>
    private async void ManagementTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, ManagementTabs) && PerformanceTab.IsSelected)
        {
            await RefreshMetricsAsync(showErrors: true);
        }
    }

    private async void Nodes_Click(object sender, RoutedEventArgs e) =>
        await RunControlAsync("サーバー状態", _services.Control.NodesAsync);

    private async void MainServices_Click(object sender, RoutedEventArgs e) =>
        await RunControlAsync("MAINサービス状態", _services.Control.MainServicesAsync);

    private async void VpnServices_Click(object sender, RoutedEventArgs e) =>
        await RunControlAsync("VPNサービス状態", _services.Control.VpnServicesAsync);

    private async void Enrollments_Click(object sender, RoutedEventArgs e)
    {
        ShowDesktopPage(EnrollmentsPage);
        await RefreshEnrollmentsAsync(showErrors: true);
    }

    private async void Devices_Click(object sender, RoutedEventArgs e)
    {
        ShowDesktopPage(DevicesPage);
        await RefreshDevicesAsync(showErrors: true);
    }

    private async void Audit_Click(object sender, RoutedEventArgs e) =>
        await RunControlAsync("Audit一覧", _services.Control.AuditAsync);

    /// <summary>
    /// The selected item is read back as a LogTarget; with nothing selected, no request is sent.
    /// </summary>
    private async void Logs_Click(object sender, RoutedEventArgs e)
    {
        if (LogTargetComboBox.SelectedItem is not LogTarget target)
        {
            StatusTextBlock.Text = "ログ対象を選択してください。";
            return;
        }

        await RunControlAsync(target.Label + " ログ",
            () => _services.Control.LogsAsync(target.Node, target.Service));
    }

    private async void IssueEnrollmentCode_Click(object sender, RoutedEventArgs e)
    {
        if (Confirm("登録コードを発行しますか？", "10分間有効な1回限りの登録コードを発行します。"))
        {
            await RunControlAsync("登録コード", _services.Control.CreateEnrollmentCodeAsync);
        }
    }

    /// <summary>
    /// Approval can add a managed device, so both lists reload; denial reloads only enrollments.
    /// RunControlAsync handles its own errors, so these reloads run even when the decision call
    /// fails.
    /// </summary>
    private async void ApproveEnrollmentItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string enrollmentId } &&
            Confirm("登録申請を承認しますか？", "申請ID: " + enrollmentId + "\n管理端末証明書を発行します。"))
        {
            await RunControlAsync("登録申請の承認結果",
                () => _services.Control.DecideEnrollmentAsync(enrollmentId, true));
            await RefreshEnrollmentsAsync(showErrors: false);
            await RefreshDevicesAsync(showErrors: false);
        }
    }

    private async void DenyEnrollmentItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string enrollmentId } &&
            Confirm("登録申請を拒否しますか？", "申請ID: " + enrollmentId + "\nこの申請は再利用できなくなります。"))
        {
            await RunControlAsync("登録申請の拒否結果",
                () => _services.Control.DecideEnrollmentAsync(enrollmentId, false));
            await RefreshEnrollmentsAsync(showErrors: false);
        }
    }

    /// <summary>
    /// The button Tag carries a ServiceActionView. The "ddns-update" special action is routed to
    /// the DDNS call; otherwise a non-null Action is run. Both paths reload the dashboard
    /// afterwards so the cards reflect the change.
    /// </summary>
    private async void ServiceCardAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: ServiceActionView action })
        {
            return;
        }

        if (action.SpecialAction == "ddns-update")
        {
            if (Confirm("DDNSを更新しますか？", "MAINのDDNS更新処理を実行します。"))
            {
                await RunControlAsync("DDNS更新結果", _services.Control.UpdateDdnsAsync);
                await RefreshDashboardAsync(showErrors: false);
            }

            return;
        }

        if (action.Action is { } serviceAction &&
            Confirm("サービス操作を実行しますか？", "対象: " + serviceAction.Label))
        {
            await RunControlAsync("サービス操作結果",
                () => _services.Control.RunServiceActionAsync(serviceAction));
            await RefreshDashboardAsync(showErrors: false);
        }
    }

    private async void UpdateDdns_Click(object sender, RoutedEventArgs e)
    {
        if (Confirm("DDNSを更新しますか？", "MAINのDDNS更新処理を実行します。"))
        {
            await RunControlAsync("DDNS更新結果", _services.Control.UpdateDdnsAsync);
        }
    }

    private async void WakeVpn_Click(object sender, RoutedEventArgs e)
    {
        if (Confirm("VPNサーバーを起動しますか？", "固定済みのVPN WOL対象へmagic packetを送信します。"))
        {
            await RunControlAsync("Wake-on-LAN結果", _services.Control.WakeVpnAsync);
        }
    }

    private async void RebootMain_Click(object sender, RoutedEventArgs e)
    {
        if (Confirm("MAINを再起動しますか？", "管理APIを含むMAINホストが一時的に停止します。"))
        {
            await RunControlAsync("MAIN再起動結果", _services.Control.RebootMainAsync);
        }
    }

    private async void RebootVpn_Click(object sender, RoutedEventArgs e)
    {
        if (Confirm("VPNを再起動しますか？", "VPNホストとVPN接続が一時的に停止します。"))
        {
            await RunControlAsync("VPN再起動結果", _services.Control.RebootVpnAsync);
        }
    }

    /// <summary>
    /// PendingMutation is the same record that RenderState lists as an operation with an unknown
    /// response. Nothing is sent to the server here; only the local record is dropped, after
    /// confirmation.
    /// </summary>
    private void DiscardPendingMutation_Click(object sender, RoutedEventArgs e)
    {
        var mutation = _services.Control.PendingMutation();
        if (mutation is null)
        {
            StatusTextBlock.Text = "応答不明の操作はありません。";
            return;
        }
        if (!Confirm("保留中の再送情報を破棄しますか？",
                "対象: " + mutation.Path +
                "\n先にAuditと対象状態を確認してください。" +
                "破棄後の再操作は別操作として扱われます。"))
        {
            return;
        }
        _services.Control.DiscardPendingMutation();
        StatusTextBlock.Text = "保留中の再送情報を破棄しました。";
        RenderState(preserveMessage: true);
    }

    private async void RevokeDeviceItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string deviceId } &&
            Confirm("管理端末を失効しますか？",
                "端末ID: " + deviceId +
                "\n対象端末の証明書は管理APIへ接続できなくなります。" +
                "最後の有効端末はサーバーが拒否します。"))
        {
            await RunControlAsync("管理端末の失効結果",
                () => _services.Control.RevokeDeviceAsync(deviceId));
            await RefreshDevicesAsync(showErrors: false);
        }
    }

    private async void RefreshEnrollments_Click(object sender, RoutedEventArgs e) =>
        await RefreshEnrollmentsAsync(showErrors: true);

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) =>
        await RefreshDevicesAsync(showErrors: true);

    /// <summary>
    /// The operation ID text box value is passed as typed.
    /// </summary>
    private async void Operation_Click(object sender, RoutedEventArgs e) =>
        await RunControlAsync("操作状態",
            () => _services.Control.OperationAsync(OperationIdTextBox.Text));

    /// <summary>
    /// Every successful call clears the code boxes, whatever the resulting state. Only a
    /// "COMPLETED" state registers the renewal task, appending any failure as a note, then reloads
    /// the lists and starts the timer. On error, RenderState runs because the call may have changed
    /// the pending state.
    /// </summary>
    private async Task RunEnrollmentAsync(Func<Task<EnrollmentResult>> action)
    {
        SetBusy(true);
        try
        {
            var result = await action();
            ClearEnrollmentCode();
            StatusTextBlock.Text = result.Message;
            RenderState(preserveMessage: true);
            if (result.State == "COMPLETED")
            {
                try
                {
                    await _services.RenewalTask.RegisterAsync();
                }
                catch (Exception error)
                {
                    StatusTextBlock.Text += "\n注意: 自動更新タスクを登録できませんでした。" +
                        SafeError.Message(error);
                }
                await RefreshDashboardAsync(showErrors: false);
                await RefreshEnrollmentsAsync(showErrors: false);
                await RefreshDevicesAsync(showErrors: false);
                if (_services.State.Load().ActiveIdentity is not null)
                {
                    _statusTimer.Start();
                }
            }
        }
        catch (Exception error)
        {
            if (!await HandleIdentityRejectionAsync(error))
            {
                StatusTextBlock.Text = "エラー: " + SafeError.Message(error);
            }
            RenderState(preserveMessage: true);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The reply is formatted by HumanReadableJsonFormatter and shown in a modal ResultWindow.
    /// ShowDialog blocks here until that window closes, so the panels stay disabled until then.
    /// RenderState preserves the message and refreshes the controls and visibility.
    /// </summary>
    private async Task RunControlAsync(string title, Func<Task<string>> action)
    {
        SetBusy(true);
        try
        {
            var json = await action();
            StatusTextBlock.Text = "処理が完了しました。";
            ShowResult(title, HumanReadableJsonFormatter.Format(json));
            RenderState(preserveMessage: true);
        }
        catch (Exception error)
        {
            if (!await HandleIdentityRejectionAsync(error))
            {
                StatusTextBlock.Text = "エラー: " + SafeError.Message(error);
            }
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// The dashboard is awaited before metrics, so this tick's own dashboard flag is cleared by the
    /// time the metrics refresh checks it. A manual refresh still running at that point makes the
    /// metrics request be skipped.
    /// </summary>
    private async void StatusTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshDashboardAsync(showErrors: false);
        if (PerformanceTab.IsSelected)
        {
            await RefreshMetricsAsync(showErrors: false);
        }
    }

    /// <summary>
    /// Skips the call while either refresh runs or no identity exists. The three requests start
    /// together. If any fails, WhenAll throws, nothing is replaced and the previous lists stay on
    /// screen. Awaiting the finished tasks again only reads their results.
    /// </summary>
    private async Task RefreshDashboardAsync(bool showErrors)
    {
        if (_dashboardRefreshInProgress || _metricsRefreshInProgress ||
            _services.State.Load().ActiveIdentity is null)
        {
            return;
        }

        _dashboardRefreshInProgress = true;
        try
        {
            var nodesTask = _services.Control.NodesAsync();
            var mainTask = _services.Control.MainServicesAsync();
            var vpnTask = _services.Control.VpnServicesAsync();
            await Task.WhenAll(nodesTask, mainTask, vpnTask);
            ServerStatusItemsControl.ItemsSource =
                ManagementModels.ParseServers(await nodesTask);
            ServiceStatusItemsControl.ItemsSource =
                ManagementModels.ParseServices(await mainTask, await vpnTask);
            LastStatusRefreshTextBlock.Text =
                $"最終更新: {DateTime.Now:yyyy/MM/dd HH:mm:ss}（1分ごとに自動更新）";
        }
        catch (Exception error)
        {
            if (!await HandleIdentityRejectionAsync(error))
            {
                LastStatusRefreshTextBlock.Text = $"更新失敗: {DateTime.Now:HH:mm:ss}";
                if (showErrors)
                {
                    StatusTextBlock.Text = "状態更新エラー: " + SafeError.Message(error);
                }
            }
        }
        finally
        {
            _dashboardRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Snapshots the selection, fetches it, checks the reply, and draws it only if the selection is
    /// unchanged. If the user picks 7d while a 24h request runs, the click's own call returns at
    /// once because of the flag. The 24h reply is not drawn, and the re-check after the finally
    /// block fetches 7d.
    /// </summary>
    private async Task RefreshMetricsAsync(bool showErrors)
    {
        if (_metricsRefreshInProgress || _dashboardRefreshInProgress ||
            _services.State.Load().ActiveIdentity is null)
        {
            return;
        }

        _metricsRefreshInProgress = true;
        var node = _metricNode;
        var range = _metricRange;
        MetricRefreshTextBlock.Text = "性能履歴を更新しています。";
        try
        {
            var history = MetricHistoryModels.Parse(
                await _services.Control.MetricsAsync(node, range));
            // The reply is compared with the request. If the selection changed meanwhile, the
            // reply is not drawn under the new heading; the new selection is fetched below.
            if (history.Node != node || history.Range != range)
            {
                throw new InvalidDataException("要求と異なる性能履歴が返されました。");
            }
            if (node == _metricNode && range == _metricRange)
            {
                RenderMetricHistory(history);
                MetricRefreshTextBlock.Text =
                    $"最終更新: {DateTime.Now:yyyy/MM/dd HH:mm:ss}（1分ごとに自動更新）";
            }
        }
        catch (Exception error)
        {
            if (!await HandleIdentityRejectionAsync(error))
            {
                // A 404 ApiException gets its own message; any other failure shows the general
                // message with the error text.
                MetricRefreshTextBlock.Text = error is ApiException { StatusCode: 404 }
                    ? "履歴機能はサーバー更新後に利用できます。"
                    : "性能履歴を取得できませんでした。" + SafeError.Message(error);
                if (showErrors)
                {
                    StatusTextBlock.Text = MetricRefreshTextBlock.Text;
                }
            }
        }
        finally
        {
            _metricsRefreshInProgress = false;
        }
        // Runs after the flag is cleared, even after a failure, so a selection changed during the
        // request is always fetched.
        if (node != _metricNode || range != _metricRange)
        {
            await RefreshMetricsAsync(showErrors);
        }
    }

    /// <summary>
    /// Each metric gets a summary line and a chart of minimum, average and maximum per bucket. The
    /// three percentage charts use the 0 to 100 scale, while temperature does not.
    /// </summary>
    private void RenderMetricHistory(MetricHistoryView history)
    {
        CpuMetricSummaryTextBlock.Text = Summary(history.CpuUsage, "%");
        TemperatureMetricSummaryTextBlock.Text = Summary(history.CpuTemperature, "℃");
        MemoryMetricSummaryTextBlock.Text = Summary(history.MemoryUsage, "%");
        DiskMetricSummaryTextBlock.Text = Summary(history.DiskUsage, "%");
        CpuMetricChart.SetSeries(Points(history.Samples, static item => item.CpuUsage), "%",
            normalizeToHundred: true);
        TemperatureMetricChart.SetSeries(Points(history.Samples, static item => item.CpuTemperature),
            "℃", normalizeToHundred: false);
        MemoryMetricChart.SetSeries(Points(history.Samples, static item => item.MemoryUsage),
            "%", normalizeToHundred: true);
        DiskMetricChart.SetSeries(Points(history.Samples, static item => item.DiskUsage), "%",
            normalizeToHundred: true);
        UpdateMetricHeading();
    }

    /// <summary>
    /// Summary(null) yields the placeholder line, and the empty series leave each chart with
    /// nothing to plot.
    /// </summary>
    private void ClearMetricHistory()
    {
        CpuMetricSummaryTextBlock.Text = Summary(null, "%");
        TemperatureMetricSummaryTextBlock.Text = Summary(null, "℃");
        MemoryMetricSummaryTextBlock.Text = Summary(null, "%");
        DiskMetricSummaryTextBlock.Text = Summary(null, "%");
        CpuMetricChart.SetSeries([], "%", normalizeToHundred: true);
        TemperatureMetricChart.SetSeries([], "℃", normalizeToHundred: false);
        MemoryMetricChart.SetSeries([], "%", normalizeToHundred: true);
        DiskMetricChart.SetSeries([], "%", normalizeToHundred: true);
        UpdateMetricHeading();
    }

    /// <summary>
    /// Rebuilds the heading and re-syncs all seven toggle buttons with the stored selection. The
    /// switch's default arm shows an unknown range as the raw string.
    /// </summary>
    private void UpdateMetricHeading()
    {
        var node = _metricNode == "main" ? "MAINサーバー" : "VPNサーバー";
        var range = _metricRange switch
        {
            "1h" => "1時間",
            "24h" => "24時間",
            "7d" => "7日",
            "30d" => "30日",
            "1y" => "1年",
            _ => _metricRange
        };
        MetricHeadingTextBlock.Text = node + " / " + range;
        MetricMainButton.IsChecked = _metricNode == "main";
        MetricVpnButton.IsChecked = _metricNode == "vpn";
        Metric1HourButton.IsChecked = _metricRange == "1h";
        Metric24HoursButton.IsChecked = _metricRange == "24h";
        Metric7DaysButton.IsChecked = _metricRange == "7d";
        Metric30DaysButton.IsChecked = _metricRange == "30d";
        Metric1YearButton.IsChecked = _metricRange == "1y";
    }

    /// <summary>
    /// A missing statistic, as during clearing, gives the placeholder with a dash for each value.
    /// </summary>
    private static string Summary(MetricStatisticsView? value, string unit) =>
        value?.Format(unit) ?? "現在 — / 最小 — / 平均 — / 最大 —";

    /// <summary>
    /// Keeps one point per bucket even when the selected metric is missing from it, with all three
    /// values null, so every chart receives the same timestamps.
    /// </summary>
    private static IReadOnlyList<MetricChartPoint> Points(
        IReadOnlyList<MetricBucketView> samples,
        Func<MetricBucketView, MetricStatisticsView?> selector) =>
        samples.Select(item =>
        {
            var value = selector(item);
            return new MetricChartPoint(item.Timestamp,
                value?.Minimum, value?.Average, value?.Maximum);
        }).ToArray();

    /// <summary>
    /// Splits items by IsArchived. The archived expander is hidden when empty and collapsed again
    /// on every refresh. The empty message tells apart no requests at all from only archived ones.
    /// </summary>
    private async Task RefreshEnrollmentsAsync(bool showErrors)
    {
        if (_services.State.Load().ActiveIdentity is null)
        {
            return;
        }

        try
        {
            var items = ManagementModels.ParseEnrollments(await _services.Control.EnrollmentsAsync());
            var activeItems = items.Where(static item => !item.IsArchived).ToArray();
            var archivedItems = items.Where(static item => item.IsArchived).ToArray();
            EnrollmentItemsControl.ItemsSource = activeItems;
            ArchivedEnrollmentItemsControl.ItemsSource = archivedItems;
            ArchivedEnrollmentsExpander.Header = $"完了・終了済み（{archivedItems.Length}件）";
            ArchivedEnrollmentsExpander.Visibility = archivedItems.Length == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            ArchivedEnrollmentsExpander.IsExpanded = false;
            EnrollmentEmptyTextBlock.Visibility = activeItems.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            EnrollmentEmptyTextBlock.Text = items.Count == 0
                ? "登録申請はありません。"
                : activeItems.Length == 0
                    ? "対応中の登録申請はありません。"
                    : string.Empty;
        }
        catch (Exception error)
        {
            // The identity check also skips the error display when the identity is already gone.
            // On failure, the archived list is emptied, while the active list keeps its previous
            // items under the error text.
            if (!await HandleIdentityRejectionAsync(error) &&
                _services.State.Load().ActiveIdentity is not null)
            {
                EnrollmentEmptyTextBlock.Visibility = Visibility.Visible;
                EnrollmentEmptyTextBlock.Text = "登録申請を取得できませんでした。" +
                    SafeError.Message(error);
                ArchivedEnrollmentItemsControl.ItemsSource = Array.Empty<EnrollmentListItem>();
                ArchivedEnrollmentsExpander.Visibility = Visibility.Collapsed;
                if (showErrors)
                {
                    StatusTextBlock.Text = EnrollmentEmptyTextBlock.Text;
                }
            }
        }
    }

    /// <summary>
    /// Follows the same pattern as RefreshEnrollmentsAsync: revoked devices go to the collapsed
    /// archived expander, and the empty message tells apart no devices from only revoked ones.
    /// </summary>
    private async Task RefreshDevicesAsync(bool showErrors)
    {
        if (_services.State.Load().ActiveIdentity is null)
        {
            return;
        }

        try
        {
            var items = ManagementModels.ParseDevices(await _services.Control.DevicesAsync());
            var activeItems = items.Where(item => !item.IsArchived).ToArray();
            var archivedItems = items.Where(item => item.IsArchived).ToArray();
            DeviceItemsControl.ItemsSource = activeItems;
            ArchivedDeviceItemsControl.ItemsSource = archivedItems;
            ArchivedDevicesExpander.Header = $"失効済み（{archivedItems.Length}件）";
            ArchivedDevicesExpander.Visibility = archivedItems.Length == 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            ArchivedDevicesExpander.IsExpanded = false;
            DeviceEmptyTextBlock.Visibility = activeItems.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            DeviceEmptyTextBlock.Text = items.Count == 0
                ? "管理端末はありません。"
                : activeItems.Length == 0
                    ? "有効または失効処理中の管理端末はありません。"
                    : string.Empty;
        }
        catch (Exception error)
        {
            if (!await HandleIdentityRejectionAsync(error) &&
                _services.State.Load().ActiveIdentity is not null)
            {
                DeviceEmptyTextBlock.Visibility = Visibility.Visible;
                DeviceEmptyTextBlock.Text = "管理端末を取得できませんでした。" +
                    SafeError.Message(error);
                ArchivedDeviceItemsControl.ItemsSource = Array.Empty<DeviceListItem>();
                ArchivedDevicesExpander.Visibility = Visibility.Collapsed;
                if (showErrors)
                {
                    StatusTextBlock.Text = DeviceEmptyTextBlock.Text;
                }
            }
        }
    }

    /// <summary>
    /// Returns false unless the control service confirms that the error is a rejection of this
    /// device's identity, leaving the caller to show its own message. When confirmed, it stops the
    /// timer, clears the local identity, resets every list and chart as the constructor does, and
    /// re-renders. Returning true tells callers to skip their own message.
    /// </summary>
    private async Task<bool> HandleIdentityRejectionAsync(Exception error)
    {
        if (!await _services.Control.IsRejectedIdentityConfirmedAsync(error))
        {
            return false;
        }

        _statusTimer.Stop();
        string? cleanupWarning = null;
        try
        {
            // A failure here does not stop the reset; it is only appended as a warning to the
            // final status message.
            _services.RejectedIdentity.Clear();
        }
        catch (Exception cleanupError)
        {
            cleanupWarning = "\n注意: ローカル証明書の削除を完了できませんでした。" +
                SafeError.Message(cleanupError);
        }
        ServerStatusItemsControl.ItemsSource = ManagementModels.ParseServers("{\"nodes\":[]}");
        ServiceStatusItemsControl.ItemsSource =
            ManagementModels.ParseServices("{\"services\":[]}", "{\"services\":[]}");
        ClearMetricHistory();
        MetricRefreshTextBlock.Text = "性能履歴を取得していません";
        EnrollmentItemsControl.ItemsSource = Array.Empty<EnrollmentListItem>();
        ArchivedEnrollmentItemsControl.ItemsSource = Array.Empty<EnrollmentListItem>();
        ArchivedEnrollmentsExpander.Visibility = Visibility.Collapsed;
        DeviceItemsControl.ItemsSource = Array.Empty<DeviceListItem>();
        ArchivedDeviceItemsControl.ItemsSource = Array.Empty<DeviceListItem>();
        ArchivedDevicesExpander.Visibility = Visibility.Collapsed;
        StatusTextBlock.Text = "管理端末証明書が失効または期限切れになりました。" +
            "再登録してください。" + cleanupWarning;
        // With the identity gone, RenderState shows the unregistered badge and
        // ApplyDesktopPageVisibility moves the view to the enrollment page.
        RenderState(preserveMessage: true);
        return true;
    }

    /// <summary>
    /// Everything is derived from the stored state and the pending enrollment; preserveMessage
    /// leaves StatusTextBlock untouched. A Draft pending turns the start button into a resend,
    /// Session enables polling, and any pending request disables the input boxes. For the badge,
    /// registered takes precedence over pending.
    /// </summary>
    private void RenderState(bool preserveMessage = false)
    {
        var state = _services.State.Load();
        var pending = _services.Enrollment.PendingContext();
        var registered = state.ActiveIdentity is not null;

        StartEnrollmentButton.Content = pending?.Phase == EnrollmentPendingPhase.Draft
            ? "登録を再送"
            : "登録を開始";
        PollEnrollmentButton.IsEnabled = pending?.Phase == EnrollmentPendingPhase.Session;
        DiscardEnrollmentButton.IsEnabled = pending is not null;
        var enrollmentInputsEnabled = pending is null;
        DisplayNameTextBox.IsEnabled = enrollmentInputsEnabled;
        foreach (var part in _enrollmentCodeParts)
        {
            part.IsEnabled = enrollmentInputsEnabled;
        }

        if (registered)
        {
            SetBadge("登録済み", SuccessBrush, SuccessBackground);
            if (!preserveMessage)
            {
                var identity = state.ActiveIdentity!;
                var protection = identity.Key.HardwareBacked ? "TPM保護鍵" : "Windows保護鍵";
                // The pending mutation is mentioned only in this default message, so calls with
                // preserveMessage do not show it.
                var pendingMutation = _services.Control.PendingMutation();
                var mutationNotice = pendingMutation is null
                    ? string.Empty
                    : "\n応答不明の操作: " + pendingMutation.Path +
                        "\n同じ操作は同じ識別子で安全に再送されます。";
                StatusTextBlock.Text = $"登録済み\n管理端末証明書の有効期限: {identity.NotAfter.ToLocalTime():yyyy/MM/dd HH:mm:ss}\n鍵保護: {protection}" + mutationNotice;
            }
        }
        else if (pending is not null)
        {
            SetBadge("承認待ち", WarningBrush, WarningBackground);
            // Fills the disabled name box with the name of the pending request.
            DisplayNameTextBox.Text = pending.DisplayName;
            if (!preserveMessage)
            {
                StatusTextBlock.Text = _services.Enrollment.PendingState() ?? "登録処理中";
            }
        }
        else
        {
            SetBadge("未登録", MutedBrush, MutedBackground);
            if (!preserveMessage)
            {
                StatusTextBlock.Text = "端末名と登録コードを入力して、このPCを登録してください。";
            }
        }

        DrawerStatusTextBlock.Text = registered
            ? $"証明書有効期限: {state.ActiveIdentity!.NotAfter.ToLocalTime():yyyy/MM/dd HH:mm}"
            : pending is null ? "この端末はまだ登録されていません" : "登録申請の承認を待っています";
        ApplyDesktopPageVisibility(registered);
    }

    /// <summary>
    /// Disables both panels while a call runs. Clearing busy goes through RenderState, which
    /// replaces the busy badge while preserving the message. Calls are not counted, so the first
    /// SetBusy(false) re-enables the panels.
    /// </summary>
    private void SetBusy(bool busy)
    {
        EnrollmentPanel.IsEnabled = !busy;
        ManagementPanel.IsEnabled = !busy;
        if (busy)
        {
            SetBadge("通信中", PrimaryBrush, PrimaryBackground);
        }
        else
        {
            RenderState(preserveMessage: true);
        }
    }

    /// <summary>
    /// The header badge and the drawer badge always show the same text and colours, and each border
    /// uses the foreground brush.
    /// </summary>
    private void SetBadge(string text, Brush foreground, Brush background)
    {
        StatusBadgeTextBlock.Text = text;
        StatusBadgeTextBlock.Foreground = foreground;
        StatusBadgeBorder.Background = background;
        StatusBadgeBorder.BorderBrush = foreground;
        DrawerStatusBadgeTextBlock.Text = text;
        DrawerStatusBadgeTextBlock.Foreground = foreground;
        DrawerStatusBadgeBorder.Background = background;
        DrawerStatusBadgeBorder.BorderBrush = foreground;
    }

    private void ShowResult(string title, string value)
    {
        var window = new ResultWindow(title, value) { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// The default button is No, so pressing Enter declines. Only an explicit Yes returns true.
    /// </summary>
    private bool Confirm(string title, string message) =>
        MessageBox.Show(this, message, title, MessageBoxButton.YesNo,
            MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;

    /// <summary>
    /// BrushConverter parses the colour string into a SolidColorBrush, and Freeze makes it
    /// immutable so it can be shared from static fields.
    /// </summary>
    private static Brush BrushFrom(string value)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
        brush.Freeze();
        return brush;
    }
}
