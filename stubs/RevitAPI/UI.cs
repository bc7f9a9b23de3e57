// A stand-in for Revit's API (RevitAPIUI.dll): the add-in's entry points, the ribbon, the dockable
// pane and the external event. The ribbon, pane and event members keep what they are given; the
// dialog and the placement prompt, whose screens Revit would show, each write one line to standard
// output.

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : Autodesk.Revit.DB.Events.RevitAPIEventArgs { }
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

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }
    }

    public enum DockPosition { Top, Left, Right, Bottom, Tabbed, Floating }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }

        public int MinimumWidth { get; set; }
    }

    public class DockablePaneProviderData
    {
        public FrameworkElement FrameworkElement { get; set; }

        public bool VisibleByDefault { get; set; }

        public DockablePaneState InitialState { get; set; }
    }

    public class DockablePane
    {
        /// <summary>
        /// Show does nothing in this stub, whereas Revit brings the pane into view.
        /// </summary>
        public void Show() { }
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler handler;

        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }

        /// <summary>
        /// Raise never runs the handler here and always returns Accepted, whereas Revit queues the
        /// request and later calls the handler's Execute in a valid API context.
        /// </summary>
        public ExternalEventRequest Raise() { return ExternalEventRequest.Accepted; }

        public void Dispose() { }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }

        public string Text { get; }

        public string AssemblyName { get; }

        public string ClassName { get; }

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }

        public string ToolTip { get; set; }
    }

    public class RibbonPanel
    {
        internal readonly List<PushButtonData> Items = new List<PushButtonData>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }

        public void AddItem(PushButtonData item) { Items.Add(item); }
    }

    public class UIControlledApplication
    {
        internal readonly List<string> Tabs = new List<string>();

        internal readonly Dictionary<DockablePaneId, IDockablePaneProvider> Panes =
            new Dictionary<DockablePaneId, IDockablePaneProvider>();

        /// <summary>
        /// Always zero in this stub, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle { get; }

        /// <summary>
        /// Never raised by this stub, whereas Revit raises it repeatedly while it is idle.
        /// </summary>
        public event EventHandler<Events.IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName) { Tabs.Add(tabName); }

        /// <summary>
        /// Ignores the tab name and keeps no record of the panel, whereas Revit adds the panel to
        /// that tab.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) { return new RibbonPanel(panelName); }

        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            Panes.Add(id, provider);
        }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; internal set; }
    }

    public class UIApplication
    {
        /// <summary>
        /// Not in Revit's API: what a test needs to set up Revit's state, a Revit of the given
        /// version with an open project document or none.
        /// </summary>
        public UIApplication(string versionNumber, bool projectOpen)
        {
            Application = new ApplicationServices.Application(versionNumber);
            if (projectOpen)
                ActiveUIDocument = new UIDocument(new Document(false));
        }

        public UIDocument ActiveUIDocument { get; }

        public ApplicationServices.Application Application { get; }

        public IntPtr MainWindowHandle { get; }

        public DockablePane GetDockablePane(DockablePaneId id) { return new DockablePane(); }
    }

    public class UIDocument
    {
        internal UIDocument(Document document) { Document = document; }

        public Document Document { get; }

        public void PromptForFamilyInstancePlacement(FamilySymbol familySymbol)
        {
            Console.WriteLine("Place an instance of " + familySymbol.Name);
        }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
        }
    }
}
