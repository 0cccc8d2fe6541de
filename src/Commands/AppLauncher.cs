/*
 * Turns a shell slug into the matching window. The slug is lowercased, so a null slug matches no
 * case and does nothing. "hub", "link" and "audit" must pass the license gate and then open a
 * modeless window. "license" and "settings" open modal dialogs. "parapets" shows the catalog and
 * then opens whatever it picked.
 */
using RevitElementHub.Commands;
using RevitElementHub.Views;
using RevitElementHub.Views.Shell;
using Autodesk.Revit.UI;

namespace RevitElementHub.Commands
{
    internal static class AppLauncher
    {
        public static void Open(string slug, UIApplication app)
        {
            // Checked before the slug is read, so every slug, including "license" and "settings",
            // needs an active document.
            if (app?.ActiveUIDocument == null) throw new System.InvalidOperationException("Open a document first");
            var ui = app.ActiveUIDocument;
            switch ((slug ?? "").ToLowerInvariant())
            {
                case "hub":    if (!Gate.Check("hub"))   return; new HubWindow(ui).Show();   break;
                case "link":   if (!Gate.Check("link"))  return; new LinkWindow(ui).Show();  break;
                case "audit":  if (!Gate.Check("audit")) return; new AuditWindow(ui).Show(); break;
                case "license":new LicenseWindow("hub").ShowDialog(); break;
                // The shell's rail: the apps catalog (the app picked there opens once it closes)
                // and the update settings.
                case "parapets":
                    var catalog = new CatalogWindow();
                    catalog.ShowDialog();
                    // Recursive call, so the picked app goes through the same switch and license
                    // gate as a direct launch.
                    if (catalog.OpenSlug != null) Open(catalog.OpenSlug, app);
                    break;
                case "settings": new UpdateWindow().ShowDialog(); break;
            }
        }
    }
}
