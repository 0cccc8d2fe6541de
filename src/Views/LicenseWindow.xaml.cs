/*
 * Shows a license dialog with one tab per catalog product, where the user can start a trial,
 * activate or deactivate a key, or open the web page for the selected tab. The constructor fixes
 * the gating product, builds the tabs and calls Refresh. Refresh reads LicenseManager state for
 * the current tab and rebuilds every status text, panel visibility and tab dot. Trial, activate
 * and deactivate requests all go through Run, which uses a busy flag to block re-entry while the
 * async call is awaited, then refreshes with the success or error message. Closing sets
 * DialogResult from whether the gating product is usable.
 */
using System;
using System.Windows;
using System.Windows.Input;
using RevitElementHub.Licensing;

namespace RevitElementHub.Views
{
  public partial class LicenseWindow : Window
  {
    // The product whose tab is shown. Starts as the app that opened the
    // window; a tab at the top of the window switches between the products.
    private string _product;
    /// <summary>
    /// The product that opened the window; unlike _product it never changes, and Continue
    /// visibility and the Close result are decided from it alone.
    /// </summary>
    private readonly string _gateProduct;
    /// <summary>
    /// True while Run awaits a license call; Run returns at once while it is set, so a second click
    /// or Enter press cannot start an overlapping request.
    /// </summary>
    private bool _busy;

    public LicenseWindow(string product)
    {
      InitializeComponent();
      _gateProduct = product;
      _product = product;
      VersionText.Text = "v" + LicenseManager.PluginVersion + "  ·  Revit " + RevitCompat.RevitVersion;
      MachineText.Text = "Computer ID " + LicenseManager.MachineId;
      // The tabs must exist before Refresh, because Refresh ends in UpdateDots, which walks
      // Tabs.Children.
      BuildTabs();
      Refresh();
    }

    // ----- tabs ------------------------------------------------------

