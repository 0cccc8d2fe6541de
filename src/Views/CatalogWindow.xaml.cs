/*
 * Shows a catalog of apps as cards. The window is first filled from the local product list, then
 * that list is replaced by the products fetched from the licensing server's config once the window
 * has loaded. Each card shows an icon, a name, a status chip, a version and a description, plus
 * one button. Apps whose command class exists in this assembly close the window and leave their
 * slug in OpenSlug for the caller to launch. Other apps open a web page. If the fetch fails, the
 * local cards stay in place and the Empty text says so.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RevitElementHub.Licensing;
using RevitElementHub.Updates;

namespace RevitElementHub.Views
{
    public partial class CatalogWindow : Window
    {
        /// <summary>
        /// A flattened product entry. Both the local and the remote catalog are mapped into it
        /// before Render builds cards from it.
        /// </summary>
        sealed class Row
        {
            public string Slug, Name, Tagline, Summary, Kind, Status, Version;
            public bool Installed;
        }

        // the apps this build actually loads, and the command that opens each one here
        static readonly Dictionary<string, string> Installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "hub",   "RevitElementHub.Commands.HubCommand" },
            { "link",  "RevitElementHub.Commands.LinkCommand" },
            { "audit", "RevitElementHub.Commands.AuditCommand" }
        };

        // the slug to launch after the window closes, or null to just close
        public string OpenSlug { get; private set; }

        public CatalogWindow()
        {
            InitializeComponent();
            RenderLocal();
            // The local cards are drawn in the constructor. The network call waits for Loaded, so
            // the window is already on screen when it starts. The await resumes on the UI thread,
            // where the controls are touched.
            Loaded += async (s, e) => await LoadRemoteAsync();
        }

        // what is in this build, painted immediately - no flicker before the network answers
        private void RenderLocal()
        {
            // Every app in the local catalog is treated as installed and live, with no summary and
            // no version.
            Render(ProductCatalog.Apps.Select(p => new Row
            {
                Slug = p.Slug, Name = p.Name, Tagline = p.Tagline,
                Kind = p.IsFree ? "free" : "paid", Status = "live", Installed = true
            }).ToList());
            // This is set after Render, so the loading note stays beside the local cards until the
            // fetch finishes.
            Empty.Text = "Loading the catalog from storefront.example…";
        }

        // the live catalog replaces the local one where the two overlap
        private async Task LoadRemoteAsync()
        {
            try
            {
                var cfg = MiniJson.Obj(MiniJson.ParseObject(
                    await SignedFetch.Http.GetStringAsync(LicenseManager.ApiBase + "/config")), "products");
                // Without a "products" object, the local cards stay and only the loading note is
                // cleared.
                if (cfg == null) { Empty.Text = ""; return; }

                var rows = new List<Row>();
                foreach (var kv in cfg)
                {
                    var p = kv.Value as Dictionary<string, object>;
                    if (p == null) continue;
                    var status = MiniJson.Str(p, "status", "live");
                    // Retired products are left out entirely. A missing status counts as live.
                    if (status == "retired") continue;
                    // A product counts as installed only when its slug is a key in Installed and
                    // the command class named there loads from this assembly. A listed slug with
                    // no such type gets a web button instead.
                    rows.Add(new Row
                    {
                        Slug = kv.Key,
                        Name = MiniJson.Str(p, "name", kv.Key),
                        Tagline = MiniJson.Str(p, "tagline", ""),
                        Summary = MiniJson.Str(p, "summary", ""),
                        Kind = MiniJson.Str(p, "kind", "paid"),
                        Status = status,
                        Version = MiniJson.Str(p, "version", ""),
                        Installed = Installed.ContainsKey(kv.Key)
                                    && typeof(CatalogWindow).Assembly.GetType(Installed[kv.Key], false) != null
                    });
                }
                // this build's apps first, then what is live, then what is coming
                rows.Sort((a, b) =>
                {
                    // Installed rows sort ahead of all others. Within each group, Rank orders
                    // live, then beta, then coming soon, then any other status. For example, a
                    // beta app in this build comes before a live app that is not in it.
                    var ia = a.Installed ? 0 : 1;
                    var ib = b.Installed ? 0 : 1;
                    if (ia != ib) return ia - ib;
                    return Rank(a.Status).CompareTo(Rank(b.Status));
                });
                // The remote list fully replaces the local one, so a local app that is absent from
                // the server config disappears from the window.
                Render(rows);
                Empty.Text = "";
            }
            catch
            {
                // Any failure in fetching or reading the config lands here. The cards already
                // drawn, which are the local ones, are kept.
                Empty.Text = "storefront.example is not reachable right now - showing the apps in this build.";
            }
        }

        /// <summary>
        /// Unknown statuses rank 3, after coming_soon.
        /// </summary>
        private static int Rank(string status)
        {
            switch (status)
            {
                case "live": return 0;
                case "beta": return 1;
                case "coming_soon": return 2;
                default: return 3;
            }
        }

        private void Render(List<Row> rows)
        {
            // Every card is cleared first, so each call redraws the whole list.
            List.Children.Clear();
            foreach (var r in rows)
            {
                var card = new Border { Style = (Style)FindResource("RowCard"),
                                        Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 8) };
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var logo = new Image { Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
                // The icon and web path come from the local catalog. A slug that exists only
                // remotely has no entry here, so it falls back to the "apps" icon and a generated
                // page path.
                var info = Licensing.ProductCatalog.Apps.FirstOrDefault(p => p.Slug == r.Slug);
                logo.Source = Ribbon.RibbonBuilder.LoadIcon("catalog-" + r.Slug, info != null ? info.Icon : "apps", 32);
                grid.Children.Add(logo);

                var body = new StackPanel();
                Grid.SetColumn(body, 1);
                var title = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                title.Children.Add(new TextBlock { Text = r.Name, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
                                                   Foreground = (Brush)FindResource("Ink"), VerticalAlignment = VerticalAlignment.Center });
                // The chip is accented for apps in this build and for any live app.
                title.Children.Add(Chip(StatusLabel(r), r.Installed || r.Status == "live"));
                // Versions show only for installed apps. Local rows never carry a version, so one
                // appears only after the remote load.
                if (!string.IsNullOrEmpty(r.Version) && r.Installed)
                    title.Children.Add(new TextBlock { Text = "v" + r.Version, Style = (Style)FindResource("Mono"),
                                                       FontSize = 10.5, Foreground = (Brush)FindResource("Muted"),
                                                       Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                body.Children.Add(title);
                // Summary is shown when present, otherwise Tagline. Local rows have no summary, so
                // they show their tagline.
                body.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(r.Summary) ? r.Tagline : r.Summary,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("Muted"),
                    Margin = new Thickness(0, 3, 12, 0)
                });
                grid.Children.Add(body);

                // an app in this build opens here; anything else goes to its page on the site
                Button action;
                if (r.Installed)
                {
                    action = new Button { Content = "Open", Style = (Style)FindResource("Primary") };
                    // The slug is copied into a local so that each button's handler keeps its own
                    // row's slug.
                    var slug = r.Slug;
                    action.Click += (s, e) => { OpenSlug = slug; Close(); };
                }
                else
                {
                    action = new Button { Content = r.Status == "coming_soon" ? "Learn more" : "See on storefront.example" };
                    var slug = r.Slug;
                    // Without a local entry, the slug is escaped into a query string, so "my app"
                    // opens "/app?p=my%20app".
                    action.Click += (s, e) => LicenseManager.OpenWeb(info != null ? info.WebPath : "/app?p=" + Uri.EscapeDataString(slug));
                }
                action.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(action, 2);
                grid.Children.Add(action);

                card.Child = grid;
                List.Children.Add(card);
            }
        }

        /// <summary>
        /// Coming soon and beta override the price label. Otherwise any kind other than "free"
        /// reads "Pro"; for example, an installed paid app reads "Pro · in this build".
        /// </summary>
        private static string StatusLabel(Row r)
        {
            if (r.Status == "coming_soon") return "Coming soon";
            if (r.Status == "beta") return r.Installed ? "Beta · in this build" : "Beta";
            if (r.Installed) return (r.Kind == "free" ? "Free" : "Pro") + " · in this build";
            return r.Kind == "free" ? "Free" : "Pro";
        }

        private Border Chip(string text, bool accent)
        {
            var b = new Border
            {
                Style = (Style)FindResource(accent ? "ChipAccent" : "Chip"),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            b.Child = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold };
            return b;
        }

        private void Web_Click(object sender, RoutedEventArgs e) { LicenseManager.OpenWeb("/apps"); }
        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
