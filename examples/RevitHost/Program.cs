// Plays Revit's part for the add-in, and no more: reads the manifest, loads the assembly it names,
// creates the application class, calls OnStartup over a small model, prints the ribbon it got,
// then checks each button's availability class and runs its command by class name.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

string dir = AppContext.BaseDirectory;
var addIn = XDocument.Load(Path.Combine(dir, "ParapetHub.addin")).Root.Element("AddIn");
string asmPath = Path.Combine(dir, addIn.Element("Assembly").Value);
string className = addIn.Element("FullClassName").Value;
Console.WriteLine($"Manifest: {addIn.Attribute("Type").Value} {className} in {Path.GetFileName(asmPath)}");

// The vendor's API is a stand-in on 127.0.0.1: it refuses licence requests and can't sign.
using var vendor = VendorApi.VendorApiServer.Start();
Environment.SetEnvironmentVariable("PARAPET_API_BASE", vendor.BaseUrl);

var asm = Assembly.LoadFrom(asmPath);
var app = (IExternalApplication)Activator.CreateInstance(asm.GetType(className, true));

// A small model: one level, a plan view on it and a wall.
var doc = new Document("Example", Path.Combine(Path.GetTempPath(), "Example.rvt"));
var level = doc.Add(new Level(doc) { Name = "Level 1", Category = Category.GetCategory(doc, BuiltInCategory.OST_Levels) });
doc.ActiveView = doc.Add(new ViewPlan(doc) { Name = "Level 1", LevelId = level.Id });
doc.Add(new Element(doc) { Name = "Wall 1", Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), LevelId = level.Id });
var uiApp = new UIApplication(doc);
ExternalEvent.HostApplication = uiApp;

var ui = new UIControlledApplication();
Console.WriteLine("OnStartup: " + app.OnStartup(ui));
foreach (string tab in ui.Tabs)
{
    Console.WriteLine("Tab " + tab);
    foreach (var panel in ui.GetRibbonPanels(tab))
    {
        Console.WriteLine("  Panel " + panel.Name);
        foreach (var item in panel.GetItems())
            Console.WriteLine($"    {item.ItemText} ({item.Name}): {(item as PushButton)?.ClassName}, availability {(item as PushButton)?.AvailabilityClassName ?? "-"}");
    }
}

foreach (var button in ui.Panels.SelectMany(p => p.GetItems()).OfType<PushButton>())
{
    Console.Write(button.ItemText + ": ");
    try
    {
        var cmdAsm = Assembly.LoadFrom(button.AssemblyName);
        if (!string.IsNullOrEmpty(button.AvailabilityClassName))
        {
            var avail = (IExternalCommandAvailability)Activator.CreateInstance(cmdAsm.GetType(button.AvailabilityClassName, true));
            bool on = avail.IsCommandAvailable(uiApp, new CategorySet());
            Console.Write("available " + on + ", ");
            if (!on) { Console.WriteLine(); continue; }
        }
        var cmd = (IExternalCommand)Activator.CreateInstance(cmdAsm.GetType(button.ClassName, true));
        string message = "";
        var result = cmd.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
        Console.WriteLine("Result " + result + (message.Length > 0 ? ", message: " + message : ""));
    }
    catch (Exception ex) { Console.WriteLine("not run: " + ex.GetType().Name + ": " + ex.Message); }
}
app.OnShutdown(ui);
