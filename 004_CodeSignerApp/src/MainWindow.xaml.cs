/*
 * Hosts the signing workbench window: it wires the view model and dialog service into the markup,
 * turns clicks, drops and shortcuts into view-model calls, and reshapes the layout whenever the
 * size changes. Control flows one way for commands (handlers await view-model methods) and back
 * through PropertyChanged for focus requests, dual-certificate mode and the current queue item.
 * Layout is computed from the window size alone by UpdateResponsiveLayout, which sets
 * IsCompactLayout that UpdateCertificateColumnSpan later reads. Closing is two-phase while a batch
 * runs: the first close is cancelled, the work is cancelled, then the window closes itself and
 * disposes the view model once.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CodeSigner.App.Services;
using CodeSigner.App.ViewModels;

namespace CodeSigner.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Width or height below these makes the layout compact; CondensedHeight only tightens spacing,
    /// so a 1280 × 720 window is full width but condensed.
    /// </summary>
    private const double CompactWidth = 900d;
    private const double CompactHeight = 620d;
    private const double CondensedHeight = 1000d;

    private readonly SigningWorkbenchViewModel viewModel;
    private readonly IWorkbenchDialogs dialogs;
    private readonly QueueGridSelectionSynchronizer queueSelectionSynchronizer;
    /// <summary>
    /// Set after a busy close has cancelled the work, so the Close() issued by OnClosing passes
    /// through instead of cancelling again.
    /// </summary>
    private bool closeAfterCancellation;
    /// <summary>
    /// Guards OnClosed so the view model is disposed at most once.
    /// </summary>
    private bool isDisposed;
    /// <summary>
    /// Null until the first layout pass, so that pass always installs the summary bindings;
    /// afterwards true means they follow QueueStatusText and false StatusMessage.
    /// </summary>
    private bool? summaryUsesCurrentFileStatus;

    /// <summary>
    /// Production entry point: real view model and system file dialogs.
    /// </summary>
    public MainWindow()
        : this(ProductionComposition.CreateViewModel(), new WindowsWorkbenchDialogs())
    {
    }

    public MainWindow(SigningWorkbenchViewModel viewModel, IWorkbenchDialogs? dialogs = null)
        : this(viewModel, dialogs, null)
    {
    }

    /// <summary>
    /// The optional dictionary is merged before InitializeComponent, so it is already in place
    /// while the markup loads.
    /// </summary>
    internal MainWindow(
        SigningWorkbenchViewModel viewModel,
        IWorkbenchDialogs? dialogs,
        ResourceDictionary? resources)
    {
        this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        // A null dialog service falls back to the system dialogs rather than failing.
        this.dialogs = dialogs ?? new WindowsWorkbenchDialogs();
        if (resources is not null)
        {
            Resources.MergedDictionaries.Add(resources);
        }

        InitializeComponent();
        // Needs QueueGrid, which InitializeComponent assigns, so it must come after that call.
        queueSelectionSynchronizer = new QueueGridSelectionSynchronizer(QueueGrid, viewModel);
        DataContext = viewModel;
        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
        Closing += OnClosing;
        // Removed again in OnClosed so the closed window no longer reacts to view-model changes.
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// True when the last layout pass found width &lt; 900 or height &lt; 620.
    /// </summary>
    public bool IsCompactLayout { get; private set; }

    /// <summary>
    /// Clamps the window into the desktop work area before the first layout pass, then starts
    /// view-model initialization. Example: work area 1920 wide, Width 1280, Left 800 gives Left =
    /// max(0, min(800, 640)) = 640.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        var workArea = SystemParameters.WorkArea;
        MaxWidth = workArea.Width;
        MaxHeight = workArea.Height;
        Width = Math.Min(Width, workArea.Width);
        Height = Math.Min(Height, workArea.Height);
        Left = Math.Max(workArea.Left, Math.Min(Left, workArea.Right - Width));
        Top = Math.Max(workArea.Top, Math.Min(Top, workArea.Bottom - Height));
        UpdateResponsiveLayout();
        await viewModel.InitializeAsync();
    }

    /// <summary>
    /// Every size change re-runs the full layout pass; the pass only assigns properties, so
    /// repeating it is harmless.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    private void UpdateResponsiveLayout()
    {
        UpdateResponsiveLayout(ActualWidth, ActualHeight);
    }

    /// <summary>
    /// Sets every adaptive property from explicit dimensions, so it can be called with a
    /// hypothetical size. Tiers: compact (w &lt; 900 or h &lt; 620), ultra-compact (compact and w
    /// &lt; 560 or h &lt; 420), condensed (h &lt; 1000). Examples: 1280 × 720 is condensed only,
    /// giving a 128-high configuration band and the compact action rail; 800 × 700 is compact, band
    /// 84; 500 × 700 is ultra-compact, band 78 with the readiness band hidden.
    /// </summary>
    internal void UpdateResponsiveLayout(double width, double height)
    {
        var compact = width < CompactWidth || height < CompactHeight;
        var ultraCompact = compact && (width < 560d || height < 420d);
        var condensed = height < CondensedHeight;
        var readinessCondensed = compact || condensed;
        var actionsCondensed = compact || condensed;
        IsCompactLayout = compact;
        // Condensed or compact windows show the current-file status in the summary line instead of
        // the general status message.
        UpdateSummaryBindings(actionsCondensed);

        var statusVisibility = compact ? Visibility.Collapsed : Visibility.Visible;
        RootGrid.Margin = compact ? new Thickness(0d) : new Thickness(16d);
        AppHeader.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        AppHeader.Margin = condensed ? new Thickness(0d, 0d, 0d, 4d) : new Thickness(0d, 0d, 0d, 12d);
        WorkstationStatusText.Visibility = statusVisibility;
        NativeApiStatusText.Visibility = statusVisibility;
        CertificateStatusText.Visibility = statusVisibility;
        TimestampStatusText.Visibility = statusVisibility;
        PowerShellBridgeStatusText.Visibility = statusVisibility;
        SimplySignStatusText.Visibility = statusVisibility;
        SdkSignToolStatusTextBlock.Visibility = statusVisibility;
        CertificateDetailsPanel.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        // Compact mode zeroes the details column and stretches the configuration panel across both
        // columns, hiding the certificate details panel.
        ConfigurationColumn.Width = new GridLength(1d, GridUnitType.Star);
        DetailsColumn.Width = compact ? new GridLength(0d) : new GridLength(400d);
        Grid.SetColumn(ConfigurationPanel, compact ? 0 : 1);
        Grid.SetColumnSpan(ConfigurationPanel, compact ? 2 : 1);
        ConfigurationPanel.Margin = compact
            ? new Thickness(0d)
            : new Thickness(16d, 0d, 0d, 0d);
        ReadinessBand.Padding = compact ? new Thickness(8d, 4d, 8d, 4d) : new Thickness(12d, 8d, 12d, 8d);
        ReadinessBand.Visibility = ultraCompact ? Visibility.Collapsed : Visibility.Visible;
        ReadinessBand.Margin = compact
            ? new Thickness(0d, 0d, 0d, 4d)
            : condensed
                ? new Thickness(0d, 0d, 0d, 4d)
                : new Thickness(0d, 0d, 0d, 12d);
        CommandBand.Padding = compact ? new Thickness(8d, 4d, 8d, 4d) : new Thickness(12d, 6d, 12d, 6d);
        CommandBand.Margin = compact
            ? new Thickness(0d, 0d, 0d, 4d)
            : condensed
                ? new Thickness(0d, 0d, 0d, 4d)
                : new Thickness(0d, 0d, 0d, 12d);
        CommandActionsPanel.Visibility = Visibility.Visible;
        // Depends on width only: at 1000 or wider the Retry button sits on the toolbar and the
        // overflow Remove, Retry, Output and separator entries are hidden; below 1000 the reverse,
        // so each command stays reachable in one place.
        var showWideCommands = width >= 1000d;
        ExtendedActionsPanel.Visibility = showWideCommands ? Visibility.Visible : Visibility.Collapsed;
        var toolbarSecondaryVisibility = showWideCommands ? Visibility.Collapsed : Visibility.Visible;
        OverflowRemove.Visibility = toolbarSecondaryVisibility;
        OverflowRetry.Visibility = toolbarSecondaryVisibility;
        OverflowOutput.Visibility = toolbarSecondaryVisibility;
        OverflowSeparator.Visibility = toolbarSecondaryVisibility;
        CertificateRefreshHint.Visibility = ultraCompact ? Visibility.Collapsed : Visibility.Visible;
        CertificateRefreshHint.Height = 36d;
        OutputLocationHint.Visibility = ultraCompact ? Visibility.Collapsed : Visibility.Visible;

        ConfigurationBand.Padding = new Thickness(0d);
        ConfigurationBand.Height = ultraCompact
            ? 78d
            : compact
                ? 84d
                : condensed ? 128d : 260d;
        ConfigurationBand.Margin = compact
            ? new Thickness(0d, 0d, 0d, 4d)
            : condensed ? new Thickness(0d, 0d, 0d, 4d) : new Thickness(0d, 0d, 0d, 8d);
        CertificateDetailsContent.Margin = compact ? new Thickness(0d) : condensed ? new Thickness(8d) : new Thickness(14d);
        ConfigurationContent.Margin = ultraCompact
            ? new Thickness(6d, 0d, 6d, 0d)
            : compact
                ? new Thickness(8d, 4d, 8d, 4d)
                : condensed ? new Thickness(10d) : new Thickness(14d);
        ActionBand.Padding = ultraCompact
            ? new Thickness(0d)
            : actionsCondensed ? new Thickness(8d, 4d, 8d, 4d) : new Thickness(12d, 8d, 12d, 8d);
        ActionBand.Margin = compact
            ? new Thickness(0d, 0d, 0d, 4d)
            : condensed
                ? new Thickness(0d, 0d, 0d, 4d)
                : new Thickness(0d, 0d, 0d, 8d);
        SummaryBand.Padding = ultraCompact
            ? new Thickness(6d, 2d, 6d, 2d)
            : compact
                ? new Thickness(8d, 2d, 8d, 2d)
                : new Thickness(12d, 6d, 12d, 6d);
        SummaryBand.Margin = compact
            ? new Thickness(0d)
            : condensed ? new Thickness(0d, 0d, 0d, 4d) : new Thickness(0d, 0d, 0d, 8d);
        QueueRegion.Margin = compact
            ? new Thickness(0d, 0d, 0d, 4d)
            : condensed ? new Thickness(0d, 0d, 0d, 4d) : new Thickness(0d, 0d, 0d, 12d);
        QueueHeader.Visibility = ultraCompact ? Visibility.Collapsed : Visibility.Visible;
        QueueHeader.Margin = compact || condensed
            ? new Thickness(0d, 0d, 0d, 4d)
            : new Thickness(0d, 0d, 0d, 6d);
        // NaN means automatic height, letting the grid fill the star row instead of a fixed size.
        QueueGrid.Height = double.NaN;
        QueueBody.Height = double.NaN;
        QueueHeading.Margin = compact ? new Thickness(0d) : new Thickness(0d, 0d, 0d, 4d);
        QueueHeading.FontSize = compact ? 14d : 16d;
        // Exactly one of the two action rails is visible; both bind to the same output root and
        // commands.
        FullActionRail.Visibility = actionsCondensed ? Visibility.Collapsed : Visibility.Visible;
        CompactActionRail.Visibility = actionsCondensed ? Visibility.Visible : Visibility.Collapsed;
        // Compact mode moves the recovery buttons under the message and left-aligns them;
        // otherwise they sit to the right of it.
        Grid.SetRow(WorkerRecoveryActionsPanel, compact ? 1 : 0);
        Grid.SetColumn(WorkerRecoveryActionsPanel, compact ? 0 : 1);
        Grid.SetColumnSpan(WorkerRecoveryActionsPanel, compact ? 2 : 1);
        WorkerRecoveryActionsPanel.Margin = compact ? new Thickness(0d, 4d, 0d, 0d) : new Thickness(12d, 0d, 0d, 0d);
        WorkerRecoveryActionsPanel.HorizontalAlignment = compact ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        Grid.SetColumnSpan(WorkerRecoveryMessageText, compact ? 2 : 1);
        SigningPolicyHeading.Visibility = statusVisibility;
        PrimaryCertificateLabel.Visibility = readinessCondensed ? Visibility.Collapsed : Visibility.Visible;
        // Shown only in the full layout with dual mode on; UpdateCertificateColumnSpan re-applies
        // the same rule when dual mode toggles.
        SecondaryCertificateLabel.Visibility = !readinessCondensed && viewModel.IsDualMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        SecondaryCertificateLabel.Margin = readinessCondensed
            ? new Thickness(0d)
            : new Thickness(0d, 8d, 0d, 0d);
        SigningModePanel.Margin = compact
            ? new Thickness(0d)
            : new Thickness(0d, 6d, 0d, 0d);
        PrimaryCertificateCombo.Margin = ultraCompact
            ? new Thickness(0d)
            : readinessCondensed
            ? new Thickness(0d, 4d, 4d, 0d)
            : new Thickness(0d, 4d, 0d, 0d);
        SecondaryCertificateCombo.Margin = ultraCompact
            ? new Thickness(4d, 0d, 0d, 0d)
            : readinessCondensed
            ? new Thickness(4d, 4d, 0d, 0d)
            : new Thickness(0d, 4d, 0d, 0d);
        PrimaryCertificateCombo.MinWidth = readinessCondensed ? 0d : 320d;
        SecondaryCertificateCombo.MinWidth = readinessCondensed ? 0d : 320d;
        // Certificate placement per tier: compact puts mode on row 0 and both combos side by side
        // on row 1; condensed puts mode on row 1 and both combos on row 2; full stacks primary on
        // row 3 and secondary on row 5, each spanning both columns.
        Grid.SetRow(SigningModePanel, compact ? 0 : 1);
        Grid.SetRow(PrimaryCertificateCombo, compact ? 1 : condensed ? 2 : 3);
        Grid.SetRow(SecondaryCertificateCombo, readinessCondensed ? (compact ? 1 : 2) : 5);
        Grid.SetColumn(PrimaryCertificateCombo, 0);
        Grid.SetColumn(SecondaryCertificateCombo, readinessCondensed ? 1 : 0);
        Grid.SetColumnSpan(SecondaryCertificateCombo, readinessCondensed ? 1 : 2);
        QueueGrid.RowHeight = compact && !ultraCompact ? 46d : 50d;
        QueueGrid.ColumnHeaderHeight = compact && !ultraCompact ? 34d : 36d;
        // Null clears the compact styles so the grid falls back to its default header and cell
        // styles.
        QueueGrid.ColumnHeaderStyle = compact
            ? (Style)FindResource("CompactQueueHeaderStyle")
            : null;
        var compactCellStyle = compact
            ? (Style)FindResource("CompactQueueCellTextStyle")
            : null;
        FormatColumn.ElementStyle = compactCellStyle;
        EngineColumn.ElementStyle = compactCellStyle;
        PolicyColumn.ElementStyle = compactCellStyle;
        StateColumn.ElementStyle = compactCellStyle;
        // Compact widths are fixed pixel sizes; the full layout gives the file column a 2* share
        // of the remaining width.
        FileColumn.MinWidth = compact ? 128d : 180d;
        FileColumn.Width = compact
            ? new DataGridLength(128d)
            : new DataGridLength(2d, DataGridLengthUnitType.Star);
        FormatColumn.MinWidth = compact ? 70d : 112d;
        FormatColumn.Width = compact ? new DataGridLength(70d) : new DataGridLength(132d);
        EngineColumn.MinWidth = compact ? 76d : 108d;
        EngineColumn.Width = compact
            ? new DataGridLength(76d)
            : new DataGridLength(124d);
        PolicyColumn.MinWidth = compact ? 64d : 108d;
        PolicyColumn.Width = compact ? new DataGridLength(64d) : new DataGridLength(124d);
        StateColumn.MinWidth = compact ? 52d : 20d;
        StateColumn.Width = compact ? new DataGridLength(52d) : new DataGridLength(144d);
        ProgressColumn.MinWidth = compact ? 74d : 20d;
        ProgressColumn.Width = compact
            ? new DataGridLength(74d)
            : new DataGridLength(136d);
        ResultColumn.MinWidth = compact ? 92d : 180d;
        CompactProgress.Visibility = ultraCompact ? Visibility.Collapsed : Visibility.Visible;
        CompactOpenOutputButton.Visibility = ultraCompact ? Visibility.Collapsed : Visibility.Visible;
        UltraCommandButtons.Visibility = Visibility.Collapsed;
        // Must follow the row and column assignments above, because it sets the primary combo's
        // span from the same tiers plus dual mode.
        UpdateCertificateColumnSpan(height);
        // Reports the chosen layout mode and current size through the accessibility help text.
        AutomationProperties.SetHelpText(
            this,
            FormattableString.Invariant($"布局：{(compact ? "紧凑" : "完整")}；当前大小 {ActualWidth:0.##} × {ActualHeight:0.##} DIP"));
    }

    private void UpdateCertificateColumnSpan()
    {
        UpdateCertificateColumnSpan(ActualHeight);
    }

    /// <summary>
    /// Only the primary combo's span and the secondary label depend on dual mode, so this is the
    /// part re-run when IsDualMode changes. In condensed or compact dual mode the primary spans one
    /// column, leaving the second column for the secondary combo; otherwise it spans both.
    /// </summary>
    private void UpdateCertificateColumnSpan(double height)
    {
        var readinessCondensed = IsCompactLayout || height < CondensedHeight;
        Grid.SetColumnSpan(
            PrimaryCertificateCombo,
            readinessCondensed && viewModel.IsDualMode ? 1 : 2);
        SecondaryCertificateLabel.Visibility = !IsCompactLayout
                && height >= CondensedHeight
                && viewModel.IsDualMode
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        // An empty selection queues nothing.
        var paths = dialogs.PickExeFiles(this);
        if (paths.Count > 0)
        {
            await viewModel.QueueFilesAsync(paths);
        }
    }

    private async void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        // Null means the folder picker was cancelled.
        var path = dialogs.PickInputFolder(this);
        if (path is not null)
        {
            await viewModel.QueueFolderAsync(path);
        }
    }

    private async void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // The current output root is passed in as the picker's starting point.
        var path = dialogs.PickOutputRoot(this, viewModel.OutputRoot);
        if (path is not null)
        {
            await viewModel.ReplanOutputRootAsync(path);
        }
    }

    /// <summary>
    /// Opens the settings dialog modally; any exception while showing it becomes an error box
    /// instead of escaping the click handler.
    /// </summary>
    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            new SettingsWindow(viewModel) { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "无法打开签名设置：" + ex.Message,
                "安信代码签名证书工具",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Focus goes back to the settings button after success or failure, but only while the
            // window is still loaded.
            if (IsLoaded)
            {
                SettingsButton.Focus();
            }
        }
    }

    private async void OutputRootTextBox_LostKeyboardFocus(
        object sender,
        KeyboardFocusChangedEventArgs e)
    {
        // Replans only when the text box holds exactly the view model's OutputRoot (ordinal
        // compare); other senders or a mismatch return without replanning.
        if (sender is not TextBox textBox
            || !string.Equals(viewModel.OutputRoot, textBox.Text, StringComparison.Ordinal))
        {
            return;
        }

        await viewModel.ReplanOutputRootAsync(textBox.Text);
    }

    /// <summary>
    /// Advertises Copy only for file-drop data so other drag payloads show the no-drop cursor.
    /// </summary>
    private void Window_PreviewDragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Only a string array of paths is forwarded; files and folders go through the same call.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            await viewModel.QueueDroppedInputsAsync(paths);
        }
    }

    /// <summary>
    /// Selection and current-cell changes both go through the synchronizer with the modifier keys
    /// held at that moment.
    /// </summary>
    private async void QueueGrid_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        await queueSelectionSynchronizer.SynchronizeAsync(Keyboard.Modifiers);
    }

    /// <summary>
    /// Rebinds the summary text, tooltip and accessible name only when the mode flips, so repeated
    /// layout passes don't recreate bindings. Example: first pass with true goes from null to true
    /// and binds QueueStatusText; later passes with true return early.
    /// </summary>
    private void UpdateSummaryBindings(bool compact)
    {
        if (summaryUsesCurrentFileStatus == compact)
        {
            return;
        }

        summaryUsesCurrentFileStatus = compact;
        var propertyName = compact ? nameof(viewModel.QueueStatusText) : nameof(viewModel.StatusMessage);
        SummaryRegion.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(propertyName));
        SummaryRegion.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(propertyName));
        System.Windows.Data.BindingOperations.SetBinding(
            SummaryRegion,
            AutomationProperties.NameProperty,
            new System.Windows.Data.Binding(propertyName));
    }

    private async void QueueGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        await queueSelectionSynchronizer.SynchronizeAsync(Keyboard.Modifiers);
    }

    /// <summary>
    /// Alt combinations arrive as Key.System with the real key in SystemKey, so the key is
    /// unwrapped first. Modifier checks use exact equality, so Ctrl+O and Ctrl+Shift+O reach
    /// different branches.
    /// </summary>
    private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        // Delete removes rows only while focus is inside the queue grid, leaving Delete free for
        // text boxes.
        if (key == Key.Delete && QueueGrid.IsKeyboardFocusWithin)
        {
            viewModel.RemoveSelected();
            e.Handled = true;
        }
        else if (key == Key.F5)
        {
            e.Handled = true;
            await viewModel.RefreshReadinessAsync();
        }
        else if (key == Key.O && modifiers == ModifierKeys.Control)
        {
            // Raising Click on the button runs AddFiles_Click exactly as a mouse click would.
            AddFilesButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        else if (key == Key.O && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            AddFolderButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        else if (key == Key.R && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            await viewModel.RefreshWorkerCommand.ExecuteAsync(null);
        }
        else if (key == Key.W && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            await viewModel.RepairWorkerCommand.ExecuteAsync(null);
        }
        else if (key == Key.R && modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            await viewModel.RetryCommand.ExecuteAsync(null);
        }
        else if (key == Key.E && modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            e.Handled = true;
            await viewModel.ExportDiagnosticsCommand.ExecuteAsync(null);
        }
        else if (key == Key.A && modifiers == ModifierKeys.Alt)
        {
            AddFilesButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        else if (key == Key.L && modifiers == ModifierKeys.Alt)
        {
            AddFolderButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        else if (key == Key.O && modifiers == ModifierKeys.Alt)
        {
            // These call the handlers directly because the browse and settings actions have no
            // named button in the toolbar for every layout.
            BrowseOutput_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (key == Key.G && modifiers == ModifierKeys.Alt)
        {
            Settings_Click(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (key == Key.S && modifiers == ModifierKeys.Alt)
        {
            e.Handled = true;
            await viewModel.SignCommand.ExecuteAsync(null);
        }
        else if (key == Key.Escape && viewModel.IsBusy)
        {
            e.Handled = true;
            await viewModel.CancelAsync();
        }
    }

    /// <summary>
    /// Three independent reactions: re-sync the grid to the current item, re-span the certificate
    /// combos on dual-mode change, and move focus when a focus target is requested.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (string.Equals(e.PropertyName, nameof(SigningWorkbenchViewModel.CurrentItem), StringComparison.Ordinal))
        {
            queueSelectionSynchronizer.SynchronizeCurrentItem();
        }

        if (string.Equals(e.PropertyName, nameof(SigningWorkbenchViewModel.IsDualMode), StringComparison.Ordinal))
        {
            UpdateCertificateColumnSpan();
        }

        if (!string.Equals(
            e.PropertyName,
            nameof(SigningWorkbenchViewModel.FocusTargetAutomationId),
            StringComparison.Ordinal))
        {
            return;
        }

        var target = viewModel.FocusTargetAutomationId;
        // A null or empty target is a cleared request and moves no focus.
        if (string.IsNullOrEmpty(target))
        {
            return;
        }

        // Deferred at Input priority so pending binding and render work, which runs at higher
        // priority, finishes before focus moves; the target is captured now, not re-read later.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => FocusAutomationTarget(target)));
    }

    /// <summary>
    /// Resolves a focus target in order: the log-directory menu entry, then a queue row with that
    /// AutomationId, then any visible element in the window's visual tree.
    /// </summary>
    private void FocusAutomationTarget(string automationId)
    {
        // The log entry sits inside the overflow submenu, which must be opened before the item can
        // take focus.
        if (IsLoaded && automationId == nameof(OpenLogDirectoryButton))
        {
            ToolbarMore.IsSubmenuOpen = true;
            OpenLogDirectoryButton.Focus();
            return;
        }

        var row = viewModel.Rows.FirstOrDefault(candidate =>
            string.Equals(candidate.AutomationId, automationId, StringComparison.Ordinal));
        if (row is not null)
        {
            QueueGrid.SelectedItem = row;
            QueueGrid.ScrollIntoView(row);
            // Forces layout after scrolling so the row's container is generated; without it
            // ContainerFromItem can return null for a row just scrolled into view.
            QueueGrid.UpdateLayout();
            if (QueueGrid.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow dataRow)
            {
                dataRow.Focus();
            }

            return;
        }

        if (FindAutomationElement(this, automationId) is { } element)
        {
            element.Focus();
        }
    }

    /// <summary>
    /// Depth-first, pre-order search returning the first visible FrameworkElement whose
    /// AutomationId matches ordinally; hidden elements never match, but their children are still
    /// searched.
    /// </summary>
    private static FrameworkElement? FindAutomationElement(DependencyObject parent, string automationId)
    {
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < count; index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, index);
            if (child is FrameworkElement element
                && element.IsVisible
                && string.Equals(
                    AutomationProperties.GetAutomationId(element),
                    automationId,
                    StringComparison.Ordinal))
            {
                return element;
            }

            if (FindAutomationElement(child, automationId) is { } descendant)
            {
                return descendant;
            }
        }

        return null;
    }

    /// <summary>
    /// Closing is refused while the view model reports it cannot close. When busy, the first
    /// attempt is cancelled, the work is cancelled, and Close() is called again; that second pass
    /// sees closeAfterCancellation and lets the close proceed.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!viewModel.CanClose)
        {
            e.Cancel = true;
            return;
        }

        if (!viewModel.IsBusy || closeAfterCancellation)
        {
            return;
        }

        e.Cancel = true;
        await viewModel.CancelAsync();
        closeAfterCancellation = true;
        Close();
    }

    /// <summary>
    /// Disposal is awaited before base.OnClosed runs, so Closed listeners fire only after the view
    /// model has been disposed.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        if (!isDisposed)
        {
            isDisposed = true;
            await viewModel.DisposeAsync();
        }

        base.OnClosed(e);
    }
}
