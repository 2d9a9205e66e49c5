// Stand-in for the AutoCAD API that the plug-in calls (AutoCAD is a CAD program that can't be had here).
// A document is a drawing opened from a DXF file; the ribbon classes only hold what is set; the
// palette set holds its controls without showing a window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [Flags]
    public enum CommandFlags { Session = 1 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        /// <summary>
        /// The flags are dropped in this stub; AutoCAD's attribute keeps them and uses them when it
        /// registers the command.
        /// </summary>
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum DwgVersion { AC1027 }

    public class Database
    {
        readonly string dxf;
        internal Database(string dxf) { this.dxf = dxf; }

        /// <summary>Writes the drawing to the file as DXF text.</summary>
        public void DxfOut(string fileName, int precision, DwgVersion dwgVersion)
        {
            // Writes the text read at open unchanged and ignores precision and version, unlike
            // AutoCAD, which writes the database as DXF of the given version and precision.
            File.WriteAllText(fileName, dxf);
        }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        /// <summary>The command line is standard output.</summary>
        public void WriteMessage(string message) { Console.Write(message); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentLock : IDisposable
    {
        /// <summary>
        /// A no-op in this stub, whereas AutoCAD's LockDocument locks the drawing for changes until
        /// the returned lock is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class Document
    {
        internal Document(string path)
        {
            Name = Path.GetFullPath(path);
            Database = new DatabaseServices.Database(File.ReadAllText(Name));
        }

        public string Name { get; private set; }
        public DatabaseServices.Database Database { get; private set; }
        public EditorInput.Editor Editor { get; } = new EditorInput.Editor();
        public DocumentLock LockDocument() { return new DocumentLock(); }

        /// <summary>Runs the command text, e.g. "_MLDRAINAGE ".</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand) Console.WriteLine(command.Trim());
            // Runs the command at once, before this call returns; AutoCAD instead queues the
            // string and runs it later, when it is idle.
            Host.Execute(command);
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; internal set; }
    }

    public static class DocumentCollectionExtension
    {
        /// <summary>Opens the file as a new drawing and makes it the active one.</summary>
        public static Document Open(this DocumentCollection documents, string fileName, bool forReadOnly)
        {
            return documents.MdiActiveDocument = new Document(fileName);
        }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public string Name { get; set; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        /// <summary>R24.3, AutoCAD 2024.</summary>
        public static Version Version { get; } = new Version(24, 3);
#pragma warning disable 67 // no system variable changes here
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
#pragma warning restore 67
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowCloseButton = 1, ShowAutoHideButton = 2, ShowPropertiesMenu = 4 }

    [Flags]
    public enum DockSides { Left = 1, Right = 2 }

    public class PaletteSet
    {
        /// <summary>Every palette set made, for the host.</summary>
        internal static readonly List<PaletteSet> All = new List<PaletteSet>();
        internal readonly List<Control> Palettes = new List<Control>();

        public PaletteSet(string name, string cmd, Guid toolID) { All.Add(this); }

        public PaletteSetStyles Style { get; set; }
        public Size MinimumSize { get; set; }
        public DockSides DockEnabled { get; set; }
        public bool Visible { get; set; }
        public void Add(string name, Control control) { Palettes.Add(control); }
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public class RibbonItemEventArgs : EventArgs { }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new RibbonControl();
#pragma warning disable 67 // the ribbon exists from the start
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;
#pragma warning restore 67
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab FindTab(string id) { return Tabs.Find(t => t.Id == id); }
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }
        public object Content { get; set; }
    }

    public class RibbonButton
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public object Orientation { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
        public object ToolTip { get; set; }
        public object CommandParameter { get; set; }
        public System.Windows.Input.ICommand CommandHandler { get; set; }
    }
}
