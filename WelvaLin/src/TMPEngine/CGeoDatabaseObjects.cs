/*
 * Wraps handles from the native tile map engine into managed objects and converts geometry and
 * entity data to and from VarStruct blobs. CGroup resolves its native layer handles through the
 * owning CGeoDatabase once, when it is built, and stores them in a CLayerCollection. The
 * collection classes copy the list they are given and return null for out-of-range indexes instead
 * of throwing. GeoField wraps exactly three geometry types so callers can switch on them.
 * CEntityFetcher reads each entity by index through native calls that hand back a buffer and its
 * length, copies it into a managed byte array, frees it with Utility.FreeMem and decodes it with
 * VarStruct.FromBlob.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;

namespace WelvaLin.TMPEngine
{
    public class CGroup
    {
        /// <summary>
        /// Used only in the constructor, to turn each layer handle reported by the native group
        /// into a CLayer.
        /// </summary>
        readonly private CGeoDatabase m_DB;
        /// <summary>
        /// Native group handle passed to every PInvoke call; no code in this class releases it.
        /// </summary>
        readonly private ulong m_hGroup = 0;

        #region PInvoke
        /// <summary>
        /// On success the native side returns a buffer pointer and its byte length through the out
        /// and ref parameters; the caller copies the bytes and then releases the buffer with
        /// Utility.FreeMem.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool Group_GetName(ulong hGroup, out IntPtr retData, ref int retLength);
        /// <summary>
        /// dataLength comes back as an element count, not a byte count: the constructor uses it
        /// directly as the length of a long[].
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void Group_GetLayers(ulong hGroup, out IntPtr data, ref int dataLength);
        /// <summary>
        /// CharSet.Ansi marshals the layer name as an ANSI string.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool Group_IsLayerOK(ulong hGroup, string name);
        #endregion

        #region Construct/Destruct
        /// <summary>
        /// Layers is a snapshot taken here and never refreshed. For example, if the native group
        /// reports three handles, three longs are copied, and each one is resolved in native order
        /// through m_DB.GetLayer.
        /// </summary>
        internal CGroup(CGeoDatabase db, ulong hGroup)
        {
            m_DB = db;
            m_hGroup = hGroup;

            IntPtr pLayers = IntPtr.Zero;
            int layers_dataLength = 0;
            Group_GetLayers(m_hGroup, out pLayers, ref layers_dataLength);
            long[] arrLayers = new long[layers_dataLength];
            Marshal.Copy(pLayers, arrLayers, 0, layers_dataLength);

            var layers = new List<CLayer>();
            for (int i = 0; i < layers_dataLength; i++)
                layers.Add(m_DB.GetLayer((ulong)arrLayers[i]));
            m_Layers = new CLayerCollection(layers);
            // The handles were already copied into arrLayers, so releasing the native buffer here
            // leaves the collection intact.
            Utility.FreeMem(pLayers);
        }
        #endregion

        #region Public
        /// <summary>
        /// Calls the native side on every read, with no caching. It returns an empty string when
        /// the native call fails.
        /// </summary>
        public string Name
        {
            get
            {
                IntPtr pData = IntPtr.Zero;
                int dataLength = 0;
                if (Group_GetName(m_hGroup, out pData, ref dataLength))
                {
                    byte[] data = new byte[dataLength];
                    Marshal.Copy(pData, data, 0, dataLength);
                    // The bytes are already in the managed array, so the buffer can be freed
                    // before decoding.
                    Utility.FreeMem(pData);
                    // Encoding.Default is used, so the decoded text depends on the platform's
                    // default encoding.
                    return Encoding.Default.GetString(data, 0, dataLength);
                }
                return "";
            }
        }

        readonly private CLayerCollection m_Layers = null;
        public CLayerCollection Layers
        {
            get { return m_Layers; }
        }

        /// <summary>
        /// Forwards the name together with this group's handle to the native check and returns its
        /// answer unchanged.
        /// </summary>
        public bool IsLayerOK(string name)
        {
            return Group_IsLayerOK(m_hGroup, name);
        }
        #endregion
    }

    /// <summary>
    /// Read-only list of groups, with no insert or remove members.
    /// </summary>
    public class CGroupCollection
    {
        #region Variables
        private List<CGroup> m_Groups;
        #endregion
        #region Constructor
        internal CGroupCollection(List<CGroup> groups)
        {
            // The groups are copied into a new list, so later changes to the caller's list do not
            // reach this collection.
            m_Groups = new List<CGroup>();
            m_Groups.AddRange(groups);
        }
        #endregion
        #region Properties
        /// <summary>
        /// Any index outside 0..Count-1, including a negative one, returns null rather than
        /// throwing.
        /// </summary>
        public CGroup this[int index]
        {
            get
            {
                CGroup ret = null;
                if ((index < m_Groups.Count) && (index >= 0))
                    ret = m_Groups[index];
                return ret;
            }
        }
        public int Count
        {
            get { return m_Groups.Count; }
        }
        #endregion
    }

    /// <summary>
    /// Acts as both the enumerable and its own enumerator. GetEnumerator hands out a new copy whose
    /// cursor starts at -1, so each foreach moves its own cursor and leaves this instance's
    /// position alone.
    /// </summary>
    public class CLayerCollection : IEnumerable, IEnumerator
    {
        #region Variables
        private List<CLayer> m_Layers;
        /// <summary>
        /// -1 means before the first item, so MoveNext must return true before Current is read.
        /// </summary>
        private int m_position = -1;
        #endregion
        #region Constructor
        internal CLayerCollection(List<CLayer> layers)
        {
            m_Layers = new List<CLayer>();
            m_Layers.AddRange(layers);
        }
        #endregion

        #region Public methods --> Interface use only
        /// <summary>
        /// An index of -1 appends. Any other index goes to List.Insert, so an out-of-range index,
        /// such as 5 in a three-item list, throws inside the try and is reported as false with the
        /// list unchanged.
        /// </summary>
        internal bool Insert(CLayer layer, int index = -1)
        {
            bool ret = true;
            try
            {
                if (index == -1)
                {
                    m_Layers.Add(layer);
                }
                else
                {
                    m_Layers.Insert(index, layer);
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// Matches on the native handle m_hLayer, not on the object reference, so a different
        /// CLayer object with the same handle also matches. Only the first match is removed. A null
        /// layer or no match returns false.
        /// </summary>
        internal bool Remove(CLayer layer)
        {
            bool ret = false;
            if (layer != null)
            {
                for (int i = 0; i < m_Layers.Count; i++)
                {
                    if (m_Layers[i].m_hLayer == layer.m_hLayer)
                    {
                        m_Layers.RemoveAt(i);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }
        #endregion

        #region Properties
        public CLayer this[int index]
        {
            get
            {
                CLayer ret = null;
                if ((index < m_Layers.Count) && (index >= 0))
                    ret = m_Layers[index];
                return ret;
            }
        }
        public int Count
        {
            get { return m_Layers.Count; }
        }
        #endregion

        #region Interface Functions
        public IEnumerator GetEnumerator()
        {
            // The copy holds its own list of the same CLayer references, so Insert or Remove on
            // this collection during a foreach does not change the running loop.
            return (IEnumerator)new CLayerCollection(m_Layers);
        }
        public void Reset()
        {
            m_position = -1;
        }
        /// <summary>
        /// Reads the item at the cursor; it is meaningful only after MoveNext has returned true.
        /// </summary>
        public object Current
        {
            get
            {
                try
                {
                    return m_Layers[m_position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }
        /// <summary>
        /// The cursor keeps advancing on every call. With two layers, the calls reach positions 0
        /// and 1 and return true, then reach 2 and return false.
        /// </summary>
        public bool MoveNext()
        {
            m_position++;
            return (m_position < m_Layers.Count);
        }
        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }

    /// <summary>
    /// Same structure as CLayerCollection, but for COviewLayer items: -1 appends on insert, removal
    /// matches on m_hLayer, and enumeration runs over a copy.
    /// </summary>
    public class COviewLayerCollection : IEnumerable, IEnumerator
    {
        #region Variables
        private List<COviewLayer> m_Layers;
        private int m_position = -1;
        #endregion
        #region Constructor
        internal COviewLayerCollection(List<COviewLayer> layers)
        {
            m_Layers = new List<COviewLayer>();
            m_Layers.AddRange(layers);
        }
        #endregion
        #region Public methods --> Interface use only
        /// <summary>
        /// An index of -1 appends; an out-of-range index makes List.Insert throw, which is caught
        /// and returned as false.
        /// </summary>
        internal bool Insert(COviewLayer layer, int index = -1)
        {
            bool ret = true;
            try
            {
                if (index == -1)
                {
                    m_Layers.Add(layer);
                }
                else
                {
                    m_Layers.Insert(index, layer);
                }
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// Removes only the first entry whose m_hLayer equals the given layer's handle; null or no
        /// match returns false.
        /// </summary>
        internal bool Remove(COviewLayer layer)
        {
            bool ret = false;
            if (layer != null)
            {
                for (int i = 0; i < m_Layers.Count; i++)
                {
                    if (m_Layers[i].m_hLayer == layer.m_hLayer)
                    {
                        m_Layers.RemoveAt(i);
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Out-of-range indexes return null.
        /// </summary>
        public COviewLayer this[int index]
        {
            get
            {
                COviewLayer ret = null;
                if ((index < m_Layers.Count) && (index >= 0))
                    ret = m_Layers[index];
                return ret;
            }
        }
        public int Count
        {
            get { return m_Layers.Count; }
        }
        #endregion

        #region Interface Functions
        public IEnumerator GetEnumerator()
        {
            // A new copy with its cursor at -1 keeps separate foreach loops from sharing a
            // position.
            return (IEnumerator)new COviewLayerCollection(m_Layers);
        }
        public void Reset()
        {
            m_position = -1;
        }
        public object Current
        {
            get
            {
                try
                {
                    return m_Layers[m_position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }
        /// <summary>
        /// Returns false once the cursor reaches Count; it never wraps back to the start.
        /// </summary>
        public bool MoveNext()
        {
            m_position++;
            return (m_position < m_Layers.Count);
        }
        public void Dispose()
        {
        }
        #endregion
    }

    /// <summary>
    /// Holds one field definition. The setters are internal, so only code in this assembly fills
    /// the values.
    /// </summary>
    public class CFieldDefine
    {
        public CFieldDefine()
        {
            m_Name = "";
            m_Type = FIELD_TYPE.NONE;
        }
        internal string m_Name;
        public string Name
        {
            get { return m_Name; }
        }
        internal FIELD_TYPE m_Type;
        public FIELD_TYPE Type
        {
            get { return m_Type; }
        }
        /// <summary>
        /// Neither the constructor nor CFieldDefineCollection.FromStruct sets this, so those
        /// definitions keep a length of 0.
        /// </summary>
        internal int m_Length;
        public int Length
        {
            get { return m_Length; }
        }
    }
    /// <summary>
    /// Field definitions, using the same null-on-out-of-range indexer and copy-on-enumerate pattern
    /// as the layer collections.
    /// </summary>
    public class CFieldDefineCollection : IEnumerable, IEnumerator
    {
        #region Variables
        internal readonly List<CFieldDefine> m_List = new List<CFieldDefine>();
        internal CFieldDefineCollection(List<CFieldDefine> list)
        {
            m_List.AddRange(list);
        }
        #endregion

        /// <summary>
        /// Reads the parallel arrays FIELDNAMES and FIELDTYPES, and entry i of each forms one
        /// definition. Null input, or arrays of different sizes such as three names and two types,
        /// returns null. Each type integer is cast straight to FIELD_TYPE with no range check.
        /// </summary>
        public static CFieldDefineCollection FromStruct(VarStruct vs)
        {
            if (null == vs)
                return null;

            VarArray arrNames = vs["FIELDNAMES"].GetArray();
            VarArray arrTypes = vs["FIELDTYPES"].GetArray();
            if (arrNames.GetSize() != arrTypes.GetSize())   // Invalid field info
                return null;

            var list = new List<CFieldDefine>();
            for (int i = 0; i < arrNames.GetSize(); ++i)
            {
                var fieldDef = new CFieldDefine();
                fieldDef.m_Name = arrNames[i].GetString();
                fieldDef.m_Type = (FIELD_TYPE)arrTypes[i].GetInt32();
                list.Add(fieldDef);
            }
            return new CFieldDefineCollection(list);
        }

        #region Properties
        public CFieldDefine this[int index]
        {
            get
            {
                CFieldDefine ret = null;
                if ((index < m_List.Count) && (index >= 0))
                    ret = m_List[index];
                return ret;
            }
        }
        public int Count
        {
            get { return m_List.Count; }
        }
        #endregion

        #region IEnumerable IEnumerator
        public IEnumerator GetEnumerator()
        {
            // Each enumerator works on its own copy of the list with a fresh cursor.
            return (IEnumerator)new CFieldDefineCollection(m_List);
        }
        public void Reset()
        {
            m_position = -1;
        }
        public object Current
        {
            get
            {
                try
                {
                    return m_List[m_position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }
        /// <summary>
        /// Advances the cursor and returns false once it passes the last definition.
        /// </summary>
        public bool MoveNext()
        {
            m_position++;
            return (m_position < m_List.Count);
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// Enumeration cursor; -1 means before the first item.
        /// </summary>
        private int m_position = -1;
        #endregion

    }

    /// <summary>
    /// Closed wrapper over three geometry types. The internal constructor stops code outside this
    /// assembly from adding subclasses, and every switch below handles only these three.
    /// </summary>
    public abstract class GeoField
    {
        internal GeoField() { }

        public sealed class GeoPoint : GeoField
        {
            internal GeoPoint() { }
            internal WelvaLin.Geometry.GeoPoint Value;
            public WelvaLin.Geometry.GeoPoint Unwrap() => Value;
        }
        public sealed class GeoPolyline : GeoField
        {
            internal GeoPolyline() { }
            internal WelvaLin.Geometry.GeoPolyline Value;
            public WelvaLin.Geometry.GeoPolyline Unwrap() => Value;
        }
        public sealed class GeoPolygonSet : GeoField
        {
            internal GeoPolygonSet() { }
            internal WelvaLin.Geometry.GeoPolygonSet Value;
            public WelvaLin.Geometry.GeoPolygonSet Unwrap() => Value;
        }

        /// <summary>
        /// Returns null for null input, so missing geometry passes through. The wrapper keeps the
        /// same reference rather than a copy.
        /// </summary>
        public static GeoField Wrap(WelvaLin.Geometry.GeoPoint value)
        {
            if (value == null)
                return null;
            return new GeoPoint { Value = value };
        }
        public static GeoField Wrap(WelvaLin.Geometry.GeoPolyline value)
        {
            if (value == null)
                return null;
            return new GeoPolyline { Value = value };
        }
        public static GeoField Wrap(WelvaLin.Geometry.GeoPolygonSet value)
        {
            if (value == null)
                return null;
            return new GeoPolygonSet { Value = value };
        }
        /// <summary>
        /// Chooses the Wrap overload from the runtime type. Null or any other Geo subtype gives
        /// null.
        /// </summary>
        public static GeoField ForceWrap(Geo value)
        {
            switch (value)
            {
                case WelvaLin.Geometry.GeoPoint o: return Wrap(o);
                case WelvaLin.Geometry.GeoPolyline o: return Wrap(o);
                case WelvaLin.Geometry.GeoPolygonSet o: return Wrap(o);
            }
            return null;
        }
        /// <summary>
        /// Throws InvalidOperationException only for a subclass other than the three nested ones.
        /// </summary>
        public Geo ForceUnwrap()
        {
            switch (this)
            {
                case GeoPoint o: return o.Unwrap();
                case GeoPolyline o: return o.Unwrap();
                case GeoPolygonSet o: return o.Unwrap();
            }
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Point, Polyline and Polygon map to the matching wrapper, and any other data type gives
        /// null. The value passes through Wrap, so a null geometry also gives null.
        /// </summary>
        public static GeoField FromStruct(VarValue value)
        {
            switch (value.GetDataType())
            {
                case VarDataType.Point: return Wrap(value.GetPoint());
                case VarDataType.Polyline: return Wrap(value.GetPolyline());
                case VarDataType.Polygon: return Wrap(value.GetPolygon());
            }
            return null;
        }
        /// <summary>
        /// Writes the wrapped geometry into value with the matching Set overload; for any other
        /// subclass, value is left as it was.
        /// </summary>
        public void SetStruct(VarValue value)
        {
            switch (this)
            {
                case GeoPoint o: value.Set(o.Unwrap()); return;
                case GeoPolyline o: value.Set(o.Unwrap()); return;
                case GeoPolygonSet o: value.Set(o.Unwrap()); return;
            }
        }
        /// <summary>
        /// Each case builds a new geometry object and fills it with CopyFrom, so the clone wraps a
        /// different instance from the original.
        /// </summary>
        public GeoField Clone()
        {
            switch (this)
            {
                case GeoPoint o:
                    var o2 = new WelvaLin.Geometry.GeoPoint(); o2.CopyFrom(o.Unwrap()); return Wrap(o2);
                case GeoPolyline o:
                    var p2 = new WelvaLin.Geometry.GeoPolyline(); p2.CopyFrom(o.Unwrap()); return Wrap(p2);
                case GeoPolygonSet o:
                    var pg2 = new WelvaLin.Geometry.GeoPolygonSet(); pg2.CopyFrom(o.Unwrap()); return Wrap(pg2);
            }
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// An entity with an integer ID, an optional wrapped geometry and optional attribute strings,
    /// stored in VarStruct under the keys EntityID, Geo and Attrs.
    /// </summary>
    public class Entity2D
    {
        public int EntityID = 0;
        public GeoField Geo;
        public string[] Attrs = null;

        public static Entity2D FromStruct(VarStruct vs)
        {
            if (null == vs) return null;

            var dest = new Entity2D();
            vs.TryGet("EntityID", ref dest.EntityID);
            // With no Geo key, Geo stays null. A Geo value of an unsupported data type also ends
            // up null through GeoField.FromStruct.
            if (vs.ContainsKey("Geo"))
                dest.Geo = GeoField.FromStruct(vs["Geo"]);
            // When the Attrs key is absent, Attrs stays null. ToStruct then writes no "Attrs"
            // key, so the null survives a round trip.
            if (vs.ContainsKey("Attrs"))
            {
                var attrs = vs["Attrs"].GetArray();
                if (null != attrs)
                {
                    dest.Attrs = new string[attrs.GetSize()];
                    for (int i = 0; i < attrs.GetSize(); ++i)
                        dest.Attrs[i] = attrs[i].GetString();
                }
            }
            return dest;
        }

        public VarStruct ToStruct()
        {
            var dest = new VarStruct();
            dest["EntityID"].Set(EntityID);
            // A null Geo matches no case, so no Geo key is written and FromStruct reads Geo back
            // as null.
            switch (Geo)
            {
                case GeoField.GeoPoint o: dest["Geo"].Set(o.Unwrap()); break;
                case GeoField.GeoPolyline o: dest["Geo"].Set(o.Unwrap()); break;
                case GeoField.GeoPolygonSet o: dest["Geo"].Set(o.Unwrap()); break;
            }
            // A null Attrs writes no "Attrs" key, and an empty array gives an empty list.
            if (null != Attrs)
            {
                var attrs = dest["Attrs"].CreateArray(Attrs.Length);
                for (int i = 0; i < Attrs.Length; ++i)
                    attrs[i].Set(Attrs[i]);
            }
            return dest;
        }

        /// <summary>
        /// Returns null when vs is null, when the Entities key is missing or when its array is
        /// null. An element whose struct is null becomes a null entry, because FromStruct returns
        /// null for it.
        /// </summary>
        public static Entity2D[] CollectionFromStruct(VarStruct vs)
        {
            if (null == vs) return null;
            if (!vs.ContainsKey("Entities")) return null;
            VarArray arr = vs["Entities"].GetArray();
            if (null == arr) return null;

            var dest = new Entity2D[arr.GetSize()];
            for (int i = 0; i < arr.GetSize(); ++i)
                dest[i] = FromStruct(arr[i].GetStruct());
            return dest;
        }

        /// <summary>
        /// Writes each entity's ToStruct under Entities in array order, which is the layout
        /// CollectionFromStruct reads back. Count() on an array equals its Length.
        /// </summary>
        public static VarStruct CollectionToStruct(Entity2D[] entities)
        {
            var dest = new VarStruct();
            var arr = dest["Entities"].CreateArray(entities.Count());
            for (int i = 0; i < entities.Count(); ++i)
            {
                arr[i].Set(entities[i].ToStruct());
            }
            return dest;
        }

        /// <summary>
        /// Uses the same null rules as CollectionFromStruct, but reads integer IDs from the
        /// EntityIDs key.
        /// </summary>
        public static int[] EntityIDsFromStruct(VarStruct vs)
        {
            if (null == vs) return null;
            if (!vs.ContainsKey("EntityIDs")) return null;
            VarArray arr = vs["EntityIDs"].GetArray();
            if (null == arr) return null;

            int[] dest = new int[arr.GetSize()];
            for (int i = 0; i < arr.GetSize(); ++i)
                dest[i] = arr[i].GetInt32();
            return dest;
        }

        /// <summary>
        /// Inverse of EntityIDsFromStruct, keeping the order of the IDs.
        /// </summary>
        public static VarStruct EntityIDsToStruct(int[] entityIDs)
        {
            var dest = new VarStruct();
            var arr = dest["EntityIDs"].CreateArray(entityIDs.Count());
            for (int i = 0; i < entityIDs.Count(); ++i)
                arr[i].Set(entityIDs[i]);
            return dest;
        }
    }

    /// <summary>
    /// Owns a native entity fetcher handle and queries it by index on every call, with no caching.
    /// Count gives the valid index range, and each getter returns false, null or an empty result
    /// when its native call fails.
    /// </summary>
    public class CEntityFetcher
    {
        #region PInvoke
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_Free", CharSet = CharSet.Ansi)]
        private static extern void FreeEntityFetcher(ulong hEntityFetcher);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetCount", CharSet = CharSet.Ansi)]
        private static extern int Fetcher_GetCount(ulong hEntityFetcher);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetType", CharSet = CharSet.Ansi)]
        private static extern int Fetcher_GetType(ulong hEntityFetcher, int index);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetGeo", CharSet = CharSet.Ansi)]
        private static extern bool Fetcher_GetGeo(ulong hEntityFetcher, int epsgCode, int index, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetAttr", CharSet = CharSet.Ansi)]
        private static extern bool Fetcher_GetAttr(ulong hEntityFetcher, int index, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetColAndAttr", CharSet = CharSet.Ansi)]
        private static extern bool Fetcher_GetColAndAttr(ulong hEntityFetcher, int index, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetExtend", CharSet = CharSet.Ansi)]
        private static extern bool Fetcher_GetExtend(ulong hEntityFetcher, int index, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EntityFetcher_GetEntityID", CharSet = CharSet.Ansi)]
        private static extern int Fetcher_GetEntityID(ulong hEntityFetcher, int index);
        #endregion

        #region Construct/Destruct
        internal CEntityFetcher(ulong hEntityFetcher)
        {
            m_hEntityFetcher = hEntityFetcher;
        }
        /// <summary>
        /// There is no Dispose, so the native fetcher is released only when the garbage collector
        /// finalizes this object.
        /// </summary>
        ~CEntityFetcher()
        {
            FreeEntityFetcher(m_hEntityFetcher);
        }
        #endregion

        #region Public
        /// <summary>
        /// Calls the native side on every read.
        /// </summary>
        public int Count
        {
            get
            {
                return Fetcher_GetCount(m_hEntityFetcher);
            }
        }
        /// <summary>
        /// Native codes map in pairs: 1 or 4 is a point, 2 or 5 a polyline, 3 or 6 a polygon set.
        /// Code 5 gives POLYLINE, for example, and any other code gives NONE. This is an overload
        /// that takes an int; it does not replace object.GetType().
        /// </summary>
        public GEO_TYPE GetType(int index)
        {
            int nType = Fetcher_GetType(m_hEntityFetcher, index);
            if ((nType == 1) || (nType == 4)) return GEO_TYPE.POINT;
            else if ((nType == 2) || (nType == 5))
                return GEO_TYPE.POLYLINE;
            else if ((nType == 3) || (nType == 6))
                return GEO_TYPE.POLYGONSET;
            return GEO_TYPE.NONE;
        }
        /// <summary>
        /// The native call takes epsgCode before index, the reverse of this method's parameters.
        /// The blob is decoded and the geometry is read from its GEO key. It returns null if the
        /// native call fails or GEO holds an unsupported type.
        /// </summary>
        public GeoField GetGeo(int index, int epsgCode = 0)
        {
            IntPtr pData = IntPtr.Zero;
            int dataLength = 0;
            if (!Fetcher_GetGeo(m_hEntityFetcher, epsgCode, index, out pData, ref dataLength))
                return null;
            byte[] data = new byte[dataLength];
            Marshal.Copy(pData, data, 0, dataLength);
            // The managed copy already holds the bytes, so the buffer is freed before decoding.
            Utility.FreeMem(pData);
            VarStruct vs = new VarStruct();
            vs.FromBlob(data);
            return GeoField.FromStruct(vs["GEO"]);
        }

        /// <summary>
        /// Fills only the reference that matches the geometry's type and leaves the other two
        /// untouched. It returns false when there is no supported geometry.
        /// </summary>
        [Obsolete]
        public bool GetGeoAndType(int index, ref GeoPoint p, ref GeoPolyline pl, ref GeoPolygonSet pgs, int epsgCode = 0)
        {
            switch (GetGeo(index, epsgCode))
            {
                case GeoField.GeoPoint o: p = o.Unwrap(); return true;
                case GeoField.GeoPolyline o: pl = o.Unwrap(); return true;
                case GeoField.GeoPolygonSet o: pgs = o.Unwrap(); return true;
            }
            return false;
        }
        /// <summary>
        /// Returns false and leaves p unchanged when the geometry is missing or is not a point.
        /// </summary>
        public bool GetGeo(int index, ref GeoPoint p, int epsgCode = 0)
        {
            var geo = GetGeo(index, epsgCode) as GeoField.GeoPoint;
            if (null == geo)
                return false;
            p = geo.Unwrap();
            return true;
        }
        /// <summary>
        /// Returns false and leaves pl unchanged unless the geometry is a polyline.
        /// </summary>
        public bool GetGeo(int index, ref GeoPolyline pl, int epsgCode = 0)
        {
            var geo = GetGeo(index, epsgCode) as GeoField.GeoPolyline;
            if (null == geo)
                return false;
            pl = geo.Unwrap();
            return true;
        }
        /// <summary>
        /// Returns false and leaves pgs unchanged unless the geometry is a polygon set.
        /// </summary>
        public bool GetGeo(int index, ref GeoPolygonSet pgs, int epsgCode = 0)
        {
            var geo = GetGeo(index, epsgCode) as GeoField.GeoPolygonSet;
            if (null == geo)
                return false;
            pgs = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Attribute strings are read from the ATTR key. On failure attr is an empty array rather
        /// than null, so callers can loop without a null check.
        /// </summary>
        public bool GetAttr(int index, out string[] attr)
        {
            bool ret = false;
            IntPtr pData = IntPtr.Zero;
            int dataLength = 0;
            if (Fetcher_GetAttr(m_hEntityFetcher, index, out pData, ref dataLength))
            {
                ret = true;
                byte[] data = new byte[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);
                VarStruct vs = new VarStruct();
                vs.FromBlob(data);
                VarArray arrAttr = vs["ATTR"].GetArray();
                attr = new string[arrAttr.GetSize()];
                for (int i = 0; i < arrAttr.GetSize(); ++i)
                    attr[i] = arrAttr[i].GetString();
                Utility.FreeMem(pData);
            }
            else
            {
                attr = new string[0];
            }
            return ret;
        }
        /// <summary>
        /// Values come from ATTR and column names from COLUMN. The two lengths are not compared, so
        /// callers should not assume they pair up. On failure both outputs are empty arrays.
        /// </summary>
        public bool GetColAndAttr(int index, out string[] attr, out string[] cols)
        {
            bool ret = false;
            IntPtr pData = IntPtr.Zero;
            int dataLength = 0;
            if (Fetcher_GetColAndAttr(m_hEntityFetcher, index, out pData, ref dataLength))
            {
                ret = true;
                byte[] data = new byte[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);
                VarStruct vs = new VarStruct();
                vs.FromBlob(data);
                VarArray arrAttr = vs["ATTR"].GetArray();
                VarArray arrCols = vs["COLUMN"].GetArray();
                attr = new string[arrAttr.GetSize()];
                cols = new string[arrCols.GetSize()];
                for (int i = 0; i < arrAttr.GetSize(); ++i)
                    attr[i] = arrAttr[i].GetString();
                for (int i = 0; i < arrCols.GetSize(); ++i)
                    cols[i] = arrCols[i].GetString();
                Utility.FreeMem(pData);
            }
            else
            {
                attr = new string[0];
                cols = new string[0];
            }
            return ret;
        }

        /// <summary>
        /// Decodes into the VarStruct the caller passes in, so extend must not be null. On failure
        /// it is left untouched and false is returned.
        /// </summary>
        public bool GetExtend(int index, ref VarStruct extend)
        {
            bool ret = false;
            IntPtr pData = IntPtr.Zero;
            int dataLength = 0;
            if (Fetcher_GetExtend(m_hEntityFetcher, index, out pData, ref dataLength))
            {
                byte[] data = new byte[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);
                extend.FromBlob(data);
                Utility.FreeMem(pData);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Returns the native result directly, with no failure check.
        /// </summary>
        public int GetEntityID(int index)
        {
            return Fetcher_GetEntityID(m_hEntityFetcher, index);
        }
        #endregion Public

        #region Variables
        /// <summary>
        /// Handle used by every native call and released once by the finalizer.
        /// </summary>
        private ulong m_hEntityFetcher = 0;
        #endregion
    }
}