    private void BuildTabs()
    {
      Tabs.Children.Clear();
      foreach (var p in ProductCatalog.All)
      {
        var rb = new System.Windows.Controls.RadioButton
        {
          Style = (Style)FindResource("Tab"),
          GroupName = "apps",
          Tag = p.Slug,
          IsChecked = p.Slug == _product
        };
        var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
          Text = p.Name.Replace("Parapet ", ""),
          FontWeight = FontWeights.SemiBold,
          Foreground = (System.Windows.Media.Brush)FindResource("Ink")
        });
        // Tiny status dot: green = licensed (or free), grey = not.
        var dot = new System.Windows.Controls.Border
        {
          Width = 8,
          Height = 8,
          CornerRadius = new CornerRadius(4),
          Margin = new Thickness(8, 0, 0, 0),
          VerticalAlignment = System.Windows.VerticalAlignment.Center,
          Tag = "dot"
        };
        stack.Children.Add(dot);
        rb.Content = stack;
        // The handler is subscribed after IsChecked was set in the initializer, so checking the
        // starting tab does not fire an extra Refresh; the constructor calls Refresh itself.
        rb.Checked += (_, __) =>
        {
          _product = (string)((System.Windows.Controls.RadioButton)rb).Tag;
          Refresh();
        };
        Tabs.Children.Add(rb);
      }
      UpdateDots();
    }

    private void UpdateDots()
    {
      foreach (System.Windows.Controls.RadioButton rb in Tabs.Children)
      {
        var stack = (System.Windows.Controls.StackPanel)rb.Content;
        // Index 1 is the dot, since BuildTabs adds it after the name TextBlock; changing that
        // order breaks this cast.
        var dot = (System.Windows.Controls.Border)stack.Children[1];
        var slug = (string)rb.Tag;
        string _;
        // A free product shows green even when no license record exists.
        bool ok = LicenseManager.IsLicensed(slug, out _) || ProductCatalog.Get(slug).IsFree;
        dot.Background = new System.Windows.Media.SolidColorBrush(ok
          ? System.Windows.Media.Color.FromRgb(0x1F, 0x8A, 0x55)
          : System.Windows.Media.Color.FromRgb(0xC2, 0xC2, 0xC2));
      }
    }

    private void Refresh(string message = null, bool isError = true)
    {
      var product = ProductCatalog.Get(_product);
      var info = LicenseManager.Current(_product);
      string reason;
      bool licensed = LicenseManager.IsLicensed(_product, out reason);

      ProductName.Text = product.Name;
      ProductTagline.Text = product.Tagline;

      if (product.IsFree)
      {
        StatusTitle.Text = "Free app — no license needed";
        StatusDetail.Text = info != null
          ? "Registered on this computer. Thank you for using Parapet!"
          : "It registers itself the first time you open it.";
        TrialPanel.Visibility = Visibility.Collapsed;
        ActivatePanel.Visibility = Visibility.Collapsed;
        DeactivateBtn.Visibility = Visibility.Collapsed;
        BuyBtn.Content = "Learn more on product.example";
        // Forced true so that a free product's gate tab still offers Continue.
        licensed = true;
      }
      else
      {
        BuyBtn.Content = "Buy / manage subscription";
        ActivatePanel.Visibility = Visibility.Visible;

        if (info == null)
        {
          StatusTitle.Text = "No license on this computer";
          StatusDetail.Text = "Start a free 30-day trial or enter a license key to continue.";
          TrialPanel.Visibility = Visibility.Visible;
          DeactivateBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
          StatusTitle.Text = info.Describe();
          var who = string.IsNullOrEmpty(info.Email) ? "" : info.Email + "  ·  ";
          StatusDetail.Text = licensed
            ? who + (info.IsTrial ? "Trial ends " + info.PeriodEndsUtc.ToLocalTime().ToString("d") + ". Subscribe any time to keep working without interruption."
                                  : "Key " + Mask(info.Key) + "  ·  valid through " + info.PeriodEndsUtc.ToLocalTime().ToString("d"))
            : who + reason;
          TrialPanel.Visibility = Visibility.Collapsed;
          // Deactivate is offered only for key licenses, never for trials.
          DeactivateBtn.Visibility = info.IsTrial ? Visibility.Collapsed : Visibility.Visible;
        }

        // Cleared unless a working non-trial license exists, so a key shown on another tab does
        // not linger after a tab switch.
        KeyBox.Text = licensed && info != null && !info.IsTrial ? info.Key : "";
      }
      // Continue appears only on the tab of the product that opened the window, and only when that
      // product is usable.
      ContinueBtn.Visibility = _product == _gateProduct && licensed ? Visibility.Visible : Visibility.Collapsed;

      UpdateDots();
      if (message == null)
        Message.Visibility = Visibility.Collapsed;
      else
      {
        Message.Text = message;
        Message.Foreground = new System.Windows.Media.SolidColorBrush(isError
          ? System.Windows.Media.Color.FromRgb(0xC2, 0x3A, 0x3A)
          : System.Windows.Media.Color.FromRgb(0x1F, 0x8A, 0x55));
        Message.Visibility = Visibility.Visible;
      }
    }

    private static string Mask(string key)
    {
      // Keys shorter than 8 characters are returned unmasked. A 24-character key shows its first 8
      // characters, an ellipsis and its last 4, hiding the middle 12.
      if (string.IsNullOrEmpty(key) || key.Length < 8) return key;
      return key.Substring(0, 8) + "…" + key.Substring(key.Length - 4);
    }

    private void SetBusy(bool busy)
    {
      _busy = busy;
      // A single chained assignment disables or enables all three action buttons together.
      TrialBtn.IsEnabled = ActivateBtn.IsEnabled = DeactivateBtn.IsEnabled = !busy;
      Cursor = busy ? System.Windows.Input.Cursors.Wait : System.Windows.Input.Cursors.Arrow;
    }

    private async System.Threading.Tasks.Task Run(Func<System.Threading.Tasks.Task<LicenseResult>> action, string successMsg)
    {
      if (_busy) return;
      SetBusy(true);
      try
      {
        var r = await action();
        // Both outcomes call Refresh, so the status reflects whatever the manager now holds, with
        // the message in green on success and red otherwise.
        if (r.Ok) Refresh(successMsg, false);
        else Refresh(r.Error ?? "Something went wrong.");
      }
      catch (Exception ex) { Refresh(ex.Message); }
      finally { SetBusy(false); }
    }

    // ----- handlers --------------------------------------------------

    private async void TrialBtn_Click(object sender, RoutedEventArgs e)
    {
      var product = _product;
      await Run(() => LicenseManager.StartTrialAsync(product, TrialEmail.Text),
                "Your 30-day trial is active. Enjoy " + Licensing.ProductCatalog.Get(product).Name + "!");
    }

    private async void ActivateBtn_Click(object sender, RoutedEventArgs e)
    {
      var key = (KeyBox.Text ?? "").Trim();
      // Trimmed keys shorter than 10 characters are rejected here, without calling the manager.
      if (key.Length < 10) { Refresh("Please enter a valid license key."); return; }
      var product = _product;
      await Run(() => LicenseManager.ActivateAsync(product, key), "License activated on this computer.");
    }

    private async void KeyBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key == Key.Enter) { e.Handled = true; ActivateBtn_Click(sender, e); await System.Threading.Tasks.Task.CompletedTask; } }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
      var product = _product;
      // Deactivation runs only after the user confirms with Yes.
      var ok = MessageBox.Show(this,
        "Deactivate " + Licensing.ProductCatalog.Get(product).Name + " on this computer?\n\nThis frees a seat so you can activate the key on another machine.",
        "Deactivate", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
      if (!ok) return;
      await Run(() => LicenseManager.DeactivateAsync(product), "This computer has been deactivated.");
    }

    private void Buy_Click(object sender, RoutedEventArgs e)
    {
      var product = ProductCatalog.Get(_product);
      var info = LicenseManager.Current(_product);
      if (product.IsFree) LicenseManager.OpenWeb(product.WebPath);
      else LicenseManager.OpenWeb(info != null && !info.IsTrial ? "/account?key=" + Uri.EscapeDataString(info.Key ?? "") : "/pricing");
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    { DialogResult = true; Close(); }

    private void Close_Click(object sender, RoutedEventArgs e)
    { DialogResult = LicenseManager.IsLicensed(_gateProduct, out _) || ProductCatalog.Get(_gateProduct).IsFree; Close(); }
  }
}
