// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices, Autodesk.Revit.UI, Autodesk.Revit.Attributes),
// used only to build and test Lintel here: not Autodesk's code. The application opens and creates documents;
// the ribbon and dockable-pane types are there only so the add-in's start-up compiles.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        /// <summary>
        /// Always "2024" here, whereas Revit reports the version actually running.
        /// </summary>
        public string VersionNumber => "2024";
        public Document OpenDocumentFile(string filename) => ModelFile.Read(filename);
        public Document NewProjectDocument(UnitSystem unitSystem) => Document.NewProject(unitSystem);
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(ids);
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = new List<ElementId>(elementIds);
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application application) { Application = application; }
        public ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName) =>
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(fileName));

        /// <summary>
        /// Ignores the id and returns a fresh pane whose Show and Hide do nothing, unlike Revit,
        /// where they open and close the registered pane.
        /// </summary>
        public DockablePane GetDockablePane(DockablePaneId id) => new DockablePane();
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public enum UITheme { Light, Dark }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    // Revit calls a raised event's handler when it is idle; here whoever plays Revit calls Execute.
    public class ExternalEvent
    {
        private ExternalEvent(IExternalEventHandler handler) { Handler = handler; }
        internal IExternalEventHandler Handler { get; }
        public bool IsPending { get; private set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        /// <summary>
        /// Never refuses a raise, and nothing here sets IsPending back to false; Revit clears it
        /// once the handler has run.
        /// </summary>
        public ExternalEventRequest Raise()
        {
            IsPending = true;
            return ExternalEventRequest.Accepted;
        }
    }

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

    public class UIControlledApplication
    {
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) { }
        public void CreateRibbonTab(string tabName) { }
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) => new RibbonPanel();
    }

    public class RibbonPanel
    {
        public RibbonItem AddItem(RibbonItemData itemData) => new PushButton();
        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2) =>
            new List<RibbonItem> { new PushButton(), new PushButton() };
    }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { }
    }

    public class RibbonItem { }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class PushButton : RibbonButton { }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { }
    }

    public class DockablePane
    {
        public void Show() { }
        public void Hide() { }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public enum DockPosition { Top = 56, Left, Right, Bottom, Floating, Tabbed }
}
