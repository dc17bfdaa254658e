// Stand-in for the CAD host (not the host itself): an in-memory drawing with the objects, tables,
// transactions, XData, layouts, viewports and layer states that the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// How an object is opened.
    /// </summary>
    public enum OpenMode
    {
        ForRead,
        ForWrite
    }

    /// <summary>
    /// Group codes of XData values.
    /// </summary>
    public enum DxfCode
    {
        ExtendedDataAsciiString = 1000
    }

    /// <summary>
    /// The parts of a layer state that are saved or restored.
    /// </summary>
    [Flags]
    public enum LayerStateMasks
    {
        On = 1,
        Frozen = 2,
        Locked = 4,
        NewViewport = 8,
        CurrentViewport = 16
    }

    /// <summary>
    /// The persistent handle of an object; shown in hex.
    /// </summary>
    public struct Handle
    {
        /// <summary>
        /// A handle with the given value.
        /// </summary>
        public Handle(long value)
        {
            Value = value;
        }

        /// <summary>
        /// The handle's number.
        /// </summary>
        public long Value { get; private set; }

        /// <summary>
        /// The handle in hex.
        /// </summary>
        public override string ToString()
        {
            return Value.ToString("X");
        }
    }

    /// <summary>
    /// Identifies an object of an open drawing.
    /// </summary>
    public struct ObjectId
    {
        internal readonly DBObject m_object;

        internal ObjectId(DBObject obj)
        {
            m_object = obj;
        }

        /// <summary>
        /// The id of no object.
        /// </summary>
        public static readonly ObjectId Null = new ObjectId();

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.m_object == b.m_object;
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return a.m_object != b.m_object;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId && (ObjectId)obj == this;
        }

        public override int GetHashCode()
        {
            return m_object == null ? 0 : m_object.GetHashCode();
        }
    }

    /// <summary>
    /// One typed value of XData.
    /// </summary>
    public struct TypedValue
    {
        /// <summary>
        /// A value with its group code.
        /// </summary>
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        /// <summary>
        /// The group code.
        /// </summary>
        public short TypeCode { get; private set; }

        /// <summary>
        /// The value.
        /// </summary>
        public object Value { get; private set; }
    }

    /// <summary>
    /// A list of typed values.
    /// </summary>
    public class ResultBuffer
    {
        private readonly TypedValue[] m_values;

        /// <summary>
        /// A buffer holding the values in order.
        /// </summary>
        public ResultBuffer(params TypedValue[] values)
        {
            m_values = values;
        }

        /// <summary>
        /// The values in order.
        /// </summary>
        public TypedValue[] AsArray()
        {
            return (TypedValue[])m_values.Clone();
        }
    }

    /// <summary>
    /// An object of the drawing. Fields that hold collections are replaced, never changed in
    /// place, so the copy a transaction takes when it opens the object for write can undo it.
    /// </summary>
    public class DBObject
    {
        internal Database m_database;
        private Dictionary<string, TypedValue[]> m_xdata = new Dictionary<string, TypedValue[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The object's handle in its drawing.
        /// </summary>
        public Handle Handle { get; internal set; }

        /// <summary>
        /// The object's id.
        /// </summary>
        public ObjectId ObjectId
        {
            get { return new ObjectId(this); }
        }

        /// <summary>
        /// Sets the XData of the application named by the first (1001) value; the name alone
        /// clears that application's values.
        /// </summary>
        public ResultBuffer XData
        {
            set
            {
                TypedValue[] values = value.AsArray();
                string appName = (string)values[0].Value;
                Dictionary<string, TypedValue[]> xdata = new Dictionary<string, TypedValue[]>(m_xdata, StringComparer.OrdinalIgnoreCase);
                xdata.Remove(appName);
                if (values.Length > 1)
                {
                    xdata[appName] = values;
                }
                m_xdata = xdata;
            }
        }

        /// <summary>
        /// The XData of one application, its name first, or null.
        /// </summary>
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            TypedValue[] values;
            return m_xdata.TryGetValue(applicationName, out values) ? new ResultBuffer(values) : null;
        }

        internal DBObject Copy()
        {
            return (DBObject)MemberwiseClone();
        }

        internal void RestoreFrom(DBObject copy)
        {
            for (Type type = GetType(); type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(this, field.GetValue(copy));
                }
            }
        }
    }

    /// <summary>
    /// A dictionary object (here, the one that holds the layer states).
    /// </summary>
    public class DBDictionary : DBObject
    {
    }

    /// <summary>
    /// A drawn object on a layer.
    /// </summary>
    public class Entity : DBObject
    {
        /// <summary>
        /// The name of the entity's layer.
        /// </summary>
        public string Layer { get; set; }
    }

    /// <summary>
    /// A named record of a symbol table.
    /// </summary>
    public class SymbolTableRecord : DBObject
    {
        /// <summary>
        /// The record's name.
        /// </summary>
        public string Name { get; set; }
    }

    /// <summary>
    /// A layer.
    /// </summary>
    public class LayerTableRecord : SymbolTableRecord
    {
        /// <summary>
        /// Whether the layer is turned off.
        /// </summary>
        public bool IsOff { get; set; }

        /// <summary>
        /// Whether the layer is frozen in all viewports.
        /// </summary>
        public bool IsFrozen { get; set; }

        /// <summary>
        /// Whether the layer is locked.
        /// </summary>
        public bool IsLocked { get; set; }
    }

    /// <summary>
    /// A registered application name for XData.
    /// </summary>
    public class RegAppTableRecord : SymbolTableRecord
    {
    }

    /// <summary>
    /// A table of named records, enumerated as their ids.
    /// </summary>
    public class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> m_records = new List<ObjectId>();

        /// <summary>
        /// Whether a record has the name, in any case.
        /// </summary>
        public bool Has(string name)
        {
            return m_records.Any(id => string.Equals(((SymbolTableRecord)id.m_object).Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds the record to the table and to the drawing.
        /// </summary>
        public ObjectId Add(SymbolTableRecord record)
        {
            m_records = new List<ObjectId>(m_records) { m_database.AddObject(record) };
            return record.ObjectId;
        }

        /// <summary>
        /// The ids of the records.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return m_records.GetEnumerator();
        }
    }

    /// <summary>
    /// The layers of the drawing.
    /// </summary>
    public class LayerTable : SymbolTable
    {
    }

    /// <summary>
    /// The registered application names of the drawing.
    /// </summary>
    public class RegAppTable : SymbolTable
    {
    }

    /// <summary>
    /// A viewport of a paper layout, with the layers frozen in it.
    /// </summary>
    public class Viewport : DBObject
    {
        internal short m_number;
        internal List<ObjectId> m_frozenLayers = new List<ObjectId>();

        /// <summary>
        /// Freezes the layers in this viewport only.
        /// </summary>
        public void FreezeLayersInViewport(IEnumerator layerIds)
        {
            List<ObjectId> frozen = new List<ObjectId>(m_frozenLayers);
            while (layerIds.MoveNext())
            {
                frozen.Add((ObjectId)layerIds.Current);
            }
            m_frozenLayers = frozen;
        }

        /// <summary>
        /// Whether the layer is frozen in this viewport.
        /// </summary>
        public bool IsLayerFrozenInViewport(ObjectId layerId)
        {
            return m_frozenLayers.Contains(layerId);
        }
    }

    /// <summary>
    /// A layout: Model, or a paper layout with its viewports.
    /// </summary>
    public class Layout : DBObject
    {
        internal List<Viewport> m_viewports = new List<Viewport>();

        /// <summary>
        /// The layout's name.
        /// </summary>
        public string LayoutName { get; internal set; }
    }

    /// <summary>
    /// The layouts of the active drawing.
    /// </summary>
    public class LayoutManager
    {
        /// <summary>
        /// The manager of the active drawing.
        /// </summary>
        public static LayoutManager Current { get; } = new LayoutManager();

        /// <summary>
        /// The current layout's name; setting it switches layout: paper space (CVPORT 1) on a
        /// paper layout, CVPORT 2 on Model.
        /// </summary>
        public string CurrentLayout
        {
            get { return Application.ActiveDatabase.m_currentLayout.LayoutName; }
            set
            {
                Database db = Application.ActiveDatabase;
                Layout layout = (Layout)GetLayoutId(value).m_object;
                if (layout != db.m_currentLayout)
                {
                    db.m_currentLayout = layout;
                    db.m_variables["CVPORT"] = (short)(db.TileMode ? 2 : 1);
                }
            }
        }

        /// <summary>
        /// The id of the layout with the name, in any case.
        /// </summary>
        public ObjectId GetLayoutId(string name)
        {
            return Application.ActiveDatabase.m_layouts.First(layout => string.Equals(layout.LayoutName, name, StringComparison.OrdinalIgnoreCase)).ObjectId;
        }
    }

    /// <summary>
    /// Starts transactions on a drawing; they nest.
    /// </summary>
    public class TransactionManager
    {
        internal Transaction m_top;

        /// <summary>
        /// Starts a transaction inside the one open, if any.
        /// </summary>
        public Transaction StartTransaction()
        {
            m_top = new Transaction(this, m_top);
            return m_top;
        }

        /// <summary>
        /// Opens an object in the innermost open transaction.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return m_top.GetObject(id, mode, openErased);
        }
    }

    /// <summary>
    /// A transaction: Commit keeps the changes made through the objects it opened for write
    /// (handing them to the enclosing transaction), Dispose without Commit undoes them.
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly TransactionManager m_manager;
        private readonly Transaction m_outer;
        private readonly List<KeyValuePair<DBObject, DBObject>> m_opened = new List<KeyValuePair<DBObject, DBObject>>();
        private bool m_ended;

        internal Transaction(TransactionManager manager, Transaction outer)
        {
            m_manager = manager;
            m_outer = outer;
        }

        /// <summary>
        /// Opens an object by id.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false, false);
        }

        /// <summary>
        /// Opens an object by id.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return GetObject(id, mode, openErased, false);
        }

        /// <summary>
        /// Opens an object by id; a Null id throws.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.m_object == null)
            {
                throw new InvalidOperationException("eNullObjectId");
            }
            if (mode == OpenMode.ForWrite)
            {
                m_opened.Add(new KeyValuePair<DBObject, DBObject>(id.m_object, id.m_object.Copy()));
            }
            return id.m_object;
        }

        /// <summary>
        /// The stand-in adds an object to the drawing when it is added to its table, so there is
        /// nothing left to do here.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        /// <summary>
        /// Keeps the changes.
        /// </summary>
        public void Commit()
        {
            if (m_outer != null)
            {
                m_outer.m_opened.AddRange(m_opened);
            }
            m_opened.Clear();
            End();
        }

        /// <summary>
        /// Undoes the changes unless committed.
        /// </summary>
        public void Dispose()
        {
            for (int i = m_opened.Count - 1; i >= 0; i--)
            {
                m_opened[i].Key.RestoreFrom(m_opened[i].Value);
            }
            m_opened.Clear();
            End();
        }

        private void End()
        {
            if (!m_ended)
            {
                m_ended = true;
                m_manager.m_top = m_outer;
            }
        }
    }

    /// <summary>
    /// The named layer states of a drawing.
    /// </summary>
    public class LayerStateManager
    {
        private class LayerState
        {
            // Per layer name: off, frozen, locked, frozen in the saved viewport.
            public Dictionary<string, bool[]> m_layers = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
            public bool m_hasViewport;
        }

        private readonly Database m_database;
        private readonly Dictionary<string, LayerState> m_states = new Dictionary<string, LayerState>(StringComparer.OrdinalIgnoreCase);
        private ObjectId m_dictionaryId;

        internal LayerStateManager(Database database)
        {
            m_database = database;
        }

        /// <summary>
        /// Whether a state has the name.
        /// </summary>
        public bool HasLayerState(string name)
        {
            return m_states.ContainsKey(name);
        }

        /// <summary>
        /// Deletes the state.
        /// </summary>
        public void DeleteLayerState(string name)
        {
            m_states.Remove(name);
        }

        /// <summary>
        /// The id of the dictionary of the layer states; Null when none was made and none is asked for.
        /// </summary>
        public ObjectId LayerStatesDictionaryId(bool createIfNotPresent)
        {
            if (m_dictionaryId == ObjectId.Null && createIfNotPresent)
            {
                m_dictionaryId = m_database.AddObject(new DBDictionary());
            }
            return m_dictionaryId;
        }

        /// <summary>
        /// Saves each layer's On, Frozen and Locked flags and, with a viewport mask and a
        /// viewport, which layers are frozen in it. A name in use throws.
        /// </summary>
        public void SaveLayerState(string name, LayerStateMasks mask, ObjectId viewportId)
        {
            if (HasLayerState(name))
            {
                throw new InvalidOperationException("eDuplicateKey");
            }
            LayerStatesDictionaryId(true);
            Viewport vport = (mask & (LayerStateMasks.NewViewport | LayerStateMasks.CurrentViewport)) != 0 ? viewportId.m_object as Viewport : null;
            LayerState state = new LayerState { m_hasViewport = vport != null };
            foreach (LayerTableRecord ltr in m_database.Layers())
            {
                state.m_layers[ltr.Name] = new[] { ltr.IsOff, ltr.IsFrozen, ltr.IsLocked, vport != null && vport.IsLayerFrozenInViewport(ltr.ObjectId) };
            }
            m_states.Add(name, state);
        }

        /// <summary>
        /// Puts back what the mask names for the layers in the state; the viewport's freezes go to
        /// the given viewport.
        /// </summary>
        public void RestoreLayerState(string name, ObjectId viewportId, int restoreFlags, LayerStateMasks mask)
        {
            LayerState state = m_states[name];
            Viewport vport = state.m_hasViewport && (mask & LayerStateMasks.CurrentViewport) != 0 ? viewportId.m_object as Viewport : null;
            List<ObjectId> frozen = vport == null ? null : new List<ObjectId>(vport.m_frozenLayers);
            foreach (LayerTableRecord ltr in m_database.Layers())
            {
                bool[] flags;
                if (!state.m_layers.TryGetValue(ltr.Name, out flags))
                {
                    continue;
                }
                if ((mask & LayerStateMasks.On) != 0)
                {
                    ltr.IsOff = flags[0];
                }
                if ((mask & LayerStateMasks.Frozen) != 0)
                {
                    ltr.IsFrozen = flags[1];
                }
                if ((mask & LayerStateMasks.Locked) != 0)
                {
                    ltr.IsLocked = flags[2];
                }
                if (frozen != null)
                {
                    frozen.RemoveAll(id => id == ltr.ObjectId);
                    if (flags[3])
                    {
                        frozen.Add(ltr.ObjectId);
                    }
                }
            }
            if (vport != null)
            {
                vport.m_frozenLayers = frozen;
            }
        }

        /// <summary>
        /// The names of the layers in the state, or with invert, of the layers not in it.
        /// </summary>
        public ArrayList GetLayerStateLayers(string name, bool invert)
        {
            LayerState state = m_states[name];
            return new ArrayList(m_database.Layers().Where(ltr => state.m_layers.ContainsKey(ltr.Name) != invert).Select(ltr => ltr.Name).ToList());
        }
    }

    /// <summary>
    /// A drawing: layer "0", the regapp table, layout "Model" and the paper layout "Layout1" with
    /// its paper viewport (1) and one floating viewport (2).
    /// </summary>
    public class Database
    {
        private readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        private long m_nextHandle = 0x10;
        internal readonly List<Layout> m_layouts = new List<Layout>();
        internal Layout m_currentLayout;
        internal readonly Dictionary<string, string[]> m_layerGroups = new Dictionary<string, string[]>();
        internal readonly Dictionary<string, object> m_variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "CVPORT", (short)2 },
            { "LAYLOCKFADECTL", (short)50 },
            { "BLOCKEDITOR", (short)0 },
            { "VSCURRENT", "2dWireframe" }
        };

        /// <summary>
        /// A new drawing, on Model.
        /// </summary>
        public Database()
        {
            TransactionManager = new TransactionManager();
            LayerStateManager = new LayerStateManager(this);
            LayerTableId = AddObject(new LayerTable());
            RegAppTableId = AddObject(new RegAppTable());
            Clayer = AddLayer("0");
            foreach (string name in new[] { "Model", "Layout1" })
            {
                Layout layout = new Layout { LayoutName = name };
                AddObject(layout);
                m_layouts.Add(layout);
            }
            m_currentLayout = m_layouts[0];
            for (short number = 1; number <= 2; number++)
            {
                Viewport vport = new Viewport { m_number = number };
                AddObject(vport);
                m_layouts[1].m_viewports.Add(vport);
            }
        }

        /// <summary>
        /// Starts the drawing's transactions.
        /// </summary>
        public TransactionManager TransactionManager { get; private set; }

        /// <summary>
        /// The drawing's layer states.
        /// </summary>
        public LayerStateManager LayerStateManager { get; private set; }

        /// <summary>
        /// The id of the layer table.
        /// </summary>
        public ObjectId LayerTableId { get; private set; }

        /// <summary>
        /// The id of the regapp table.
        /// </summary>
        public ObjectId RegAppTableId { get; private set; }

        /// <summary>
        /// The id of the current layer.
        /// </summary>
        public ObjectId Clayer { get; set; }

        /// <summary>
        /// True only while Model is the current layout.
        /// </summary>
        public bool TileMode
        {
            get { return m_currentLayout == m_layouts[0]; }
        }

        /// <summary>
        /// The id of the object with the handle, or Null.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            DBObject obj;
            return m_objects.TryGetValue(objHandle.Value, out obj) ? obj.ObjectId : ObjectId.Null;
        }

        /// <summary>
        /// Adds a layer to the layer table.
        /// </summary>
        public ObjectId AddLayer(string name)
        {
            return ((LayerTable)LayerTableId.m_object).Add(new LayerTableRecord { Name = name });
        }

        /// <summary>
        /// Adds an entity on the layer.
        /// </summary>
        public Entity AddEntity(string layer)
        {
            Entity entity = new Entity { Layer = layer };
            AddObject(entity);
            return entity;
        }

        internal ObjectId AddObject(DBObject obj)
        {
            obj.m_database = this;
            obj.Handle = new Handle(m_nextHandle++);
            m_objects.Add(obj.Handle.Value, obj);
            return obj.ObjectId;
        }

        internal IEnumerable<LayerTableRecord> Layers()
        {
            return ((LayerTable)LayerTableId.m_object).m_records.Select(id => (LayerTableRecord)id.m_object);
        }
    }
}
