/*
 * Ribbon commands that put each tool behind a license gate before opening its window. Gate.Check
 * first tries the stored license. If that fails, it shows the license dialog for that product.
 * Each command turns a declined gate into Cancelled, and any exception into Failed with the
 * exception text passed back to Revit through message.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Commands;
using RevitElementHub.Licensing;
using RevitElementHub.Views;

namespace RevitElementHub.Commands
{
    internal static class Gate
    {
        public static bool Check(string product)
        {
            if (LicenseManager.EnsureLicensed(product, out _)) return true;
            var w = new LicenseWindow(product);
            // Two conditions must both hold: the dialog must return true and a fresh IsLicensed
            // check must succeed. Closing the dialog, or accepting it without a valid license,
            // yields false.
            return w.ShowDialog() == true && LicenseManager.IsLicensed(product, out _);
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class HubCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string message, ElementSet elements)
        {
            // Show is modeless, so Execute returns Succeeded while the window stays open.
            try { if (!Gate.Check("hub")) return Result.Cancelled; new HubWindow(c.Application.ActiveUIDocument).Show(); return Result.Succeeded; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class LinkCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string message, ElementSet elements)
        {
            try { if (!Gate.Check("link")) return Result.Cancelled; new LinkWindow(c.Application.ActiveUIDocument).Show(); return Result.Succeeded; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class AuditCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string message, ElementSet elements)
        {
            try
            {
                if (!Gate.Check("audit")) return Result.Cancelled;
                var uiDoc = c.Application.ActiveUIDocument;
                var doc = uiDoc.Document;
                new AuditWindow(uiDoc).Show();
                return Result.Succeeded;
            }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }


    // Open the license window from the ribbon.
    [Transaction(TransactionMode.Manual)]
    public class LicenseCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData c, ref string message, ElementSet elements)
        {
            // No gate runs here, so the license window can always be reached, and it is fixed to
            // the "hub" product.
            try { new LicenseWindow("hub").ShowDialog(); return Result.Succeeded; }
            catch (Exception ex) { message = ex.Message; return Result.Failed; }
        }
    }


    /// <summary>
    /// Keeps the command enabled even with no document open, unlike ElementHubAvailability.
    /// </summary>
    public class AlwaysAvailable : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication a, CategorySet s) => true;
    }
}
