// A stand-in for the Revit API's user interface: commands, the ribbon, task dialogs and selection.
// There is no Revit window: the ribbon keeps what is added to it, a task dialog keeps what it was
// asked to show and answers with the result set for it, and a pick answers from what was queued.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public partial class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Always zero here; Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
    }

    public partial class UIControlledApplication
    {
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication application)
        {
            ControlledApplication = application;
        }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public List<string> Tabs { get; } = new List<string>();
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public void CreateRibbonTab(string tabName)
        {
            if (Tabs.Contains(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            Tabs.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Tabs.Contains(tabName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            var panel = new RibbonPanel(tabName, panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public partial class RibbonPanel
    {
        internal RibbonPanel(string tab, string name) { Tab = tab; Name = name; }
        public string Tab { get; }
        public string Name { get; }
        public List<RibbonItemData> Items { get; } = new List<RibbonItemData>();
        /// <summary>
        /// Whatever the item data, this stub returns a PushButton, where Revit returns an item of
        /// the kind the data describes.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData item) { Items.Add(item); return new PushButton(item); }
        /// <summary>
        /// Does nothing and records nothing in Items, unlike Revit, which adds a separator to the
        /// panel.
        /// </summary>
        public void AddSeparator() { }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public class ButtonData : RibbonItemData
    {
        public ButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string AvailabilityClassName { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text, assemblyName, className) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Name = data.Name; }
        public string Name { get; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem { internal PushButton(RibbonItemData data) : base(data) { } }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield }

    /// <summary>
    /// No dialog is drawn: each one shown is kept in Shown, and Show answers with the next result queued
    /// in Answers, or Cancel where none is queued (what closing the dialog gives).
    /// </summary>
    public partial class TaskDialog
    {
        public static List<(string Title, string Instruction, string Content)> Shown { get; } = new List<(string, string, string)>();
        public static Queue<TaskDialogResult> Answers { get; } = new Queue<TaskDialogResult>();

        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;
        /// <summary>
        /// Command links are not kept here, so Show never answers with a link's result unless one
        /// is queued in Answers; Revit shows the link in the dialog.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { }
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) { }

        public TaskDialogResult Show()
        {
            Shown.Add((Title, MainInstruction, MainContent));
            return Answers.Count > 0 ? Answers.Dequeue() : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    /// <summary>Revit would call the handler when it is idle; Raise here calls it at once when an application is set.</summary>
    public partial class ExternalEvent : IDisposable
    {
        readonly IExternalEventHandler _handler;
        ExternalEvent(IExternalEventHandler handler) { _handler = handler; }
        public static UIApplication Host { get; set; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);
        public ExternalEventRequest Raise()
        {
            if (Host == null) return ExternalEventRequest.Pending;
            _handler.Execute(Host);
            return ExternalEventRequest.Accepted;
        }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>The user's picks are queued in Picks and Points; an empty queue is the user pressing Esc.</summary>
    public partial class Selection
    {
        ICollection<ElementId> _ids = new List<ElementId>();
        public Queue<Reference> Picks { get; } = new Queue<Reference>();
        public Queue<XYZ> Points { get; } = new Queue<XYZ>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> ids) { _ids = ids.ToList(); }

        public XYZ PickPoint(string statusPrompt)
        {
            if (Points.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("Cancelled.");
            return Points.Dequeue();
        }

        /// <summary>
        /// The object type is ignored, and the filter is asked only through AllowReference, with a
        /// null position. Revit also asks the filter's AllowElement about elements.
        /// </summary>
        public Reference PickObject(ObjectType type, ISelectionFilter filter, string statusPrompt)
        {
            while (Picks.Count > 0)
            {
                Reference r = Picks.Dequeue();
                if (filter == null || filter.AllowReference(r, null)) return r;
            }
            throw new Autodesk.Revit.Exceptions.OperationCanceledException("Cancelled.");
        }

        public Reference PickObject(ObjectType type, string statusPrompt) => PickObject(type, null, statusPrompt);
    }
}
