// Stand-in for part of AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): only what the plug-in calls, and
// what the example host and the tests need to put a drawing together. A transaction applies changes at once, so
// an aborted one is not undone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value = null) { TypeCode = (short)typeCode; Value = value; }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IEnumerable
    {
        readonly TypedValue[] values;

        public ResultBuffer(params TypedValue[] values) { this.values = values; }

        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }

    public readonly record struct Handle(long Value);

    public readonly record struct ObjectId(Handle Handle);

    public enum OpenMode { ForRead, ForWrite }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> ids = new List<ObjectId>();

        public void Add(ObjectId id) => ids.Add(id);
        public IEnumerator GetEnumerator() => ids.GetEnumerator();
    }

    public class DBObject
    {
        public ObjectId ObjectId { get; internal set; }
        public ObjectId OwnerId { get; set; }
    }

    public class Database
    {
        readonly Dictionary<Handle, DBObject> objects = new Dictionary<Handle, DBObject>();

        public Database()
        {
            TransactionManager = new TransactionManager(this);
            LayerTableId = Add(new LayerTable());
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId LayerTableId { get; }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier) =>
            objects.ContainsKey(objHandle) ? new ObjectId(objHandle) : throw new ArgumentException("Unknown handle " + objHandle.Value.ToString("X"));

        // Stores the object under the next handle.
        public ObjectId Add(DBObject obj)
        {
            obj.ObjectId = new ObjectId(new Handle(objects.Count + 1));
            objects.Add(obj.ObjectId.Handle, obj);
            return obj.ObjectId;
        }

        public ObjectId AddLayer(string name)
        {
            ObjectId id = Add(new LayerTableRecord { Name = name });
            ((LayerTable)objects[LayerTableId.Handle]).names[name] = id;
            return id;
        }

        internal DBObject this[ObjectId id] => objects[id.Handle];
        internal IEnumerable<DBObject> Objects => objects.Values;
    }

    public class TransactionManager
    {
        readonly Database database;

        internal TransactionManager(Database database) { this.database = database; }

        public Transaction StartTransaction() => new Transaction(database);
        /// <summary>
        /// Mode and openErased are ignored and the stored object itself is returned, so it can be
        /// changed even when opened ForRead, which AutoCAD refuses. Transaction.GetObject behaves
        /// the same way.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => database[id];
    }

    public class Transaction : IDisposable
    {
        readonly Database database;

        internal Transaction(Database database) { this.database = database; }

        public DBObject GetObject(ObjectId id, OpenMode mode) => database[id];
        public void Commit() { }
        public void Dispose() { }
    }

    public class LayerTable : DBObject
    {
        // As in AutoCAD, layer names match without regard to case.
        internal readonly Dictionary<string, ObjectId> names = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        public bool Has(string name) => names.ContainsKey(name);
        public ObjectId this[string name] => names[name];
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public class BlockTableRecord : DBObject { }

    public class Layout : DBObject
    {
        public string LayoutName { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
    }

    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();

        public string CurrentLayout { get; set; }

        public ObjectId GetLayoutId(string name) => Application.DocumentManager.MdiActiveDocument.Database.Objects
            .OfType<Layout>().First(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase)).ObjectId;
    }

    public class Viewport : DBObject
    {
        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);
        public Point3d ViewTarget { get; set; }
        public double TwistAngle { get; set; }
        public double CustomScale { get; set; } = 1;
        public Point2d ViewCenter { get; set; }
        public Point3d CenterPoint { get; set; }
        public int Number { get; set; }
        public bool UcsIconVisible { get; set; }

        // The viewport's UCS, set through Editor.CurrentUserCoordinateSystem while the viewport is current.
        public Matrix3d Ucs { get; set; } = Matrix3d.Identity;

        // The layers frozen in this viewport.
        public List<ObjectId> FrozenLayers { get; } = new List<ObjectId>();

        public void FreezeLayersInViewport(IEnumerator layerIds)
        {
            while (layerIds.MoveNext())
                if (!FrozenLayers.Contains((ObjectId)layerIds.Current)) FrozenLayers.Add((ObjectId)layerIds.Current);
        }

        public void ThawLayersInViewport(IEnumerator layerIds)
        {
            while (layerIds.MoveNext()) FrozenLayers.Remove((ObjectId)layerIds.Current);
        }
    }
}
