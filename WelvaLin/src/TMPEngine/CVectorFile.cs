/*
 * Wraps a native vector-file engine that is loaded from a DLL, so layers, entities, field
 * definitions and networks can be created and read from managed code. An instance holds a native
 * handle that is built from the owning database's handle and an SDE type, and the instance methods
 * pass that handle to the native exports. Requests are built as VarStruct key trees and turned
 * into a byte blob, which is copied into unmanaged memory allocated here, passed along with its
 * length, then freed after the call. Replies come back as a pointer and a length; they are copied
 * into a byte array, released through Utility.FreeMem and parsed with VarStruct.FromBlob. The
 * static methods work from a file path without a handle, and they call
 * Utility.LoadProductLibraryDlls first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Inherits m_DB and m_hFile from CFile. A zero m_hFile means no native object exists, and
    /// Open, Close and the finalizer all test for that.
    /// </summary>
    public class CVectorFile : CFile
    {
        /// <summary>
        /// Kept so that Open can rebuild the native object with the same backend after Close has
        /// freed it.
        /// </summary>
        readonly SDEType m_SDEType;
        /// <summary>
        /// Without an explicit type, the SQLITE backend is used.
        /// </summary>
        internal CVectorFile(CGeoDatabase db) : this(db, SDEType.SQLITE) { }
        internal CVectorFile(CGeoDatabase db, SDEType type) : base(db)
        {
            m_SDEType = type;
            // The native object is created at construction, so the instance methods can run
            // without calling Open first.
            m_hFile = VectorFile_New(base.m_DB.m_hDB, (int)m_SDEType);
        }
        /// <summary>
        /// Close returns early on a zero handle, so a finalizer that runs after an explicit Close
        /// frees nothing twice.
        /// </summary>
        ~CVectorFile()
        {
            Close();
        }
        #region C interface
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_New", CharSet = CharSet.Ansi)]
        private static extern ulong VectorFile_New(ulong hDB, int type);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_Free", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_Free(ulong hFile);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_Open", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_Open(ulong hFile, string filePath);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_Close", CharSet = CharSet.Ansi)]
        private static extern void VectorFile_Close(ulong hFile);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_NewLayer", CharSet = CharSet.Ansi)]
        private static extern int VectorFile_NewLayer(ulong hFile, IntPtr data, int dataLength);//data as VarStruct
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_NewLayerFromFile", CharSet = CharSet.Ansi)]
        private static extern int VectorFile_NewLayerFromFile(ulong hFile, IntPtr data, int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_GetLayerNamesFromFile", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_GetLayerNamesFromFile(string filePath, out IntPtr data, out int dataLength);//data as string list
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_GetEntity", CharSet = CharSet.Ansi)]
        private static extern void VectorFile_GetEntity(ulong hFile, int LayerID, int EntityID, out IntPtr pData, ref int DataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_AddEntity", CharSet = CharSet.Ansi)]
        private static extern int VectorFile_AddEntity(ulong hFile, IntPtr data, int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_UpdateEntity", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_UpdateEntity(ulong hFile, IntPtr data, int dataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_RemoveEntity", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_RemoveEntity(ulong hFile, int layerID, int entityID);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_MakeNetwork", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_MakeNetwork(ulong hFile, int layerID, IntPtr data, int length);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_GetLayerFieldDefines", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_GetLayerFieldDefines(ulong hFile, int layerID, out IntPtr data, out int length);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_DeleteLayer", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_DeleteLayer(ulong hFile, int layerID);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_MakeSimplifiedLayer", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_MakeSimplifiedLayer(ulong hFile, int layerID, double toleranceScale);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_PrepareNewEntity", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_PrepareNewEntity(ulong hFile);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "VectorFile_EndNewEntity", CharSet = CharSet.Ansi)]
        private static extern bool VectorFile_EndNewEntity(ulong hFile);
        #endregion
        #region Basic Interface
        public bool Open(string filePath)
        {
            // Close zeroes the handle, so this lets a closed object be reopened by allocating a
            // fresh native object before opening the path.
            if (m_hFile == 0) m_hFile = VectorFile_New(m_DB.m_hDB, (int)m_SDEType);
            return VectorFile_Open(m_hFile, filePath);
        }
        public override void Close()
        {
            // Calling Close again, or letting the finalizer run after it, is a no-op once the
            // handle is zero.
            if (m_hFile == 0) return;
            // The native file is closed before its object is freed, and the handle is zeroed last
            // so no later call reuses a freed value.
            VectorFile_Close(m_hFile);
            VectorFile_Free(m_hFile);
            m_hFile = 0;
        }
        #endregion
        #region Layer
        public int NewLayer(string name, int epsgCode, LAYER_TYPE type, GeoBoundary boundary, string[] fieldNames, FIELD_TYPE[] fieldTypes)
        {
            // A null boundary is replaced by a default GeoBoundary, so the blob always carries a
            // Boundary key.
            if (boundary == null) boundary = new GeoBoundary();
            VarStruct vs = new VarStruct();
            vs["Name"].Set(name);
            // The EPSG code is sent as text here, while LayerIndex and the entity EPSG values
            // elsewhere are sent as numbers.
            vs["EPSGCode"].Set(epsgCode.ToString());
            // The layer type goes out as the enum member's name, whereas LayerInfo stores TYPE as
            // an integer.
            vs["Type"].Set(type.ToString().Replace("LAYER_TYPE.", ""));
            vs["Boundary"].Set(boundary);
            // Field names and types are written as two separate arrays that pair up by index. Both
            // arrays are dereferenced, so neither may be null.
            VarArray fieldNames2 = vs["FieldNames"].CreateArray(fieldNames.Length);
            for (int i = 0; i < fieldNames.Length; i++)
            {
                fieldNames2[i].Set(fieldNames[i]);
            }
            VarArray fieldTypes2 = vs["FieldTypes"].CreateArray(fieldTypes.Length);
            for (int i = 0; i < fieldTypes.Length; i++)
            {
                // Convert.ToInt32 on an enum value yields its underlying integer, which
                // GetFieldDefineCollection later casts back to FIELD_TYPE.
                fieldTypes2[i].Set(Convert.ToInt32(fieldTypes[i]));
            }
            byte[] bb = vs.ToBlob();
            // The blob is copied into unmanaged memory for the native call, and that memory is
            // released right after the call returns.
            IntPtr ip = Marshal.AllocHGlobal(bb.Length);
            Marshal.Copy(bb, 0, ip, bb.Length);
            int res = VectorFile_NewLayer(m_hFile, ip, bb.Length);
            Marshal.FreeHGlobal(ip);
            // The native int is returned unchanged.
            return res;
        }
        /// <summary>
        /// This sends a request like NewLayer, but it names a source file instead of boundary and
        /// field arrays. fileEPSGCode and layerIndex default to 0 and are passed through as given.
        /// </summary>
        public int NewLayerFromFile(string name, int epsgCode, LAYER_TYPE type, string filePath, int fileEPSGCode = 0, int layerIndex = 0)
        {
            VarStruct vs = new VarStruct();
            vs["Name"].Set(name);
            vs["EPSGCode"].Set(epsgCode.ToString());
            vs["Type"].Set(type.ToString().Replace("LAYER_TYPE.", ""));
            vs["FilePath"].Set(filePath);
            vs["FileEPSGCode"].Set(fileEPSGCode.ToString());
            vs["LayerIndex"].Set(layerIndex);
            byte[] bb = vs.ToBlob();
            IntPtr ip = Marshal.AllocHGlobal(bb.Length);
            Marshal.Copy(bb, 0, ip, bb.Length);
            int res = VectorFile_NewLayerFromFile(m_hFile, ip, bb.Length);
            Marshal.FreeHGlobal(ip);
            return res;
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "File_GetLayersFromDB", CharSet = CharSet.Ansi)]
        static extern bool File_GetLayersFromDB(string filePath, out IntPtr retData, ref int retLength);
        /// <summary>
        /// A per-layer summary that round-trips through a VarStruct holding a LAYER_INFO array of
        /// structs with upper-case keys.
        /// </summary>
        public class LayerInfo
        {
            public int ID = 0;
            public string Name;
            public LAYER_TYPE Type;
            public int EPSG = 0;
            public GeoBoundary Boundary = null;
            public int Count = 0;
            /// <summary>
            /// The conversion is all-or-nothing: a null input, a missing array, a non-struct
            /// element or any missing key returns null for the whole result rather than a partial
            /// array.
            /// </summary>
            public static LayerInfo[] FromStruct(VarStruct vs)
            {
                if (vs == null) return null;
                if (!vs.ContainsKey("LAYER_INFO")) return null;
                var arr = vs["LAYER_INFO"].GetArray();
                if (arr == null) return null;
                var infos = new LayerInfo[arr.GetSize()];
                for (int i = 0; i < arr.GetSize(); i++)
                {
                    var vs2 = arr[i].GetStruct();
                    if (vs2 == null) return null;
                    infos[i] = new LayerInfo();
                    if (!vs2.TryGet("LAYER_ID", ref infos[i].ID)) return null;
                    if (!vs2.TryGet("NAME", ref infos[i].Name)) return null;
                    int type = 0;
                    if (!vs2.TryGet("TYPE", ref type)) return null;
                    // TYPE is read as an integer and cast to the enum, so an out-of-range value
                    // still yields a LAYER_TYPE value.
                    infos[i].Type = (LAYER_TYPE)type;
                    if (!vs2.TryGet("EPSG", ref infos[i].EPSG)) return null;
                    double left = 0, bottom = 0, right = 0, top = 0;
                    if (!vs2.TryGet("LEFT", ref left)) return null;
                    if (!vs2.TryGet("BOTTOM", ref bottom)) return null;
                    if (!vs2.TryGet("RIGHT", ref right)) return null;
                    if (!vs2.TryGet("TOP", ref top)) return null;
                    // The constructor takes left, bottom, right and top, and ToStruct writes west,
                    // south, east and north to those same keys. A boundary of (1, 2, 3, 4)
                    // therefore survives a round trip.
                    infos[i].Boundary = new GeoBoundary(left, bottom, right, top);
                    if (!vs2.TryGet("COUNT", ref infos[i].Count)) return null;
                }
                return infos;
            }
            /// <summary>
            /// This is the inverse of FromStruct. Every element and its Boundary must be non-null,
            /// because they are dereferenced without checks.
            /// </summary>
            public static VarStruct ToStruct(LayerInfo[] layerinfos)
            {
                if (layerinfos == null) return null;
                VarStruct res = new VarStruct();
                var arr = res["LAYER_INFO"].CreateArray(layerinfos.Count());
                for (int i = 0; i < layerinfos.Count(); i++)
                {
                    var vs2 = arr[i].CreateStruct();
                    vs2["LAYER_ID"].Set(layerinfos[i].ID);
                    vs2["NAME"].Set(layerinfos[i].Name);
                    vs2["TYPE"].Set((int)layerinfos[i].Type);
                    vs2["EPSG"].Set(layerinfos[i].EPSG);
                    vs2["LEFT"].Set(layerinfos[i].Boundary.west);
                    vs2["BOTTOM"].Set(layerinfos[i].Boundary.south);
                    vs2["RIGHT"].Set(layerinfos[i].Boundary.east);
                    vs2["TOP"].Set(layerinfos[i].Boundary.north);
                    vs2["COUNT"].Set(layerinfos[i].Count);
                }
                return res;
            }
        }
        /// <summary>
        /// Static and handle-free: it returns false and leaves layerNames null when the native call
        /// fails.
        /// </summary>
        public static bool GetLayerNamesFromFile(string filePath, out string[] layerNames)
        {
            Utility.LoadProductLibraryDlls();
            layerNames = null;
            IntPtr ip; int fl;
            //data as string list
            if (!VectorFile_GetLayerNamesFromFile(filePath, out ip, out fl))
                return false;
            byte[] b = new byte[fl];
            // The native buffer is released as soon as it has been copied, so only the managed
            // copy is parsed.
            Marshal.Copy(ip, b, 0, fl); Utility.FreeMem(ip);
            VarStruct vs = new VarStruct(); vs.FromBlob(b);
            // The reply must hold a LayerNames array, and its size sets the length of the result.
            var lNames = vs["LayerNames"].GetArray();
            layerNames = new string[lNames.GetSize()];
            for (int i = 0; i < lNames.GetSize(); i++)
            {
                layerNames[i] = lNames[i].GetString();
            }
            return true;
        }
        #endregion Layer
        #region Entity
        /// <summary>
        /// Returns null when the native side reports a zero length. The EntityID comes from the
        /// argument, because the parsed blob supplies only Geo and Attrs.
        /// </summary>
        public Entity2D GetEntity(int layerID, int entityID)
        {
            IntPtr ip;
            int fl = 0;
            // fl starts at 0, so a call that writes no length leaves the zero and takes the
            // not-found branch.
            VectorFile_GetEntity(m_hFile, layerID, entityID, out ip, ref fl);
            Entity2D res = new Entity2D() { EntityID = entityID };
            if (fl > 0)
            {
                byte[] b = new byte[fl];
                Marshal.Copy(ip, b, 0, fl);
                VarStruct vs = new VarStruct();
                vs.FromBlob(b);
                res.Geo = GeoField.FromStruct(vs["Geo"]);
                var attrs = vs["Attrs"].GetArray();
                res.Attrs = new string[attrs.GetSize()];
                for (int i = 0; i < attrs.GetSize(); i++)
                {
                    res.Attrs[i] = attrs[i].GetString();
                }
            }
            else
            {
                res = null;
            }
            // FreeMem is called on both branches, including when the length was zero.
            Utility.FreeMem(ip);
            return res;
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public void GetEntity(int layerID, int entityID, out Geo geo, out string[] attrs)
        {
            // This overload unwraps the Entity2D result into separate outputs, and it sets both
            // outputs to null when the entity is absent.
            var ent = GetEntity(layerID, entityID);
            if (ent == null)
            {
                geo = null;
                attrs = null;
                return;
            }
            geo = ent.Geo.ForceUnwrap();
            attrs = ent.Attrs;
        }
        /// <summary>
        /// Both entity.Geo and entity.Attrs are dereferenced without checks, unlike in
        /// UpdateEntity, so an entity added here must carry both.
        /// </summary>
        public int AddEntity(int layerID, Entity2D entity, int entityEPSG = 0)
        {
            var vs = new VarStruct();
            vs["LayerID"].Set(layerID);
            entity.Geo.SetStruct(vs["Geo"]);
            var attrs = vs["Attrs"].CreateArray(entity.Attrs.Length);
            for (int i = 0; i < entity.Attrs.Length; i++)
            {
                attrs[i].Set(entity.Attrs[i]);
            }
            // EntityEPSG is written as an int here, while UpdateEntity writes it as a double.
            vs["EntityEPSG"].Set(entityEPSG);
            var bb = vs.ToBlob();
            IntPtr ip = Marshal.AllocHGlobal(bb.Length);
            Marshal.Copy(bb, 0, ip, bb.Length);
            int res = VectorFile_AddEntity(m_hFile, ip, bb.Length);
            Marshal.FreeHGlobal(ip);
            return res;
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public int AddEntity(int layerID, GeoPoint geo, string[] attrs, int entityEPSG = 0)
        {
            // Each old-style overload only wraps its geometry type into a GeoField and delegates,
            // so all adds share one serialization path.
            var entity = new Entity2D() { Geo = GeoField.Wrap(geo), Attrs = attrs };
            return AddEntity(layerID, entity, entityEPSG);
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public int AddEntity(int layerID, GeoPolyline geo, string[] attrs, int entityEPSG = 0)
        {
            var entity = new Entity2D() { Geo = GeoField.Wrap(geo), Attrs = attrs };
            return AddEntity(layerID, entity, entityEPSG);
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public int AddEntity(int layerID, GeoPolygonSet geo, string[] attrs, int entityEPSG = 0)
        {
            var entity = new Entity2D() { Geo = GeoField.Wrap(geo), Attrs = attrs };
            return AddEntity(layerID, entity, entityEPSG);
        }
        /// <summary>
        /// A null Geo or null Attrs leaves that key out of the blob, so the request carries only
        /// the parts that are set.
        /// </summary>
        public bool UpdateEntity(int layerID, Entity2D entity, long entityEPSG = 0)
        {
            var vs = new VarStruct();
            vs["LayerID"].Set(layerID);
            vs["EntityID"].Set(entity.EntityID);
            entity.Geo?.SetStruct(vs["Geo"]);
            if (entity.Attrs != null)
            {
                var attrs = vs["Attrs"].CreateArray(entity.Attrs.Length);
                for (int i = 0; i < entity.Attrs.Length; i++)
                {
                    attrs[i].Set(entity.Attrs[i]);
                }
            }
            // The long EPSG value is converted to double before it is stored; a value of 4326 goes
            // out as 4326.0.
            vs["EntityEPSG"].Set((double)entityEPSG);
            var bb = vs.ToBlob();
            IntPtr ip = Marshal.AllocHGlobal(bb.Length);
            Marshal.Copy(bb, 0, ip, bb.Length);
            bool res = VectorFile_UpdateEntity(m_hFile, ip, bb.Length);
            Marshal.FreeHGlobal(ip);
            return res;
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public bool UpdateEntity(int layerID, int entityID, GeoPoint geo, string[] attrs, long entityEPSG = 0)
        {
            // The update overloads build an Entity2D with the given ID and delegate, just as the
            // AddEntity overloads do.
            var entity = new Entity2D() { EntityID = entityID, Geo = GeoField.Wrap(geo), Attrs = attrs };
            return UpdateEntity(layerID, entity, entityEPSG);
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public bool UpdateEntity(int layerID, int entityID, GeoPolyline geo, string[] attrs, long entityEPSG = 0)
        {
            var entity = new Entity2D() { EntityID = entityID, Geo = GeoField.Wrap(geo), Attrs = attrs };
            return UpdateEntity(layerID, entity, entityEPSG);
        }
        /// <summary>
        /// Old Version
        /// </summary>
        public bool UpdateEntity(int layerID, int entityID, GeoPolygonSet geo, string[] attrs, long entityEPSG = 0)
        {
            var entity = new Entity2D() { EntityID = entityID, Geo = GeoField.Wrap(geo), Attrs = attrs };
            return UpdateEntity(layerID, entity, entityEPSG);
        }
        public bool RemoveEntity(int layerID, int entityID)
        {
            return VectorFile_RemoveEntity(m_hFile, layerID, entityID);
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "File_GetFieldDefineFromDB", CharSet = CharSet.Ansi)]
        static extern bool File_GetFieldDefineFromDB(string filePath, int layerID, out IntPtr retData, ref int retLength);
        /// <summary>
        /// The native bool result is ignored, and the reported length alone decides whether
        /// anything is parsed. A zero length yields an empty collection, not null.
        /// </summary>
        public CFieldDefineCollection GetFieldDefineCollection(int layerID)
        {
            List<CFieldDefine> fields = new List<CFieldDefine>();
            VectorFile_GetLayerFieldDefines(m_hFile, layerID, out var data, out var length);
            if (length > 0)
            {
                var fBytes = new byte[length];
                // The native buffer is freed only in this branch; nothing is freed when the length
                // is zero.
                Marshal.Copy(data, fBytes, 0, length); Utility.FreeMem(data);
                VarStruct v = new VarStruct(); v.FromBlob(fBytes);
                VarArray names = v["FieldNames"].GetArray();
                VarArray types = v["FieldTypes"].GetArray();
                // Names and types are read at the same index, so the types array must be at least
                // as long as the names array. m_Length is always set to 0.
                for (int i = 0; i < names.GetSize(); i++)
                {
                    fields.Add(new CFieldDefine()
                    {
                        m_Name = names[i].GetString(),
                        m_Type = (FIELD_TYPE)types[i].GetInt32(),
                        m_Length = 0
                    });
                }
            }
            return new CFieldDefineCollection(fields);
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "File_GetEntityFromDB", CharSet = CharSet.Ansi)]
        static extern bool File_GetEntityFromDB(string filePath, int layerID, int entityID, out IntPtr retData, ref int retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "File_GetEntitiesFromDB", CharSet = CharSet.Ansi)]
        static extern bool File_GetEntitiesFromDB(string filePath, int layerID, int[] entityIDlist, int entityIDlistLength,
            out IntPtr retData, ref int retLength);
        #region C interface
        /// <summary>
        /// With no option given, an empty VarStruct is serialized, so the native call still
        /// receives a valid blob.
        /// </summary>
        public bool MakeNetwork(int layerID, CNetworkCovertOption networkCovertOption = null)
        {
            VarStruct vs = null;
            if (networkCovertOption != null) vs = networkCovertOption.ToVarStruct();
            else vs = new VarStruct();
            byte[] bb = vs.ToBlob();
            IntPtr ip = Marshal.AllocHGlobal(bb.Length);
            Marshal.Copy(bb, 0, ip, bb.Length);
            bool res = VectorFile_MakeNetwork(m_hFile, layerID, ip, bb.Length);
            Marshal.FreeHGlobal(ip);
            return res;
        }
        public class CNetworkCovertOption
        {
            /// <summary>
            /// By default the key is sent as true whenever options are supplied.
            /// </summary>
            public bool IsSplitSegmentByCommonNode = true;
            public CDirectionOption DirectionOption = null;
            public class CDirectionOption
            {
                public string StartNodeNameField;
                public string EndNodeNameField;
            }
            /// <summary>
            /// The DirectionOption sub-struct is written only when it is set, so its absence is
            /// signalled by the missing key.
            /// </summary>
            public VarStruct ToVarStruct()
            {
                var vs = new VarStruct();
                vs["IsSplitSegmentByCommonNode"].Set(IsSplitSegmentByCommonNode);
                if (DirectionOption != null)
                {
                    var vsDir = vs["DirectionOption"].CreateStruct();
                    vsDir["StartNodeNameField"].Set(DirectionOption.StartNodeNameField);
                    vsDir["EndNodeNameField"].Set(DirectionOption.EndNodeNameField);
                }
                return vs;
            }
        }
        public bool DeleteLayer(int layerID)
        {
            return VectorFile_DeleteLayer(m_hFile, layerID);
        }
        public bool MakeSimplifiedLayer(int layerID, double toleranceScale)
        {
            return VectorFile_MakeSimplifiedLayer(m_hFile, layerID, toleranceScale);
        }
        /// <summary>
        /// A pass-through on the handle. PrepareNewEntity and EndNewEntity share no managed state
        /// here.
        /// </summary>
        public bool PrepareNewEntity()
        {
            return VectorFile_PrepareNewEntity(m_hFile);
        }
        public bool EndNewEntity()
        {
            return VectorFile_EndNewEntity(m_hFile);
        }
        #endregion
        /// <summary>
        /// If the native call fails, vs stays null and LayerInfo.FromStruct turns that into a null
        /// result.
        /// </summary>
        static public LayerInfo[] GetLayersFromDB(string filePath)
        {
            Utility.LoadProductLibraryDlls();
            VarStruct vs = null;
            int length = 0;
            if (File_GetLayersFromDB(filePath, out var data, ref length))
            {
                var bb = new byte[length];
                Marshal.Copy(data, bb, 0, length);
                vs = new VarStruct();
                vs.FromBlob(bb);
                // The buffer is freed only after it has been parsed, and only on success.
                Utility.FreeMem(data);
            }
            return LayerInfo.FromStruct(vs);
        }
        /// <summary>
        /// Unlike GetFieldDefineCollection, this returns null on failure, and it parses the reply
        /// through CFieldDefineCollection.FromStruct.
        /// </summary>
        static public CFieldDefineCollection GetFieldDefineFromDB(string filePath, int layerID)
        {
            Utility.LoadProductLibraryDlls();
            int length = 0;
            if (File_GetFieldDefineFromDB(filePath, layerID, out var data, ref length))
            {
                var bb = new byte[length];
                Marshal.Copy(data, bb, 0, length);
                VarStruct v = new VarStruct();
                v.FromBlob(bb);
                Utility.FreeMem(data);
                return CFieldDefineCollection.FromStruct(v);
            }
            else
            {
                return null;
            }
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "File_GetEntityIDsBySQLFromDB", CharSet = CharSet.Ansi)]
        static extern bool File_GetEntityIDsBySQLFromDB(string filePath, int layerID, string partSQL, out IntPtr retData, ref int retLength);
        public static Entity2D GetEntityFromDB(string filePath, int layerID, int entityID)
        {
            Utility.LoadProductLibraryDlls();
            int fl = 0;
            if (File_GetEntityFromDB(filePath, layerID, entityID, out var data, ref fl))
            {
                var fBytes = new byte[fl];
                Marshal.Copy(data, fBytes, 0, fl);
                VarStruct v = new VarStruct();
                v.FromBlob(fBytes);
                Utility.FreeMem(data);
                var res = Entity2D.FromStruct(v);
                // The ID is set from the argument, in the same way as the instance GetEntity.
                res.EntityID = entityID;
                return res;
            }
            return null;
        }
        /// <summary>
        /// you must make sure the order of entityIDlist
        /// </summary>
        public static Entity2D[] GetEntitiesFromDB(string filePath, int layerID, int[] entityIDList)
        {
            Utility.LoadProductLibraryDlls();
            int fl = 0;
            // entityIDList must be non-null, since its Length is passed to the native call
            // alongside the array.
            if (File_GetEntitiesFromDB(filePath, layerID, entityIDList, entityIDList.Length, out var data, ref fl))
            {
                var fBytes = new byte[fl];
                Marshal.Copy(data, fBytes, 0, fl);
                VarStruct v = new VarStruct();
                v.FromBlob(fBytes);
                Utility.FreeMem(data);
                // The whole reply is parsed as a collection. The order of the result follows the
                // order the native side returns.
                return Entity2D.CollectionFromStruct(v);
            }
            return null;
        }
        /// <summary>
        /// partSQL is passed to the native side as given, and the matching IDs are parsed from the
        /// reply. A failed call returns null.
        /// </summary>
        public static int[] GetEntityIDsBySQLFromDB(string filePath, int layerID, string partSQL)
        {
            Utility.LoadProductLibraryDlls();
            int fl = 0;
            if (File_GetEntityIDsBySQLFromDB(filePath, layerID, partSQL, out IntPtr data, ref fl))
            {
                var fBytes = new byte[fl];
                Marshal.Copy(data, fBytes, 0, fl);
                VarStruct v = new VarStruct();
                v.FromBlob(fBytes);
                Utility.FreeMem(data);
                var res = Entity2D.EntityIDsFromStruct(v);
                return res;
            }
            return null;
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "File_HasLayerNameFromDB", CharSet = CharSet.Ansi)]
        static extern bool File_HasLayerNameFromDB(string filePath, string layerName);
        /// <summary>
        /// Loads the product DLLs and returns the native answer directly.
        /// </summary>
        public static bool HasLayerNameFromDB(string filePath, string layerName)
        {
            Utility.LoadProductLibraryDlls();
            return File_HasLayerNameFromDB(filePath, layerName);
        }
        #endregion Entity
    }
}
