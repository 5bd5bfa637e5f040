/*
 * Wraps a native tile-map engine library so managed code can open spatial databases, read 3D layer
 * lists, and build, query and save shapefiles and their entities. Each wrapper holds an opaque
 * native handle, and every call forwards that handle with arguments packed into VarStruct blobs.
 * The native side returns results as a buffer pointer plus length; the managed side copies the
 * bytes, decodes them with VarStruct.FromBlob, and releases the native buffer through
 * Utility.FreeMem. CSHPFile hands out CSHPEntity objects that carry an entity handle and its
 * GeoType, and every later geometry or attribute call on the entity sends both back to the
 * library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Thin wrapper over a native database-file handle; each public method forwards to one native
    /// function with m_hFile.
    /// </summary>
    public class CFileDB
    {
        public enum DBType
        {
            SQLITE = 0,
            POSTGRESQL = 1,
        };

        /// <summary>
        /// Native handle allocated once in the constructor and released only by the finalizer;
        /// Close does not free it, so an instance can be reopened after closing.
        /// </summary>
        private readonly IntPtr m_hFile;

        /// <summary>
        /// Writes a native pointer and a byte count into retData and retLength; the caller copies
        /// the bytes and frees the buffer.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool File3D_GetLayersFromDB(string filePath, out IntPtr retData, ref int retLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr FileDB_New();

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool FileDB_Free(IntPtr hFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool FileDB_Create(IntPtr hFile, string FileName);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool FileDB_Open(IntPtr hFile, string FileName, bool ReadOnly);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern int FileDB_GetDBType(IntPtr hFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool FileDB_IsOpen(IntPtr hFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void FileDB_Close(IntPtr hFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool FileDB_GetFileName(IntPtr hFile, out IntPtr data, out int length);

        /// <summary>
        /// Allocates the native object before any file is created or opened, so Create or Open must
        /// follow before other calls are useful.
        /// </summary>
        public CFileDB()
        {
            m_hFile = FileDB_New();
        }

        /// <summary>
        /// Frees the native object when the garbage collector finalizes this wrapper, so the handle
        /// lives as long as the managed object is reachable.
        /// </summary>
        ~CFileDB()
        {
            FileDB_Free(m_hFile);
        }

        public bool Create(string FileName)
        {
            return FileDB_Create(m_hFile, FileName);
        }

        public bool Open(string FileName, bool ReadOnly = false)
        {
            return FileDB_Open(m_hFile, FileName, ReadOnly);
        }

        /// <summary>
        /// Casts the native integer straight to DBType, so 0 gives SQLITE, 1 gives POSTGRESQL, and
        /// any other value becomes an unnamed enum value instead of an error.
        /// </summary>
        public DBType GetDBType()
        {
            return (DBType)FileDB_GetDBType(m_hFile);
        }

        public bool IsOpen()
        {
            return FileDB_IsOpen(m_hFile);
        }

        public void Close()
        {
            FileDB_Close(m_hFile);
        }

        /// <summary>
        /// Returns an empty string when the native call reports failure; on success
        /// Utility.ReadAsStringAndFree both decodes the text and releases the native buffer.
        /// </summary>
        public string GetFileName()
        {
            if (FileDB_GetFileName(m_hFile, out IntPtr ptr, out int len))
            {
                return Utility.ReadAsStringAndFree(ptr, len);
            }

            return "";
        }

        /// <summary>
        /// Plain record for one 3D layer, converted to and from the "LAYER3D_INFO" array inside a
        /// VarStruct.
        /// </summary>
        public class Layer3DInfo
        {
            public int ID;
            public int _2DID;
            public string Name;
            public LAYER_TYPE Type;
            public int EPSG;
            /// <summary>
            /// Null means the stored struct has no "LIMIT" entry; otherwise the value is rebuilt
            /// from two 32-bit words.
            /// </summary>
            public ulong? Limit;

            /// <summary>
            /// Matches the text against every LAYER_TYPE name and falls back to LAYER_TYPE.NONE
            /// when no name is equal, so unknown or misspelled types never throw.
            /// </summary>
            private static LAYER_TYPE ParseLayerType(String type)
            {
                foreach (LAYER_TYPE item in Enum.GetValues(typeof(LAYER_TYPE)))
                {
                    if (type == item.ToString().Replace("LAYER_TYPE.", ""))
                    {
                        return item;
                    }
                }
                return LAYER_TYPE.NONE;
            }

            /// <summary>
            /// Returns null for a null struct; otherwise allocates one Layer3DInfo per element of
            /// "LAYER3D_INFO" and fills each from its sub-struct's keys.
            /// </summary>
            public static Layer3DInfo[] FromStruct(VarStruct vs)
            {
                if (vs == null)
                {
                    return null;
                }
                VarArray varArray = vs["LAYER3D_INFO"].GetArray();
                Layer3DInfo[] layerInfos = new Layer3DInfo[varArray.GetSize()];
                for (int i = 0; i < varArray.GetSize(); i++)
                {
                    VarStruct vs2 = varArray[i].GetStruct();
                    layerInfos[i] = new Layer3DInfo();
                    layerInfos[i].ID = vs2["ID"].GetInt32();
                    layerInfos[i]._2DID = vs2["2DID"].GetInt32();
                    layerInfos[i].Name = vs2["NAME"].GetString();
                    layerInfos[i].Type = ParseLayerType(vs2["TYPE"].GetString());
                    layerInfos[i].EPSG = vs2["EPSG"].GetInt32();

                    // A layer struct without "LIMIT" leaves Limit as null, which ToStruct then
                    // skips when writing.
                    VarArray va = vs2["LIMIT"].GetArray();
                    if (va != null)
                    {
                        // The uint cast stops sign extension: a stored word of -1 becomes
                        // 4294967295 rather than a 64-bit -1. With low 705032704 and high 1, Limit
                        // is 705032704 + (1 << 32) = 5000000000.
                        ulong low = (uint)va[0].GetInt32();
                        ulong high = (uint)va[1].GetInt32();
                        layerInfos[i].Limit = low + (high << 32);
                    }
                }
                return layerInfos;
            }

            /// <summary>
            /// Inverse of FromStruct: returns null for a null array, otherwise writes each layer
            /// into a new "LAYER3D_INFO" element under the same keys and the same type-name text.
            /// </summary>
            public static VarStruct ToStruct(Layer3DInfo[] layerinfos)
            {
                if (layerinfos == null)
                {
                    return null;
                }
                VarStruct r = new VarStruct();
                VarArray va1 = r["LAYER3D_INFO"].CreateArray(layerinfos.Count());

                for (int i = 0; i < layerinfos.Count(); i++)
                {
                    VarStruct vs2 = va1[i].CreateStruct();
                    vs2["ID"].Set(layerinfos[i].ID);
                    vs2["2DID"].Set(layerinfos[i]._2DID);
                    vs2["NAME"].Set(layerinfos[i].Name);
                    vs2["TYPE"].Set(layerinfos[i].Type.ToString().Replace("LAYER_TYPE.", ""));
                    vs2["EPSG"].Set(layerinfos[i].EPSG);
                    // Splits the 64-bit limit into a low word (bits 0–31) and a high word (bits
                    // 32–63), each stored as an int, so 5000000000 is written as 705032704 and 1.
                    if (layerinfos[i].Limit != null)
                    {
                        VarArray va2 = vs2["LIMIT"].CreateArray(2);
                        ulong _limit = (ulong)layerinfos[i].Limit;
                        va2[0].Set((int)(_limit & 0xFFFFFFFF));
                        va2[1].Set((int)(_limit >> 32));
                    }
                }
                return r;
            }
        }

        /// <summary>
        /// Returns null when the native call fails; on success it decodes the returned blob into
        /// layer records.
        /// </summary>
        public static Layer3DInfo[] GetOviewLayersFromDB(string filePath)
        {
            // Loads the product libraries first, since this static method can run before any
            // wrapper instance exists.
            Utility.LoadProductLibraryDlls();
            Layer3DInfo[] layerInfos = null;
            int rdlen = 0;
            if (File3D_GetLayersFromDB(filePath, out IntPtr rdata, ref rdlen))
            {
                // Here rdlen is a byte count, so the byte array matches the native buffer exactly.
                byte[] data = new byte[rdlen];
                Marshal.Copy(rdata, data, 0, rdlen);

                var vs = new WelvaLin.Serialize.VarStruct();
                vs.FromBlob(data);

                // The native buffer is freed only after FromBlob has parsed the managed copy, so
                // nothing reads freed memory.
                Utility.FreeMem(rdata);
                layerInfos = Layer3DInfo.FromStruct(vs);
            }
            return layerInfos;
        }
    };

    /// <summary>
    /// Shapefile wrapper whose handle, held in the base-class field m_hFile, is a ulong; it defines
    /// fields, creates and searches entities, saves, and converts to a KML file.
    /// </summary>
    public class CSHPFile : CFile
    {
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern ulong SHPFile_New();

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void SHPFile_Free(ulong hSHPFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_Open(ulong hSHPFile, string filePath, bool strict = false);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int SHPFile_Save(ulong hSHPFile, string filePath);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void SHPFile_Close(ulong hSHPFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int SHPFile_GetGeoType(ulong hSHPFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int SHPFile_SetGeoType(ulong hSHPFile, int type);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void SHPFile_GetFieldDefines(ulong hSHPFile, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void SHPFile_SetFieldDefines(ulong hSHPFile, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern IntPtr SHPFile_CreateEntity(ulong hSHPFile, byte[] data, int dataLength, int type);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_SearchByDistance(ulong hSHPFile, byte[] param, int paramLength, out IntPtr pData, ref int dataLength, out IntPtr pTypes, ref int typesLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_SearchByRect(ulong hSHPFile, double[] rect, out IntPtr pData, ref int dataLength, out IntPtr pTypes, ref int typesLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_GetEntities(ulong hSHPFile, out IntPtr data, ref int dataLength, out IntPtr types, ref int typesLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_GetBoundary(ulong hSHPFile, double[] boundary);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int SHPFile_ReadPrj(string path);

        /// <summary>
        /// Allocates the native shapefile object; Open or Create then gives it content.
        /// </summary>
        internal CSHPFile(CGeoDatabase db) : base(db)
        {
            m_hFile = SHPFile_New();
        }

        /// <summary>
        /// Closes, frees and zeroes the handle when finalized, in that order, so the file is closed
        /// before its native object is released.
        /// </summary>
        ~CSHPFile()
        {
            Close();
            SHPFile_Free(m_hFile);
            m_hFile = 0;
        }

        public bool Open(string filePath, bool strict = false)
        {
            return SHPFile_Open(m_hFile, filePath, strict);
        }

        /// <summary>
        /// Static and independent of any handle; it returns the native integer result for the
        /// projection file at the given path.
        /// </summary>
        public static int ReadPrj(string path)
        {
            Utility.LoadProductLibraryDlls();
            return SHPFile_ReadPrj(path);
        }

        /// <summary>
        /// Sends the field layout to the native object as three parallel arrays, FIELDNAMES,
        /// FIELDTYPES and FIELDLENGTHS, indexed alike.
        /// </summary>
        public bool Create(string[] fieldNames, FIELD_TYPE[] fieldTypes, int[] fieldLengths)
        {
            bool r = false;

            // Rejects null arrays, zero fields, and arrays of unequal length by returning false
            // without calling native code; e.g. two names with three types fails here.
            if (fieldNames != null
                && fieldTypes != null
                && fieldLengths != null
                && fieldNames.Length > 0
                && fieldNames.Length == fieldTypes.Length
                && fieldTypes.Length == fieldLengths.Length)
            {
                r = true;
                VarStruct vs = new VarStruct();

                VarArray fnams = vs["FIELDNAMES"].CreateArray(fieldNames.Length);
                VarArray ftypes = vs["FIELDTYPES"].CreateArray(fieldTypes.Length);
                VarArray flens = vs["FIELDLENGTHS"].CreateArray(fieldLengths.Length);

                for (int i = 0; i < fieldNames.Length; i++)
                {
                    fnams[i].Set(fieldNames[i]);
                    ftypes[i].Set((int)fieldTypes[i]);
                    flens[i].Set(fieldLengths[i]);
                }

                // The native setter returns nothing, so a true result only means the arguments
                // passed the checks above.
                byte[] data = vs.ToBlob();
                int dataLength = data.Length;
                SHPFile_SetFieldDefines(m_hFile, data, dataLength);
            }

            return r;
        }

        /// <summary>
        /// Maps the native status code to a message; any nonzero code (1–4 or unknown) throws an
        /// Exception with that text before the return switch runs.
        /// </summary>
        public bool Save(string filePath)
        {
            int result = SHPFile_Save(m_hFile, filePath);
            string ex = "";
            switch (result)
            {
                case 0:
                    break;
                case 1:
                    ex = "no attributes defined";
                    break;
                case 2:
                    ex = "attribute field name length exceeds 11 characters";
                    break;
                case 3:
                    ex = "attribute value length exceeds the defined length";
                    break;
                case 4:
                    ex = "the number of attributes does not match the definition";
                    break;
                default:
                    ex = "unexpected error";
                    break;
            }
            if (ex != "")
            {
                throw new Exception(ex);
            }
            // Because every nonzero code has already thrown, only code 0 gets this far, and it
            // returns true.
            switch (result)
            {
                case 0:
                case 3:
                    return true;
                case 4:
                    return true;
                default:
                    return false;
            }
        }

        public override void Close()
        {
            SHPFile_Close(m_hFile);
        }

        /// <summary>
        /// The native side uses 1, 2 and 3 for point, line and area; any other code reads back as
        /// default(GeoType).
        /// </summary>
        public GeoType GeoType
        {
            get
            {
                switch(SHPFile_GetGeoType(m_hFile))
                {
                    case 1:
                        return GeoType.POINT;
                    case 2:
                        return GeoType.LINE;
                    case 3:
                        return GeoType.AREA;
                    default:
                        return default(GeoType);
                }
            }
            // Only POINT, LINE and AREA reach the native setter; any other value, such as TEXT,
            // returns without a call and leaves the type unchanged.
            set
            {
                switch(value)
                {
                    case GeoType.POINT:
                        SHPFile_SetGeoType(m_hFile, 1);
                        return;
                    case GeoType.LINE:
                        SHPFile_SetGeoType(m_hFile, 2);
                        return;
                    case GeoType.AREA:
                        SHPFile_SetGeoType(m_hFile, 3);
                        return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the field list from a native blob on every read, so repeated reads cost one
        /// native call and one decode each.
        /// </summary>
        public CFieldDefineCollection FieldDefines
        {
            get
            {
                IntPtr prData;
                int rdlen = 0;
                List<CFieldDefine> list = new List<CFieldDefine>();
                SHPFile_GetFieldDefines(m_hFile, out prData, ref rdlen);

                // The native call returns a byte count, so the array size matches the buffer.
                byte[] bytes = new byte[rdlen];
                Marshal.Copy(prData, bytes, 0, rdlen);

                var vs = new WelvaLin.Serialize.VarStruct();
                vs.FromBlob(bytes);

                WelvaLin.Serialize.VarArray fnams = vs["FIELDNAMES"].GetArray();
                WelvaLin.Serialize.VarArray ftypes = vs["FIELDTYPES"].GetArray();
                WelvaLin.Serialize.VarArray flens = vs["FIELDLENGTHS"].GetArray();

                // The loop count comes from FIELDNAMES, and the type and length arrays are read at
                // the same index.
                for (int i = 0; i < fnams.GetSize(); i++)
                {
                    var fd = new CFieldDefine();
                    fd.m_Name = fnams[i].GetString();
                    fd.m_Type = (FIELD_TYPE)(ftypes[i].GetInt32());
                    fd.m_Length = flens[i].GetInt32();
                    list.Add(fd);
                }

                var fdc = new CFieldDefineCollection(list);
                // The native buffer is freed after all values have been copied into managed
                // CFieldDefine objects.
                Utility.FreeMem(prData);

                return fdc;
            }
        }

        /// <summary>
        /// Returns null for a null geometry or null attribute array; otherwise packs geometry and
        /// attributes into one blob and wraps the new native entity.
        /// </summary>
        public CSHPEntity CreateEntity(GeoField geo, string[] attributes)
        {
            CSHPEntity entity = null;
            if (geo == null)
            {
                return entity;
            }
            if (attributes == null)
            {
                return entity;
            }
            var vs = new VarStruct();
            var type = geo.GetGeoType();

            // The key chosen, POINT, POLYLINE or POLYGONSET, depends on the geometry subclass; any
            // other subclass adds no geometry key but still sends the attributes.
            switch (geo)
            {
                case GeoField.GeoPoint geoPoint:
                    vs["POINT"].Set(geoPoint.Unwrap());
                    break;
                case GeoField.GeoPolyline geoLine:
                    vs["POLYLINE"].Set(geoLine.Unwrap());
                    break;
                case GeoField.GeoPolygonSet geoArea:
                    vs["POLYGONSET"].Set(geoArea.Unwrap());
                    break;
            }

            // Attributes are sent as strings in the order given, which is expected to match the
            // field definitions set by Create.
            var varArray = vs["ATTRS"].CreateArray(attributes.Length);
            for (int i = 0; i < attributes.Length; i++)
            {
                varArray[i].Set(attributes[i]);
            }

            var data = vs.ToBlob();
            var dataLength = data.Length;
            
            // The native pointer result is reused as the entity handle and paired with the
            // geometry's own type.
            entity = new CSHPEntity(((ulong)SHPFile_CreateEntity(m_hFile, data, dataLength, (int)type)), type);

            return entity;
        }

        public CSHPEntity CreateEntity(WelvaLin.Geometry.GeoPoint point, string[] attributes)
        {
            return CreateEntity(GeoField.Wrap(point), attributes);
        }
        public CSHPEntity CreateEntity(WelvaLin.Geometry.GeoPolyline polyline, string[] attributes)
        {
            return CreateEntity(GeoField.Wrap(polyline), attributes);
        }
        public CSHPEntity CreateEntity(WelvaLin.Geometry.GeoPolygonSet polygonSet, string[] attributes)
        {
            return CreateEntity(GeoField.Wrap(polygonSet), attributes);
        }

        /// <summary>
        /// Sends the center point and distance as one blob and gets back two native buffers: entity
        /// handles and a blob of their types.
        /// </summary>
        public CSHPEntityCollection SearchByDistance(WelvaLin.Geometry.GeoPoint centerPoint, double distance)
        {
            IntPtr prData;
            int rdlen = 0;
            IntPtr prTypes;
            int rtlen = 0;
            var vs = new VarStruct();
            vs["CENTERPOINT"].Set(centerPoint);
            vs["DISTANCE"].Set(distance);
            var data = vs.ToBlob();
            var dataLength = data.Length;
            CSHPEntityCollection r = null;
            if (SHPFile_SearchByDistance(m_hFile, data, dataLength, out prData, ref rdlen, out prTypes, ref rtlen))
            {
                // Here rdlen counts 64-bit elements, not bytes, since Marshal.Copy fills rdlen
                // long values.
                long[] ids = new long[rdlen];
                Marshal.Copy(prData, ids, 0, rdlen);
                byte[] bytes = new byte[rtlen];
                Marshal.Copy(prTypes, bytes, 0, rtlen);

                VarStruct gvs = new VarStruct();
                gvs.FromBlob(bytes);
                // TYPES runs parallel to the id buffer, so element i gives the GeoType of handle
                // i.
                var ts = gvs["TYPES"].GetArray();
                List<CSHPEntity> list = new List<CSHPEntity>();

                for (int i = 0; i < rdlen; i++)
                {
                    int t = ts[i].GetInt32();
                    list.Add(new CSHPEntity((ulong)ids[i], (GeoType)t));
                }

                r = new CSHPEntityCollection(list);

                // Both native buffers are released after the ids and types have been copied into
                // managed arrays.
                Utility.FreeMem(prData);
                Utility.FreeMem(prTypes);
            }
            return r;
        }

        /// <summary>
        /// Uses the same two-buffer result handling as SearchByDistance, but sends the rectangle
        /// directly as a double array.
        /// </summary>
        public CSHPEntityCollection SearchByRect(WelvaLin.Geometry.GeoBoundary rect)
        {
            IntPtr prData;
            int rdlen = 0;
            IntPtr prTypes;
            int rtlen = 0;
            // The native side receives the order west, north, east, south.
            double[] trect = new double[]{ rect.west, rect.north, rect.east, rect.south };
            CSHPEntityCollection r = null;
            if (SHPFile_SearchByRect(m_hFile, trect, out prData, ref rdlen, out prTypes, ref rtlen))
            {
                long[] ids = new long[rdlen];
                Marshal.Copy(prData, ids, 0, rdlen);
                byte[] bytes = new byte[rtlen];
                Marshal.Copy(prTypes, bytes, 0, rtlen);

                VarStruct gvs = new VarStruct();
                gvs.FromBlob(bytes);
                var ts = gvs["TYPES"].GetArray();
                List<CSHPEntity> list = new List<CSHPEntity>();

                for (int i = 0; i < rdlen; i++)
                {
                    int t = ts[i].GetInt32();
                    list.Add(new CSHPEntity((ulong)ids[i], (GeoType)t));
                }

                r = new CSHPEntityCollection(list);

                Utility.FreeMem(prData);
                Utility.FreeMem(prTypes);
            }
            return r;
        }

        /// <summary>
        /// Returns every entity in the file, or null when the native call fails.
        /// </summary>
        public CSHPEntityCollection GetEntities()
        {
            IntPtr prData;
            int rdlen = 0;
            IntPtr prTypes;
            int rtlen = 0;
            CSHPEntityCollection r = null;
            if (SHPFile_GetEntities(m_hFile, out prData, ref rdlen, out prTypes, ref rtlen))
            {
                long[] ids = new long[rdlen];
                Marshal.Copy(prData, ids, 0, rdlen);
                byte[] bytes = new byte[rtlen];
                Marshal.Copy(prTypes, bytes, 0, rtlen);

                VarStruct gvs = new VarStruct();
                gvs.FromBlob(bytes);
                var ts = gvs["TYPES"].GetArray();
                List<CSHPEntity> list = new List<CSHPEntity>();

                for (int i = 0; i < rdlen; i++)
                {
                    int t = ts[i].GetInt32();
                    // Unlike the two search methods, this goes through CreateSHPEntity, so a zero
                    // handle becomes a null entry in the list.
                    list.Add(CreateSHPEntity((ulong)ids[i], (GeoType)t));
                }

                Utility.FreeMem(prData);
                Utility.FreeMem(prTypes);

                r = new CSHPEntityCollection(list);
            }
            return r;
        }

        /// <summary>
        /// Returns a default GeoBoundary when the native call fails rather than throwing.
        /// </summary>
        public WelvaLin.Geometry.GeoBoundary Boundary
        {
            get
            {
                double[] boundary = new double[4];
                if (SHPFile_GetBoundary(m_hFile, boundary))
                {
                    // The native array elements are passed to the constructor in index order 0, 3,
                    // 2, 1, which differs from the order SearchByRect sends.
                    return new WelvaLin.Geometry.GeoBoundary(boundary[0], boundary[3], boundary[2], boundary[1]);
                }
                return new WelvaLin.Geometry.GeoBoundary();
            }
        }

        /// <summary>
        /// Maps a zero handle to null so callers can skip missing entities.
        /// </summary>
        internal CSHPEntity CreateSHPEntity(ulong hEntity, GeoType type)
        {
            CSHPEntity shpEntity = null;
            if (hEntity != 0)
            {
                shpEntity = new CSHPEntity(hEntity, type);
            }
            return shpEntity;
        }
        
        /// <summary>
        /// Builds a KML file with the same field names and types (lengths are not copied) and
        /// copies every point, line, area and text entity, passing shpFileEPSG along with each
        /// geometry.
        /// </summary>
        public CKMLFile ToKMLFile(int shpFileEPSG = 4326)
        {
            CKMLFile kmlFile = null;

            CFieldDefineCollection fieldDefines = FieldDefines;
            if (fieldDefines != null)
            {
                kmlFile = new CKMLFile(m_DB);
                // With no fields defined, the KML file is created with null name and type arrays.
                if (fieldDefines.Count == 0)
                {
                    kmlFile.Create(null, null);
                }
                else
                {
                    string[] fieldNames = new string[fieldDefines.Count];
                    for (int i = 0; i < fieldDefines.Count; i++)
                    {
                        fieldNames[i] = fieldDefines[i].Name;
                    }
                    FIELD_TYPE[] fieldTypes = new FIELD_TYPE[fieldDefines.Count];
                    for (int i = 0; i < fieldDefines.Count; i++)
                    {
                        fieldTypes[i] = fieldDefines[i].Type;
                    }
                    kmlFile.Create(fieldNames, fieldTypes);
                }

                CSHPEntityCollection ec = GetEntities();
                // A null entity collection ends the loop at once, leaving an empty KML file with
                // only field definitions.
                for (int i = 0; ec != null && i < ec.Count; i++)
                {
                    if (ec[i] == null)
                    {
                        continue;
                    }
                    GeoType tp = ec[i].Type;
                    switch (tp)
                    {
                        case GeoType.POINT:
                            {
                                WelvaLin.Geometry.GeoPoint gp = new WelvaLin.Geometry.GeoPoint();
                                ec[i].GetGeo(ref gp);
                                kmlFile.CreateEntity(gp, shpFileEPSG, ec[i].GetAttrs());
                            }
                            break;
                        case GeoType.LINE:
                            {
                                WelvaLin.Geometry.GeoPolyline gl = new WelvaLin.Geometry.GeoPolyline();
                                ec[i].GetGeo(ref gl);
                                kmlFile.CreateEntity(gl, shpFileEPSG, ec[i].GetAttrs());
                            }
                            break;
                        case GeoType.AREA:
                            {
                                WelvaLin.Geometry.GeoPolygonSet ga = new WelvaLin.Geometry.GeoPolygonSet();
                                ec[i].GetGeo(ref ga);
                                kmlFile.CreateEntity(ga, shpFileEPSG, ec[i].GetAttrs());
                            }
                            break;
                        // Text entities are copied as point geometry, with the same attributes as
                        // other entities.
                        case GeoType.TEXT:
                            {
                                WelvaLin.Geometry.GeoPoint gp = new WelvaLin.Geometry.GeoPoint();
                                ec[i].GetGeo(ref gp);
                                kmlFile.CreateEntity(gp, shpFileEPSG, ec[i].GetAttrs());
                            }
                            break;
                    }
                }
            }

            return kmlFile;
        }
    }

    /// <summary>
    /// Handle to one native shapefile entity; every native call also passes the stored GeoType so
    /// the library knows how to read the handle.
    /// </summary>
    public class CSHPEntity
    {
        /// <summary>
        /// Set once in the constructor; the type is fixed for the object's life, even if SetGeo
        /// later stores a different geometry kind.
        /// </summary>
        protected ulong m_hEntity;
        protected GeoType m_Type;

        internal CSHPEntity(ulong hEntity, GeoType type)
        {
            m_hEntity = hEntity;
            m_Type = type;
        }

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_GetEntityGeo(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_SetEntityGeo(ulong hEntity, int type, [In] byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_GetEntityAttrs(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_SetEntityAttrs(ulong hEntity, int type, [In] byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool SHPFile_GetEntityAttrByFieldName(ulong hEntity, int type, [In] byte[] fieldName, int fdNameLength, out IntPtr data, ref int dataLength);

        public GeoType Type
        {
            get { return m_Type; }
        }

        /// <summary>
        /// Returns null when the native call fails; otherwise returns the "ATTRS" strings in stored
        /// order and frees the native buffer.
        /// </summary>
        public string[] GetAttrs()
        {
            IntPtr pdata;
            int len = 0;
            string[] r = null;
            if (SHPFile_GetEntityAttrs(m_hEntity, (int)m_Type, out pdata, ref len))
            {
                byte[] bytes = new byte[len];
                Marshal.Copy(pdata, bytes, 0, len);

                var vs = new VarStruct();
                vs.FromBlob(bytes);
                var varArray = vs["ATTRS"].GetArray();
                r = new string[varArray.GetSize()];
                for (int i = 0; i < varArray.GetSize(); i++)
                {
                    r[i] = varArray[i].GetString();
                }
                Utility.FreeMem(pdata);
            }
            return r;
        }

        /// <summary>
        /// Packs the strings into an "ATTRS" array; a null array throws on attrs.Length before any
        /// native call.
        /// </summary>
        public bool SetAttrs(string[] attrs)
        {
            var vs = new VarStruct();
            var varArray = vs["ATTRS"].CreateArray(attrs.Length);
            for (int i = 0; i < attrs.Length; i++)
            {
                varArray[i].Set(attrs[i]);
            }
            var data = vs.ToBlob();
            var dataLength = data.Length;
            return SHPFile_SetEntityAttrs(m_hEntity, (int)m_Type, data, dataLength);
        }

        /// <summary>
        /// An empty field name returns an empty string without a native call, and a failed lookup
        /// also returns an empty string.
        /// </summary>
        public string GetAttrByFieldName(string fieldName)
        {
            var r = string.Empty;
            if (fieldName == string.Empty)
            {
                return r;
            }
            // The field name is sent as a VarStruct blob under "FIELDNAME", and the reply holds
            // the value under "ATTR".
            var vs = new VarStruct();
            vs["FIELDNAME"].Set(fieldName);
            byte[] fieldNameBytes = vs.ToBlob();
            int fnt = fieldNameBytes.Length;

            int rdlen = 0;
            if (SHPFile_GetEntityAttrByFieldName(m_hEntity, (int)m_Type, fieldNameBytes, fnt, out IntPtr prData, ref rdlen))
            {
                byte[] data = new byte[rdlen];
                Marshal.Copy(prData, data, 0, rdlen);
                var gvs = new VarStruct();
                gvs.FromBlob(data);
                r = gvs["ATTR"].GetString();
                Utility.FreeMem(prData);
            }
            return r;
        }

        /// <summary>
        /// Decodes the "GEO" entry of the returned blob into a GeoField, or returns null when the
        /// native call fails.
        /// </summary>
        public GeoField GetGeo()
        {
            GeoField r = null;
            int len = 0;
            if (SHPFile_GetEntityGeo(m_hEntity, (int)m_Type, out IntPtr pdata, ref len))
            {
                byte[] bytes = new byte[len];
                Marshal.Copy(pdata, bytes, 0, len);

                var vs = new VarStruct();
                vs.FromBlob(bytes);
                r = GeoField.FromStruct(vs["GEO"]);
                Utility.FreeMem(pdata);
            }
            return r;
        }

        /// <summary>
        /// Returns false and leaves the argument unchanged when the stored geometry is missing or
        /// is not a point; the line and area overloads below follow the same rule.
        /// </summary>
        public bool GetGeo(ref WelvaLin.Geometry.GeoPoint point)
        {
            GeoField.GeoPoint geoPoint = GetGeo() as GeoField.GeoPoint;

            if (geoPoint == null)
            {
                return false;
            }
            point = geoPoint.Unwrap();
            return true;
        }
        public bool GetGeo(ref WelvaLin.Geometry.GeoPolyline line)
        {
            GeoField.GeoPolyline geoLine = GetGeo() as GeoField.GeoPolyline;
            if (geoLine == null)
            {
                return false;
            }
            line = geoLine.Unwrap();
            return true;
        }
        public bool GetGeo(ref WelvaLin.Geometry.GeoPolygonSet area)
        {
            GeoField.GeoPolygonSet geoArea = GetGeo() as GeoField.GeoPolygonSet;
            if (geoArea == null)
            {
                return false;
            }
            area = geoArea.Unwrap();
            return true;
        }

        /// <summary>
        /// Accepts only point, polyline and polygon-set geometry; the blob keys match those used by
        /// CSHPFile.CreateEntity.
        /// </summary>
        public bool SetGeo(GeoField geo)
        {
            bool r = false;

            VarStruct vs = new VarStruct();

            switch (geo)
            {
                case GeoField.GeoPoint geoPoint:
                    vs["POINT"].Set(geoPoint.Unwrap());
                    break;
                case GeoField.GeoPolyline geoLine:
                    vs["POLYLINE"].Set(geoLine.Unwrap());
                    break;
                case GeoField.GeoPolygonSet geoArea:
                    vs["POLYGONSET"].Set(geoArea.Unwrap());
                    break;
                // Any other GeoField subclass, or null, returns false without calling native code.
                default:
                    return r;
            }

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;
            r = SHPFile_SetEntityGeo(m_hEntity, (int)m_Type, data, dataLength);

            return r;
        }

        /// <summary>
        /// Wraps the plain geometry in its GeoField form and goes through the switch above.
        /// </summary>
        public bool SetGeo(WelvaLin.Geometry.GeoPoint point)
        {
            return SetGeo(GeoField.Wrap(point));
        }
        public bool SetGeo(WelvaLin.Geometry.GeoPolyline line)
        {
            return SetGeo(GeoField.Wrap(line));
        }
        public bool SetGeo(WelvaLin.Geometry.GeoPolygonSet area)
        {
            return SetGeo(GeoField.Wrap(area));
        }
    }
}
