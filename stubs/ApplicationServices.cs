// Stand-in for part of AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices and EditorInput): one open
// document and the system variables, with no screen behind them.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        // Names match without regard to case, as AutoCAD's do.
        static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name) => variables[name];
        public static void SetSystemVariable(string name, object value) => variables[name] = value;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class Document
    {
        public Document(Database database)
        {
            Database = database;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        readonly Document document;

        internal Editor(Document document) { this.document = document; }

        IEnumerable<Viewport> Viewports => document.Database.Objects.OfType<Viewport>();

        // From paper space, the first floating viewport of the current layout becomes current.
        public void SwitchToModelSpace()
        {
            LayoutManager lm = LayoutManager.Current;
            ObjectId block = ((Layout)document.Database[lm.GetLayoutId(lm.CurrentLayout)]).BlockTableRecordId;
            Application.SetSystemVariable("CVPORT", Viewports.First(v => v.OwnerId == block).Number);
        }

        public void SwitchToPaperSpace() => Application.SetSystemVariable("CVPORT", 1);

        // The UCS of the current viewport, the one whose Number is CVPORT.
        public Matrix3d CurrentUserCoordinateSystem
        {
            set => Viewports.First(v => v.Number == Convert.ToInt32(Application.GetSystemVariable("CVPORT"))).Ucs = value;
        }
    }
}
