// Stand-in for Revit's API: the UI side (application, ribbon, commands, documents, dialogs, events).
// Ribbon calls are recorded; TaskDialog prints its text; ExternalEvent.Raise runs its handler at once.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ElementSet : List<Element> { }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    public class UIControlledApplication
    {
        public List<string> Tabs { get; } = new();
        public List<RibbonPanel> Panels { get; } = new();

        public void CreateRibbonTab(string name)
        {
            if (Tabs.Contains(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("A tab with the name " + name + " already exists.");
            Tabs.Add(name);
        }

        /// <summary>
        /// Revit refuses a second panel with the same name on a tab, while this stub adds it.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tab, string name)
        {
            if (!Tabs.Contains(tab)) throw new Autodesk.Revit.Exceptions.ArgumentException("No tab named " + tab + ".");
            var p = new RibbonPanel(tab, name);
            Panels.Add(p);
            return p;
        }

        public List<RibbonPanel> GetRibbonPanels(string tab) => Panels.Where(p => p.Tab == tab).ToList();
    }

    public class RibbonItemData
    {
        public RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new();
        public IList<RibbonItem> GetItems() => Items.ToList();

        public RibbonItem AddItem(RibbonItemData data)
        {
            if (Items.Any(i => i.Name == data.Name)) throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + data.Name + " already exists.");
            RibbonItem item = data is PushButtonData b
                ? new PushButton { AssemblyName = b.AssemblyName, ClassName = b.ClassName }
                : new RibbonItem();
            item.Name = data.Name;
            item.ItemText = data.Text;
            Items.Add(item);
            return item;
        }
    }

    public class TaskDialog
    {
        /// <summary>Where the stand-in prints dialogs; the host may point it elsewhere.</summary>
        public static TextWriter Output { get; set; } = Console.Out;
        public static TaskDialogResult Show(string title, string text)
        {
            Output.WriteLine("[TaskDialog] " + title + ": " + text);
            return TaskDialogResult.Close;
        }
    }

    public enum TaskDialogResult { Close }

    public class UIApplication
    {
        public UIApplication(Document doc = null) { ActiveUIDocument = doc == null ? null : new UIDocument(doc); }
        /// <summary>
        /// Settable here, while Revit's ActiveUIDocument is read-only.
        /// </summary>
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document doc) { Document = doc; Selection = new Selection.Selection(); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public List<ElementId> Shown { get; } = new();
        /// <summary>
        /// Records the ids, each call replacing the last, where Revit zooms the view to show them.
        /// </summary>
        public void ShowElements(ICollection<ElementId> ids) { Shown.Clear(); Shown.AddRange(ids); }
        public void ShowElements(ElementId id) => ShowElements(new List<ElementId> { id });
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>
    /// Revit also defines Pending, Denied and TimedOut, while Raise here always returns Accepted.
    /// </summary>
    public enum ExternalEventRequest { Accepted }

    /// <summary>The host's event queue: Raise runs the handler at once with the stand-in UIApplication.</summary>
    public class ExternalEvent : IDisposable
    {
        /// <summary>The application a raised handler gets; the host sets it.</summary>
        public static UIApplication HostApplication { get; set; }
        readonly IExternalEventHandler _handler;
        ExternalEvent(IExternalEventHandler h) { _handler = h; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler);
        public ExternalEventRequest Raise() { _handler.Execute(HostApplication); return ExternalEventRequest.Accepted; }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        List<ElementId> _ids = new();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => _ids = ids.ToList();
    }
}
