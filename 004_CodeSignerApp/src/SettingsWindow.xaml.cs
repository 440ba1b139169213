/*
 * Holds the settings dialog and a separate high-contrast theme manager. The dialog loads the
 * timestamp URI and retention days from the view model, validates them through ApplySettings on
 * OK, and closes with a true result only when they are accepted. It also shows the product version
 * read from assembly metadata and can confirm, start the uninstaller and shut the app down.
 * ThemeManager is independent of the dialog. Once started it watches the system high-contrast
 * setting, writes system brushes under a fixed list of application resource keys while the setting
 * is on, and removes those keys when it goes off.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using CodeSigner.App.Services;
using CodeSigner.App.ViewModels;

namespace CodeSigner.App
{
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:FileMayOnlyContainASingleType", Justification = "A code-behind file owns its private theme host too.")]
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// The key of the AssemblyMetadata attribute that carries the installer product code. It is
        /// compared ordinally, so case must match exactly.
        /// </summary>
        private const string ProductCodeMetadataKey = "CodeSignerProductCode";
        private readonly SigningWorkbenchViewModel viewModel;

        /// <summary>
        /// Throws when the assembly has no informational version attribute. Otherwise the version
        /// string is appended unchanged after the product name and "v".
        /// </summary>
        internal static string ProductVersionDisplayText
        {
            get
            {
                var informational = typeof(SettingsWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?? throw new InvalidOperationException("CodeSigner informational version metadata is missing.");
                return "安信代码签名证书工具 v" + informational.InformationalVersion;
            }
        }

        /// <summary>
        /// Single throws when no metadata attribute, or more than one, has this key. A matching
        /// attribute whose Value is null raises the explicit exception instead.
        /// </summary>
        internal static string InstalledProductCode
            => typeof(SettingsWindow).Assembly.GetCustomAttributes(inherit: false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .Single(attribute => string.Equals(
                    attribute.Key,
                    ProductCodeMetadataKey,
                    StringComparison.Ordinal)).Value
                ?? throw new InvalidOperationException("CodeSigner ProductCode metadata is empty.");

        /// <summary>
        /// Hosts the settings entry with the timestamp and retention controls.
        /// </summary>
        public SettingsWindow(SigningWorkbenchViewModel viewModel)
        {
            // The null check runs before InitializeComponent, so a missing view model fails before
            // any UI is built.
            this.viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            InitializeComponent();
            DataContext = viewModel;
            this.ProductVersionText.Text = ProductVersionDisplayText;
            // OriginalString shows the URI as it was given rather than a normalized form.
            this.TimestampUriTextBox.Text = viewModel.TimestampUri.OriginalString;
            // Retention is limited to 7, 30 or 90 days. A stored value outside this list leaves
            // the combo with no selection.
            this.RetentionComboBox.ItemsSource = new[] { 7, 30, 90 };
            this.RetentionComboBox.SelectedItem = viewModel.DiagnosticRetentionDays;
            // Focus is set on Loaded because the text box cannot take keyboard focus before the
            // window's tree is loaded.
            this.Loaded += this.OnLoaded;
            this.ContentRendered += this.OnContentRendered;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            this.TimestampUriTextBox.Focus();
            this.TimestampUriTextBox.SelectAll();
        }

        private void OnContentRendered(object? sender, EventArgs e)
        {
            // Reassert activation once after the native window has painted.
            this.Activate();
            // Turning Topmost on and straight off lifts the window to the front without leaving it
            // always on top.
            this.Topmost = true;
            this.Topmost = false;
        }

        private void Ok_Click(object? sender, RoutedEventArgs e)
        {
            // With no selection, 0 is passed on for the view model to judge.
            var retentionDays = this.RetentionComboBox.SelectedItem is int value ? value : 0;
            // On failure the dialog stays open and shows the view model's message. Focus goes to
            // the timestamp box only for its automation id; any other target focuses the retention
            // combo.
            if (!this.viewModel.ApplySettings(this.TimestampUriTextBox.Text, retentionDays))
            {
                this.ValidationText.Text = this.viewModel.SettingsValidationError;
                if (string.Equals(
                    this.viewModel.FocusTargetAutomationId,
                    "SettingsTimestampUri",
                    StringComparison.Ordinal))
                {
                    this.TimestampUriTextBox.Focus();
                }
                else
                {
                    this.RetentionComboBox.Focus();
                }
                return;
            }

            // Setting DialogResult closes a modal window and makes ShowDialog return true.
            this.DialogResult = true;
        }

        // Starts the installed uninstaller after confirmation and shuts the application down.
        private void Uninstall_Click(object? sender, RoutedEventArgs e)
        {
            var result = System.Windows.MessageBox.Show(
                "确定要卸载安信代码签名证书工具吗？\n\n此操作将移除程序，保留您的原文件和签名输出。",
                "确认卸载",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);
            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                // The application shuts down only after the uninstaller process starts. A launch
                // failure is caught below and leaves the app running.
                Process.Start(CreateUninstallStartInfo());
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"无法启动卸载程序：{ex.Message}",
                    "卸载错误",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        internal static ProcessStartInfo CreateUninstallStartInfo()
            => NsisMaintenance.CreateUninstallStartInfo();
    }

    /// <summary>
    /// Replaces the application's named brush and color resources with system colors while the
    /// operating system's high-contrast mode is on, and removes those entries again when it is off.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1025:Code should not contain multiple whitespace in a row", Justification = "Minimal source change for localized validation.")]
    internal static class ThemeManager
    {
        /// <summary>
        /// Null before Start and after Stop. ApplyContrastResources does nothing while it is null.
        /// </summary>
        private static Application? application;

        public static void Start(Application currentApplication)
        {
            // Resources are applied once right away, so the current mode takes effect without
            // waiting for a change event.
            application = currentApplication ?? throw new ArgumentNullException(nameof(currentApplication));
            SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
            ApplyContrastResources();
        }

        /// <summary>
        /// Stop only unsubscribes. Any system brushes already written stay in the resources.
        /// </summary>
        public static void Stop()
        {
            SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
            application = null;
        }

        private static void OnSystemParametersChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // StaticPropertyChanged fires for many system parameters, and only HighContrast
            // changes trigger a reapply.
            if (string.Equals(e.PropertyName, nameof(SystemParameters.HighContrast), StringComparison.Ordinal))
            {
                ApplyContrastResources();
            }
        }

        // Only the named brush/color keys are replaced; structural resources (margins, widths,
        // corner radii) stay unchanged.
        private static void ApplyContrastResources()
        {
            if (application is null)
            {
                return;
            }

            var resources = application.Resources;
            // Each key is overwritten at application level, so elements that reference these keys
            // as dynamic resources repaint with the system colors.
            if (SystemParameters.HighContrast)
            {
                resources["Color.Surface.Primary"] = SystemColors.WindowBrush;
                resources["Color.Surface.Secondary"] = SystemColors.ControlBrush;
                resources["Color.Surface.Elevated"] = SystemColors.WindowBrush;
                resources["Color.Surface.Inset"] = SystemColors.WindowBrush;
                resources["Color.Surface.Header"] = SystemColors.ControlBrush;
                resources["Color.Surface.Summary"] = SystemColors.ControlBrush;
                resources["Color.Text.Primary"] = SystemColors.WindowTextBrush;
                resources["Color.Text.Secondary"] = SystemColors.ControlTextBrush;
                resources["Color.Text.Tertiary"] = SystemColors.GrayTextBrush;
                resources["Color.Text.OnAccent"] = SystemColors.HighlightTextBrush;
                resources["Color.Border.Default"] = SystemColors.ControlDarkBrush;
                resources["Color.Border.Subtle"] = SystemColors.ControlDarkBrush;
                resources["Color.Separator"] = SystemColors.ControlDarkBrush;
                resources["Brush.PageBackground"] = SystemColors.WindowBrush;
                resources["Brush.CardBackground"] = SystemColors.WindowBrush;
                resources["Brush.ReadinessBackground"] = SystemColors.ControlBrush;
                resources["Color.Accent.Primary"] = SystemColors.HighlightBrush;
                resources["Color.Accent.Hover"] = SystemColors.HighlightBrush;
                resources["Color.Accent.Pressed"] = SystemColors.HighlightBrush;
                resources["Color.Accent.Subtle"] = SystemColors.ControlBrush;
                resources["Color.Accent.PressedBackground"] = SystemColors.HighlightBrush;
                resources["Color.Status.Success"] = SystemColors.WindowTextBrush;
                resources["Color.Status.SuccessBackground"] = SystemColors.WindowBrush;
                resources["Color.Status.SuccessBorder"] = SystemColors.ControlDarkBrush;
                resources["Color.Status.Warning"] = SystemColors.WindowTextBrush;
                resources["Color.Status.WarningBackground"] = SystemColors.WindowBrush;
                resources["Color.Status.WarningBorder"] = SystemColors.ControlDarkBrush;
                resources["Color.Status.Error"] = SystemColors.WindowTextBrush;
                resources["Color.Status.ErrorBackground"] = SystemColors.WindowBrush;
                resources["Color.Status.ErrorBorder"] = SystemColors.ControlDarkBrush;
                resources["Color.Status.Info"] = SystemColors.WindowTextBrush;
                resources["Color.Status.InfoBackground"] = SystemColors.WindowBrush;
                resources["Color.Status.InfoBorder"] = SystemColors.ControlDarkBrush;
                resources["Color.Selection.Background"] = SystemColors.HighlightBrush;
                resources["Color.Focus.Ring"] = SystemColors.HighlightBrush;
                resources["Color.Focus.Ring.OnAccent"] = SystemColors.HighlightTextBrush;
                return;
            }

            // This list must match the keys assigned above. A key set there but missing here would
            // keep its system brush after high contrast is turned off.
            string[] injectedKeys =
            [
                "Color.Surface.Primary", "Color.Surface.Secondary", "Color.Surface.Elevated", "Color.Surface.Inset",
                "Color.Surface.Header", "Color.Surface.Summary",
                "Color.Text.Primary", "Color.Text.Secondary", "Color.Text.Tertiary", "Color.Text.OnAccent",
                "Color.Border.Default", "Color.Border.Subtle", "Color.Separator",
                "Brush.PageBackground", "Brush.CardBackground", "Brush.ReadinessBackground",
                "Color.Accent.Primary", "Color.Accent.Hover", "Color.Accent.Pressed", "Color.Accent.Subtle", "Color.Accent.PressedBackground",
                "Color.Status.Success", "Color.Status.SuccessBackground", "Color.Status.SuccessBorder",
                "Color.Status.Warning", "Color.Status.WarningBackground", "Color.Status.WarningBorder",
                "Color.Status.Error", "Color.Status.ErrorBackground", "Color.Status.ErrorBorder",
                "Color.Status.Info", "Color.Status.InfoBackground", "Color.Status.InfoBorder",
                "Color.Selection.Background", "Color.Focus.Ring", "Color.Focus.Ring.OnAccent",
            ];

            foreach (var key in injectedKeys)
            {
                // ResourceDictionary.Remove does nothing for an absent key, so running this when
                // nothing was injected is harmless.
                resources.Remove(key);
            }
        }
    }
}
