using System.Collections.Generic;
using System.Linq;

namespace RevitElementHub.Licensing
{
    /// <summary>One Parapet app as the licence window and the apps catalog show it.</summary>
    internal sealed class ProductInfo
    {
        /// <summary>The id the licence server, the gate and the ribbon use, e.g. "hub".</summary>
        public string Slug;
        public string Name;
        public string Tagline;
        /// <summary>Free apps need no licence; the others start with a 30-day trial.</summary>
        public bool IsFree;
        /// <summary>The app's page on the vendor's site, handed to LicenseManager.OpenWeb.</summary>
        public string WebPath;
        /// <summary>The icon name: "hub" stands for the embedded hub16.png and hub32.png.</summary>
        public string Icon;
    }

    /// <summary>The apps this build carries.</summary>
    internal static class ProductCatalog
    {
        public static readonly IReadOnlyList<ProductInfo> All = new List<ProductInfo>
        {
            new ProductInfo { Slug = "hub", Name = "Parapet Hub", Icon = "hub", WebPath = "/apps/hub",
                Tagline = "Elements, parameters and category actions, in bulk." },
            new ProductInfo { Slug = "link", Name = "Parapet Link", Icon = "link", WebPath = "/apps/link",
                Tagline = "Excel, CSV and Google Sheets, linked to the model." },
            new ProductInfo { Slug = "audit", Name = "Parapet Audit", Icon = "audit", WebPath = "/apps/audit", IsFree = true,
                Tagline = "Find, trace and clean imported CAD." },
        };

        /// <summary>The catalog window's name for the same list.</summary>
        public static IReadOnlyList<ProductInfo> Apps => All;

        /// <summary>The app with this slug, or null.</summary>
        public static ProductInfo Get(string slug) => All.FirstOrDefault(p => p.Slug == slug);
    }
}
