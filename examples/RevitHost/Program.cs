// The host's part, as Revit does it, against the Revit API stand-in (stubs/RevitAPI):
// manifest -> assembly -> OnStartup -> ribbon -> Idling -> each button clicked -> raised events run -> OnShutdown.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var manifestPath = Path.Combine(AppContext.BaseDirectory, "PelnoTia.Addin.addin");
var addIn = XDocument.Load(manifestPath).Root.Element("AddIn");
// Assembly is resolved against the manifest's folder, and Path.Combine returns it unchanged when
// it is already a rooted path.
var assemblyPath = Path.Combine(Path.GetDirectoryName(manifestPath), addIn.Element("Assembly").Value);
var className = addIn.Element("FullClassName").Value;
Console.WriteLine($"Manifesto: {addIn.Element("Name").Value} -> {className} em {Path.GetFileName(assemblyPath)}");

// The project is opened before OnStartup, so the commands clicked later find an ActiveUIDocument.
var uiApp = new UIApplication { ActiveUIDocument = new UIDocument(new Document("Projeto1")) };
var host = new UIControlledApplication(uiApp);
// throwOnError turns a wrong FullClassName into an exception instead of a null type, and the cast
// throws when the class does not implement IExternalApplication.
var app = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, throwOnError: true));
Console.WriteLine("OnStartup: " + app.OnStartup(host));

foreach (var (tab, panels) in host.Tabs)
{
    Console.WriteLine("Aba " + tab);
    foreach (var panel in panels)
    {
        Console.WriteLine("  Painel " + panel.Name);
        foreach (PushButton button in panel.GetItems())
            Console.WriteLine($"    [{button.ItemText.Replace('\n', ' ')}] {button.ClassName} - {button.ToolTip}");
    }
}

// Panes are read after one Idling, so a Show done by an Idling handler is reflected in IsShown.
host.RaiseIdling();
foreach (var pane in uiApp.Panes.Values)
    Console.WriteLine($"Idling: painel encaixável '{pane.Title}' ({pane.Provider.GetType().Name}) visível = {pane.IsShown()}");

foreach (PushButton button in host.Tabs.Values.SelectMany(panels => panels).SelectMany(panel => panel.GetItems()))
{
    string message = null;
    Console.WriteLine($"Clique {button.Name}: {button.Click(uiApp, ref message)} {message}");
}

// Handlers raised by the clicks run only here, and an event raised twice before this point runs
// once.
Console.WriteLine("Eventos externos executados: " + ExternalEvent.RunRaised(uiApp));
// Units are read after the events so that units set by a handler appear, and a spec that was never
// set prints feetFractionalInches.
var units = uiApp.ActiveUIDocument.Document.GetUnits();
Console.WriteLine("Unidades do projeto: comprimento " + units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId()
    + ", massa " + units.GetFormatOptions(SpecTypeId.Mass).GetUnitTypeId());
Console.WriteLine("OnShutdown: " + app.OnShutdown(host));
