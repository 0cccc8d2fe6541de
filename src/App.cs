/*
 * Registers the add-in's ribbon when Revit starts: one tab, an "Apps" panel with three push
 * buttons and an "Account" panel with one, each bound by full type-name string to a command class
 * in this assembly, then starts the background update check. AddButton builds each button's data,
 * and LoadIcon supplies its large and small images from embedded resources. Any exception during
 * startup is reported in a task dialog and returned as Result.Failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace RevitElementHub
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// The tab name doubles as the title of the startup failure dialog.
        /// </summary>
        private const string TabName = "Parapet";

        public Result OnStartup(UIControlledApplication application)
        {
            try
            {
                // The tab may already exist.
                try { application.CreateRibbonTab(TabName); }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }

                // Revit loads each button's command class from this assembly file, so the command
                // strings below must match real type names exactly.
                var assemblyPath = Assembly.GetExecutingAssembly().Location;
                var apps = application.CreateRibbonPanel(TabName, "Apps");

                // Arguments in order: internal button name, caption, command type, icon base name,
                // tooltip, long description and availability class; "hub" resolves to the
                // resources ending in ".hub32.png" and ".hub16.png".
                AddButton(apps, assemblyPath, "ParapetHub", "Hub", "RevitElementHub.Commands.HubCommand", "hub",
                    "Parapet Hub — elements, parameters and 60+ category actions",
                    "Browse elements by category → family → type, edit parameters in bulk and run category-specific actions.\n\nPro · 30-day free trial.",
                    "RevitElementHub.Views.Shell.ElementHubAvailability");
                AddButton(apps, assemblyPath, "ParapetLink", "Link", "RevitElementHub.Commands.LinkCommand", "link",
                    "Parapet Link — Excel, CSV and Google Sheets ↔ Revit",
                    "Link a workbook, CSV file or Google Sheet to the model. Preview the source, map columns to parameters, validate, push — or export and round-trip in bulk.\n\nPro · 30-day free trial.",
                    "RevitElementHub.Views.Shell.ElementHubAvailability");
                AddButton(apps, assemblyPath, "ParapetAudit", "Audit", "RevitElementHub.Commands.AuditCommand", "audit",
                    "Parapet Audit — find, trace and clean imported CAD (free)",
                    "Every imported and linked DWG, where it lives, which views show it, what it weighs — and safe cleanup.\n\nFree.",
                    "RevitElementHub.Views.Shell.ElementHubAvailability");

                // The long description is null here, so AddButton leaves LongDescription unset,
                // and this button uses a different availability class from the three app buttons.
                AddButton(application.CreateRibbonPanel(TabName, "Account"), assemblyPath, "ParapetLicense", "Licenses",
                    "RevitElementHub.Commands.LicenseCommand", "license",
                    "Trials, license keys and subscriptions for all Parapet apps", null,
                    "RevitElementHub.Commands.AlwaysAvailable");

                // "Update automatically" checks in the background from here on.
                Updates.UpdateService.StartBackground();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Only the exception message is shown, not its type or stack.
                TaskDialog.Show(TabName, "Failed to initialize Parapet: " + ex.Message);
                return Result.Failed;
            }
        }

        private static void AddButton(RibbonPanel panel, string assemblyPath, string name, string text, string command,
            string icon, string tooltip, string longDesc, string availability)
        {
            var data = new PushButtonData(name, text, assemblyPath, command) { ToolTip = tooltip };
            // Null or empty text leaves LongDescription at its default.
            if (!string.IsNullOrEmpty(longDesc)) data.LongDescription = longDesc;
            // A missing or unreadable resource yields null, which leaves the button without that
            // image rather than failing startup.
            data.LargeImage = LoadIcon(icon + "32.png");
            data.Image = LoadIcon(icon + "16.png");

            // AddItem returns a RibbonItem; availability is set only when the result really is a
            // PushButton and a class name was given.
            var button = panel.AddItem(data) as PushButton;
            if (button != null && !string.IsNullOrEmpty(availability))
                button.AvailabilityClassName = availability;
        }

        internal static BitmapImage LoadIcon(string name)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var resource = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
                if (resource == null) return null;

                using (Stream stream = asm.GetManifestResourceStream(resource))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole stream during EndInit, which is what lets the stream
                    // be disposed when the using block ends.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    // Freezing makes the image read-only so it can be used from threads other than
                    // the one that created it.
                    image.Freeze();
                    return image;
                }
            }
            catch
            {
                // Any failure, like a missing resource, yields null.
                return null;
            }
        }

        /// <summary>
        /// Returns success without undoing anything set up in OnStartup.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
