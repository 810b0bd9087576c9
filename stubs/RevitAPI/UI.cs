// Stand-in for the Revit API (Autodesk.Revit.UI, .UI.Events): ribbon, dockable panes, external commands and events,
// only the members the add-in uses, plus the host's controls (marked "Host:"). Not the real RevitAPIUI.dll.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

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

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public enum TaskDialogResult { Close = 8 }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // This stub only writes the title and instruction to the console and always returns
            // Close; Revit shows a modal dialog and returns the button the user chose.
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        /// <summary>Host: the element types whose placement was requested, in order.</summary>
        public List<ElementType> PlacementRequests { get; } = new List<ElementType>();

        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            if (Document.IsModifiable) throw new InvalidOperationException("A transaction is open.");
            PlacementRequests.Add(elementType);
        }
    }

    public class UIApplication
    {
        /// <summary>Host: the registered dockable panes.</summary>
        public Dictionary<DockablePaneId, DockablePane> Panes { get; } = new Dictionary<DockablePaneId, DockablePane>();
        /// <summary>Host: set to open a project; null when none is open.</summary>
        public UIDocument ActiveUIDocument { get; set; }
        public DockablePane GetDockablePane(DockablePaneId id) => Panes.TryGetValue(id, out var pane) ? pane : null;
    }

    public class UIControlledApplication
    {
        /// <summary>Host: the ribbon tabs with their panels, in creation order.</summary>
        public Dictionary<string, List<RibbonPanel>> Tabs { get; } = new Dictionary<string, List<RibbonPanel>>();
        public UIApplication Application { get; }
        public event EventHandler<IdlingEventArgs> Idling;

        public UIControlledApplication(UIApplication application) { Application = application; }

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.ContainsKey(tabName)) throw new ArgumentException("Tab " + tabName + " already exists.");
            Tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => Tabs[tabName].ToList();

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel { Name = panelName };
            Tabs[tabName].Add(panel);
            return panel;
        }

        /// <summary>Keeps the provider; pane content (WPF) is not built here. One pane per id.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
            => Application.Panes[id] = new DockablePane { Title = title, Provider = provider };

        /// <summary>Host: Revit is idle.</summary>
        public void RaiseIdling() => Idling?.Invoke(Application, new IdlingEventArgs());
    }

    public class RibbonItemData
    {
        public string Name { get; set; }
        public string Text { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
    }

    public class RibbonItem
    {
        public string Name { get; internal set; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public string AssemblyName { get; internal set; }
        public string ClassName { get; internal set; }

        /// <summary>Host: a click, as Revit does it: creates the class named by the button and runs it.</summary>
        public Result Click(UIApplication application, ref string message)
        {
            var type = Assembly.LoadFrom(AssemblyName).GetType(ClassName, throwOnError: true);
            var command = (IExternalCommand)Activator.CreateInstance(type);
            return command.Execute(new ExternalCommandData { Application = application }, ref message, new ElementSet());
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        public string Name { get; internal set; }
        public IList<RibbonItem> GetItems() => _items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only PushButtonData is accepted here, and any other item data fails the cast with
            // InvalidCastException; Revit's AddItem also takes pulldown, split, combo box and text
            // box data.
            var data = (PushButtonData)itemData;
            var button = new PushButton { Name = data.Name, ItemText = data.Text, AssemblyName = data.AssemblyName, ClassName = data.ClassName };
            _items.Add(button);
            return button;
        }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId other && other.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    /// <summary>FrameworkElement is a WPF element in Revit; object here, as this stand-in has no WPF.</summary>
    public class DockablePaneProviderData
    {
        public object FrameworkElement { get; set; }
    }

    public class DockablePane
    {
        private bool _shown;
        public string Title { get; internal set; }
        /// <summary>Host: the registered provider.</summary>
        public IDockablePaneProvider Provider { get; internal set; }
        public bool IsShown() => _shown;
        public void Show() => _shown = true;
        public void Hide() => _shown = false;
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;
        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (Raised.Contains(this)) return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        /// <summary>Host: runs the handlers of the raised events (Revit does it when idle); returns how many ran.</summary>
        public static int RunRaised(UIApplication app)
        {
            ExternalEvent[] events;
            lock (Raised) { events = Raised.ToArray(); Raised.Clear(); }
            foreach (var e in events) e._handler.Execute(app);
            return events.Length;
        }
    }
}
