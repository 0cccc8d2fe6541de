using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using RevitElementHub.Licensing;
using RevitElementHub.Updates;

namespace RevitElementHub.Views
{
    /// <summary>
    /// The update centre. <see cref="UpdateService"/> does the work on a background thread;
    /// this window paints whatever it is doing and nothing else - no business rules here.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Setting IsChecked in code raises Checked. Without this flag, opening the window would
        /// write the setting back through SetAutoUpdate.
        /// </summary>
        bool _init;

        public UpdateWindow()
        {
            InitializeComponent();

            // The loader version comes from the environment and is shown only when a loader is
            // present.
            InstalledText.Text = "v" + LicenseManager.PluginVersion
                + (UpdateService.HasLoader ? "  ·  loader " + Environment.GetEnvironmentVariable("PARAPET_LOADER_VERSION") : "");
            LoadedText.Text = UpdateService.LoadedFrom;
            // The path is cut with an ellipsis, so the tooltip carries it in full.
            LoadedText.ToolTip = UpdateService.LoadedFrom;
            RevitText.Text = RevitCompat.RevitVersion.ToString();

            _init = true;
            AutoSwitch.IsChecked = UpdateService.Settings.AutoUpdate;
            _init = false;

            UpdateService.Changed += OnChanged;
            // Unsubscribed on close so the service stops calling into a closed window.
            Closed += (s, e) => UpdateService.Changed -= OnChanged;
            // First paint, without waiting for a change event.
            Render();
        }

        // fires from the update service's own thread
        private void OnChanged()
        {
            // Marshals to the UI thread, since controls may only be touched there.
            try { Dispatcher.BeginInvoke((Action)Render); }
            catch { /* window already closed */ }
        }

        private void Render()
        {
            StatusTitle.Text = UpdateService.StatusTitle;
            StatusDetail.Text = UpdateService.StatusDetail;

            // colour the dot to match the state - green up to date, amber attention, red trouble
            Color c;
            // A staged version takes precedence over every other state's colour.
            if (UpdateService.StagedVersion != null)
                c = Color.FromRgb(0xD4, 0x68, 0x3F);                           // applies on restart
            else switch (UpdateService.State)
            {
                case UpdateState.Error: c = Color.FromRgb(0xC2, 0x3A, 0x3A); break;
                case UpdateState.Checking:
                case UpdateState.Downloading: c = Color.FromRgb(0x2F, 0x6F, 0x73); break;
                case UpdateState.Disabled: c = Color.FromRgb(0xB3, 0x73, 0x0A); break;
                // Idle without a loader shows the same amber as Disabled.
                default: c = UpdateService.HasLoader ? Color.FromRgb(0x1F, 0x8A, 0x55) : Color.FromRgb(0xB3, 0x73, 0x0A); break;
            }
            StatusDot.Fill = new SolidColorBrush(c);

            var busy = UpdateService.State == UpdateState.Checking
                    || UpdateService.State == UpdateState.Downloading;
            CheckBtn.IsEnabled = !busy;
            CheckBtn.Content = busy ? "Checking…" : "Check now";

            // the status line reports every outcome itself, including failure, so the strip stays hidden
            MessageStrip.Visibility = Visibility.Collapsed;
        }

        private void AutoSwitch_Changed(object sender, RoutedEventArgs e)
        {
            if (_init) return;
            UpdateService.SetAutoUpdate(AutoSwitch.IsChecked == true);
        }

        private async void Check_Click(object sender, RoutedEventArgs e)
        {
            // Disabled before the await so a second click cannot start a parallel check. Render
            // re-enables it from the service state.
            CheckBtn.IsEnabled = false;
            var failed = false;
            try
            {
                // the network and the loader stage run off the UI thread; Revit stays responsive
                await Task.Run(() => UpdateService.CheckAsync(true));
            }
            catch (Exception ex)
            {
                Message.Text = ex.Message;
                failed = true;
            }
            finally
            {
                Render();
                if (failed) MessageStrip.Visibility = Visibility.Visible;
            }
        }

        private void Notes_Click(object sender, RoutedEventArgs e)
        {
            var url = UpdateService.AvailableNotes ?? "https://storefront.example/download#notes";
            // only a web address is handed to the shell
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                return;
            // UseShellExecute must be true for a URL to open in the default browser rather than be
            // run as a program.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { /* no browser handler - nothing useful to do */ }
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            LicenseManager.OpenWeb("/download");
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
