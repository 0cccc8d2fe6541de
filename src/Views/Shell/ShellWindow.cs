/*
 * Declares the toast message kinds and a command availability check.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitElementHub.Views.Shell
{
    public enum ToastKind
    {
        Success,
        Error,
        Warning,
        Info
    }

    public class ElementHubAvailability : IExternalCommandAvailability
    {
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            // The command is enabled only when there is an active UI document and it has a
            // document; the first test short-circuits, so the second is never reached on null.
            return applicationData.ActiveUIDocument != null && applicationData.ActiveUIDocument.Document != null;
        }
    }
}
