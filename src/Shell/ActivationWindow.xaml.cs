/*
 * Runs the licence activation dialog. It hosts an activation view model as the data context and
 * switches between three content panels by hand instead of using a TabControl. It closes itself
 * once the view model reports that activation has completed. It also opens fixed legal pages in
 * the system's default URL handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorteFen.Licensing;

namespace TorteFen.Shell
{
    /// <summary>
    /// ActivationWindow — tabbed activation dialog.
    /// Tab1: License key entry. Tab2: Account info. Tab3: Legal links.
    /// </summary>
    public partial class ActivationWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and kept as the DataContext, so every XAML binding on
        /// this window resolves against it.
        /// </summary>
        private readonly ViewModels.ActivationViewModel _viewModel;

        /// <summary>
        /// The converters are registered before InitializeComponent because StaticResource lookups
        /// in the XAML are resolved while the markup loads, and a missing key there fails the load.
        /// </summary>
        public ActivationWindow(ILicenseService licenseService)
        {
            // Converters referenced by the XAML
            Resources.Add(nameof(System.Windows.Controls.BooleanToVisibilityConverter),
                new System.Windows.Controls.BooleanToVisibilityConverter());
            Resources.Add("InverseBooleanConverter", new InverseBooleanConverter());

            // Named elements such as VersionLabel and the tab panels are only assigned by this
            // call, so any code touching them must come after it.
            InitializeComponent();

            _viewModel = new ViewModels.ActivationViewModel(licenseService);
            // The handler is subscribed before DataContext is set, so a completion raised as soon
            // as bindings start still closes the window.
            _viewModel.ActivationCompleted += OnActivationCompleted;
            DataContext = _viewModel;

            // Display app version: major.minor.patch
            try
            {
                var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                VersionLabel.Text = "v" + (ver?.ToString(3) ?? "0.0.0");
            }
            catch { VersionLabel.Text = string.Empty; }

            // Always open on Tab1 (License Key)
            SetSelectedTab(0);

            // Focus the license key box on load
            Loaded += (_, _) =>
            {
                // Focus is deferred to Loaded because an element can't take keyboard focus before
                // the window's visual tree exists; a failure is only written to the debug output.
                try { LicenseKeyBox.Focus(); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[ActivationWindow] Focus failed: " + ex.Message); }
            };
        }

        // ---------------------------------------------------------------
        // Tab navigation
        // ---------------------------------------------------------------
        private void Tab_Click(object sender, MouseButtonEventArgs e)
        {
            // Each tab header carries its zero-based index as a string Tag, so a Tag of "2"
            // selects the third panel; a missing or non-numeric Tag leaves the current tab
            // unchanged.
            if (sender is FrameworkElement fe && fe.Tag is string tagStr
                && int.TryParse(tagStr, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int index))
            {
                SetSelectedTab(index);
            }
        }

        /// <summary>
        /// Panels, indicator borders and label colours are all keyed on the same index; any index
        /// other than 0, 1 or 2 collapses every panel and greys every label.
        /// </summary>
        private void SetSelectedTab(int index)
        {
            // Content panels
            Tab1Content.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            Tab2Content.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            Tab3Content.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;

            // Tab indicator borders and label colours.
            var accentBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x9C, 0xB7, 0xE6));
            // New brushes are built on every call; only the selected tab gets the accent border
            // and the active label brush.
            var activeFgBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0xFF));
            var inactiveFgBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC));

            Tab1Button.BorderBrush = index == 0 ? accentBrush : System.Windows.Media.Brushes.Transparent;
            Tab2Button.BorderBrush = index == 1 ? accentBrush : System.Windows.Media.Brushes.Transparent;
            Tab3Button.BorderBrush = index == 2 ? accentBrush : System.Windows.Media.Brushes.Transparent;
            Tab1Label.Foreground = index == 0 ? activeFgBrush : inactiveFgBrush;
            Tab2Label.Foreground = index == 1 ? activeFgBrush : inactiveFgBrush;
            Tab3Label.Foreground = index == 2 ? activeFgBrush : inactiveFgBrush;
        }

        // ---------------------------------------------------------------
        // Activation outcome
        // ---------------------------------------------------------------
        private void OnActivationCompleted(object? sender, EventArgs e)
        {
            // Posting through the dispatcher runs the close on the UI thread after the event
            // raiser has returned, rather than tearing the window down inside the view model's own
            // call.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // WPF throws InvalidOperationException when DialogResult is set on a window not
                // opened through ShowDialog; the catch then closes it without a result.
                try { DialogResult = true; Close(); }
                catch (InvalidOperationException)
                {
                    // Not shown as a dialog — just close
                    Close();
                }
            }));
        }

        // ---------------------------------------------------------------
        // Legal link handlers
        // ---------------------------------------------------------------
        private void PrivacyLink_Click(object sender, RoutedEventArgs e) =>
            OpenUrl("https://vendor.example/privacy");

        private void TermsLink_Click(object sender, RoutedEventArgs e) =>
            OpenUrl("https://vendor.example/terms");

        private void EulaLink_Click(object sender, RoutedEventArgs e) =>
            OpenUrl("https://vendor.example/eula");

        /// <summary>
        /// UseShellExecute is required so the URL is handed to the default browser instead of being
        /// run as an executable; any failure is only logged.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ActivationWindow] Could not open URL '{url}': {ex.Message}");
            }
        }

        // ---------------------------------------------------------------
        // Inverse boolean value converter (local — avoids a separate file)
        // ---------------------------------------------------------------
        private sealed class InverseBooleanConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Anything that isn't a bool, including null, converts to true.
            /// </summary>
            public object Convert(object? value, Type targetType, object? parameter,
                System.Globalization.CultureInfo culture)
                => value is bool b ? !b : true;

            /// <summary>
            /// Going back, a non-bool value yields false rather than true.
            /// </summary>
            public object ConvertBack(object? value, Type targetType, object? parameter,
                System.Globalization.CultureInfo culture)
                => value is bool b ? !b : false;
        }
    }
}
