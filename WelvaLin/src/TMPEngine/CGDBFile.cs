/*
 * Manages one native geodatabase file through TileMapEngine_64: a native object is created with
 * the instance and freed by the finalizer, with the handle field shared by every method. Field
 * definitions, entities and search parameters cross the native boundary as VarStruct blobs, while
 * entity lists come back as an array of 64-bit handles plus a separate blob whose "TYPES" array
 * gives each handle's geometry kind at the same index. Entities come back as CGDBEntity wrappers
 * grouped in CGDBEntityCollection, and native buffers are released with Utility.FreeMem once
 * copied. ToKMLFile chains FieldDefines, GetEntities and the entity readers to copy the whole file
 * into a new CKMLFile.
 */
using System;
using System.Runtime.InteropServices;
using WelvaLin.Serialize;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    public class CGDBFile : CFile
    {
        #region import functions
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_New")]
        static extern ulong GDBFile_New();
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_Free")]
        static extern void GDBFile_Free(ulong hGDBFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_Open")]
        static extern bool GDBFile_Open(ulong hGDBFile, string filePath);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_Save")]
        static extern bool GDBFile_Save(ulong hGDBFile, string filePath);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_Close")]
        static extern void GDBFile_Close(ulong hGDBFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_GetGeoType")]
        static extern int GDBFile_GetGeoType(ulong hGDBFile);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_SetGeoType")]
        static extern int GDBFile_SetGeoType(ulong hGDBFile, int type);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_GetFieldDefines")]
        static extern void GDBFile_GetFieldDefines(ulong hGDBFile, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_SetFieldDefines")]
        static extern void GDBFile_SetFieldDefines(ulong hGDBFile, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_CreateEntity")]
        static extern IntPtr GDBFile_CreateEntity(ulong hGDBFile, byte[] data, int dataLength, int type);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_SearchByDistance")]
        static extern bool GDBFile_SearchByDistance(ulong hGDBFile, byte[] param, int paramLength, out IntPtr pData, ref int dataLength, out IntPtr pTypes, ref int typesLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_SearchByRect")]
        static extern bool GDBFile_SearchByRect(ulong hGDBFile, double[] rect, out IntPtr pData, ref int dataLength, out IntPtr pTypes, ref int typesLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_GetEntities")]
        static extern bool GDBFile_GetEntities(ulong hGDBFile, out IntPtr data, ref int dataLength, out IntPtr types, ref int typesLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "GDBFile_GetBoundary")]
        static extern bool GDBFile_GetBoundary(ulong hGDBFile, double[] boundary);
        #endregion

        #region 類型與一般函數
        /// <summary>
        /// The native object exists from construction on, but holds no data until Open or Create is
        /// called.
        /// </summary>
        internal CGDBFile(CGeoDatabase db) : base(db)
        {
            m_hFile = GDBFile_New();
        }
        /// <summary>
        /// Close runs before GDBFile_Free because Free releases the handle that Close uses; the
        /// handle is then zeroed.
        /// </summary>
        ~CGDBFile()
        {
            this.Close();
            GDBFile_Free(m_hFile);
            m_hFile = 0;
        }

        /// <summary>
        /// The path is marshalled as an ANSI string, per CharSet.Ansi on the import.
        /// </summary>
        public bool Open(string filePath)
        {
            return GDBFile_Open(m_hFile, filePath);
        }

        /// <summary>
        /// Needs three non-null, non-empty arrays of equal length: names {"ID","NAME"} with two
        /// types and two lengths pass, but a lengths array of one element returns false and nothing
        /// is sent.
        /// </summary>
        public bool Create(string[] fieldNames, FIELD_TYPE[] fieldTypes, int[] fieldLengths)
        {
            bool sucess = ((fieldNames != null) && (fieldTypes != null) && (fieldLengths != null) &&
                (fieldNames.Length > 0) && (fieldNames.Length == fieldTypes.Length) && (fieldTypes.Length == fieldLengths.Length));

            if(sucess)
            {
                VarStruct vs = new VarStruct();

                // Three parallel arrays in which index i describes field i; FieldDefines reads
                // back the same three keys.
                VarArray vsFieldNames = vs["FIELDNAMES"].CreateArray(fieldNames.Length);
                VarArray vsFieldTypes = vs["FIELDTYPES"].CreateArray(fieldTypes.Length);
                VarArray vsFieldLengths = vs["FIELDLENGTHS"].CreateArray(fieldLengths.Length);

                for(int i = 0; i < fieldNames.Length; i++)
                {
                    vsFieldNames[i].Set(fieldNames[i]);
                    // FIELD_TYPE is stored as its int value and cast back in FieldDefines.
                    vsFieldTypes[i].Set((int)fieldTypes[i]);
                    vsFieldLengths[i].Set(fieldLengths[i]);
                }
                byte[] data = vs.ToBlob();
                int dataLen = data.Length;
                GDBFile_SetFieldDefines(m_hFile, data, dataLen);
            }
            return sucess;
        }

        public bool Save(string filePath)
        {
            return GDBFile_Save(m_hFile, filePath);
        }

        public override void Close()
        {
            GDBFile_Close(m_hFile);
        }

        /// <summary>
        /// Native codes 1, 2 and 3 map to POINT, LINE and AREA; any other code returns the GeoType
        /// whose value is 0.
        /// </summary>
        public GeoType GeoType
        {
            get
            {
                GeoType type = 0;
                switch(GDBFile_GetGeoType(m_hFile))
                {
                    case 1: type = GeoType.POINT; break;
                    case 2: type = GeoType.LINE; break;
                    case 3: type = GeoType.AREA; break;
                }
                return type;
            }

            set
            {
                // Only POINT, LINE and AREA are sent; any other value, TEXT included, leaves the
                // native type unchanged.
                switch(value)
                {
                    case GeoType.POINT:
                        GDBFile_SetGeoType(m_hFile, 1);
                        break;
                    case GeoType.LINE:
                        GDBFile_SetGeoType(m_hFile, 2);
                        break;
                    case GeoType.AREA:
                        GDBFile_SetGeoType(m_hFile, 3);
                        break;
                }
            }
        }

        /// <summary>
        /// The native call reports no success flag, so the buffer is always copied; the loop count
        /// comes from the names array and the same index is used in the types and lengths arrays.
        /// </summary>
        public CFieldDefineCollection FieldDefines
        {
            get
            {
                IntPtr pData;
                int dataLength = 0;
                System.Collections.Generic.List<CFieldDefine> definesList = new System.Collections.Generic.List<CFieldDefine>();

                GDBFile_GetFieldDefines(m_hFile, out pData, ref dataLength);
                byte[] data = new byte[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);
                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                VarArray vsFieldNames = vs["FIELDNAMES"].GetArray();
                VarArray vsFieldTypes = vs["FIELDTYPES"].GetArray();
                VarArray vsFieldLengths = vs["FIELDLENGTHS"].GetArray();

                for (int i = 0; i < vsFieldNames.GetSize(); i++)
                {
                    CFieldDefine col = new CFieldDefine();
                    col.m_Name = vsFieldNames[i].GetString();
                    col.m_Type = (FIELD_TYPE)vsFieldTypes[i].GetInt32();
                    col.m_Length = vsFieldLengths[i].GetInt32();
                    definesList.Add(col);
                }

                CFieldDefineCollection fieldCollection = new CFieldDefineCollection(definesList);
                // Released only after every field has been decoded into managed CFieldDefine
                // objects.
                Utility.FreeMem(pData);
                return fieldCollection;
            }
        }

        /// <summary>
        /// Returns null when attributes is null or geo is not one of the three supported subtypes;
        /// otherwise the geometry and attributes go to native code in one blob.
        /// </summary>
        public CGDBEntity CreateEntity(GeoField geo, string[] attributes)
        {
            CGDBEntity entity = null;
            if(attributes == null)
                return entity;

            VarStruct vs = new VarStruct();
            // The type is taken from geo itself and is both sent to native code and stored in the
            // returned wrapper.
            GeoType type = GeoFieldExtensions.GetGeoType(geo);

            if (geo is GeoField.GeoPoint p)
                vs["POINT"].Set(p.Unwrap());
            else if (geo is GeoField.GeoPolyline l)
                vs["POLYLINE"].Set(l.Unwrap());
            else if (geo is GeoField.GeoPolygonSet polygonSet)
                vs["POLYGONSET"].Set(polygonSet.Unwrap());
            else
                return entity;

            // Attributes are written in array order as strings.
            VarArray vsAttrs = vs["ATTRS"].CreateArray(attributes.Length);
            for (int i = 0; i < attributes.Length; i++)
                vsAttrs[i].Set(attributes[i]);

            byte[] data = vs.ToBlob();
            int dataLen = data.Length;
            // The returned native pointer is taken as the new entity's handle and wrapped as-is.
            entity = new CGDBEntity((ulong)GDBFile_CreateEntity(m_hFile, data, dataLen, (int)type), type);
            return entity;
        }
                
        public CGDBEntity CreateEntity(GeoPoint point, string[] attributes)
        {
            return this.CreateEntity(GeoField.Wrap(point), attributes);
        }
        
        public CGDBEntity CreateEntity(GeoPolyline polyline, string[] attributes)
        {
            return this.CreateEntity(GeoField.Wrap(polyline), attributes);
        }

        public CGDBEntity CreateEntity(GeoPolygonSet polygonSet, string[] attributes)
        {
            return this.CreateEntity(GeoField.Wrap(polygonSet), attributes);
        }

        /// <summary>
        /// Returns null when the native search fails and an empty collection when it finds nothing.
        /// </summary>
        public CGDBEntityCollection SearchByDistance(GeoPoint centerPoint, double distance)
        {
            IntPtr pData;
            int dataLength = 0;
            IntPtr types;
            int typesLength = 0;

            VarStruct param = new VarStruct();
            param["CENTERPOINT"].Set(centerPoint);
            param["DISTANCE"].Set(distance);

            byte[] paramBuffer = param.ToBlob();
            int paramLength = paramBuffer.Length;

            CGDBEntityCollection entities = null;
            if(GDBFile_SearchByDistance(m_hFile, paramBuffer, paramLength, out pData, ref dataLength, out types, ref typesLength))
            {
                // dataLength is an element count here, since Marshal.Copy into long[] counts
                // 64-bit values rather than bytes, while typesLength below is a byte count for the
                // VarStruct blob.
                long[] data = new long[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);

                byte[] typesData = new byte[typesLength];
                Marshal.Copy(types, typesData, 0, typesLength);
                VarStruct vs = new VarStruct();
                vs.FromBlob(typesData);
                VarArray vsTypes = vs["TYPES"].GetArray();

                System.Collections.Generic.List<CGDBEntity> lstEntities = new System.Collections.Generic.List<CGDBEntity>();
                for(int i = 0; i < dataLength; i++)
                {
                    int type = vsTypes[i].GetInt32();
                    // The type at index i belongs to the handle at index i; each handle is wrapped
                    // directly, without the zero check of CreateGDBEntity.
                    lstEntities.Add(new CGDBEntity((ulong)data[i], (GeoType)type));
                }
                entities = new CGDBEntityCollection(lstEntities);
                Utility.FreeMem(pData);
                Utility.FreeMem(types);
            }
            return entities;
        }

        /// <summary>
        /// Same result handling as SearchByDistance; the rectangle is sent as four doubles in the
        /// order west, north, east, south.
        /// </summary>
        public CGDBEntityCollection SearchByRect(GeoBoundary rect)
        {
            IntPtr pData;
            int dataLength = 0;
            IntPtr types;
            int typesLength = 0;

            CGDBEntityCollection entities = null;
            if(GDBFile_SearchByRect(m_hFile, new double[] { rect.west, rect.north, rect.east, rect.south }, out pData, ref dataLength, out types, ref typesLength))
            {
                long[] data = new long[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);

                byte[] typesData = new byte[typesLength];
                Marshal.Copy(types, typesData, 0, typesLength);
                VarStruct vs = new VarStruct();
                vs.FromBlob(typesData);
                VarArray vsTypes = vs["TYPES"].GetArray();

                System.Collections.Generic.List<CGDBEntity> lstEntities = new System.Collections.Generic.List<CGDBEntity>();
                for(int i = 0; i < dataLength; i++)
                {
                    int type = vsTypes[i].GetInt32();
                    lstEntities.Add(new CGDBEntity((ulong)data[i], (GeoType)type));
                }
                entities = new CGDBEntityCollection(lstEntities);
                Utility.FreeMem(pData);
                Utility.FreeMem(types);

            }
            return entities;
        }

        /// <summary>
        /// Goes through CreateGDBEntity, so a zero handle becomes a null entry while the collection
        /// keeps the native count and order.
        /// </summary>
        public CGDBEntityCollection GetEntities()
        {
            IntPtr pData;
            int dataLength = 0;
            IntPtr types;
            int typesLength = 0;

            CGDBEntityCollection entities = null;
            if (GDBFile_GetEntities(m_hFile, out pData, ref dataLength, out types, ref typesLength))
            {
                long[] data = new long[dataLength];
                Marshal.Copy(pData, data, 0, dataLength);

                byte[] typesData = new byte[typesLength];
                Marshal.Copy(types, typesData, 0, typesLength);
                VarStruct vs = new VarStruct();
                vs.FromBlob(typesData);
                VarArray vsTypes = vs["TYPES"].GetArray();

                System.Collections.Generic.List<CGDBEntity> lstEntities = new System.Collections.Generic.List<CGDBEntity>();
                for (int i = 0; i < dataLength; i++)
                {
                    int type = vsTypes[i].GetInt32();
                    lstEntities.Add(this.CreateGDBEntity((ulong)data[i], (GeoType)type));
                }

                Utility.FreeMem(pData);
                Utility.FreeMem(types);
                // Both native buffers are freed before returning, after every handle has been
                // wrapped.
                return entities = new CGDBEntityCollection(lstEntities);
            }
            return entities;
        }

        /// <summary>
        /// On success the four native values are passed to GeoBoundary in slot order 0, 3, 2, 1; on
        /// failure a default GeoBoundary is returned.
        /// </summary>
        public GeoBoundary Boundary
        {
            get
            {
                double[] bnd = new double[4];
                if(GDBFile_GetBoundary(m_hFile, bnd))
                {
                    return new GeoBoundary(bnd[0], bnd[3], bnd[2], bnd[1]);
                }
                else
                    return new GeoBoundary();
            }
        }
        #endregion

        /// <summary>
        /// Maps a zero handle to null; GetEntities relies on this and ToKMLFile skips those null
        /// entries.
        /// </summary>
        internal CGDBEntity CreateGDBEntity(ulong hEntity, GeoType type)
        {
            CGDBEntity entity = null;
            if (hEntity != 0)
                entity = new CGDBEntity(hEntity, type);
            return entity;
        }
        /// <summary>
        /// Returns null only if FieldDefines yields null; gdbFileEPSG is forwarded with every
        /// created KML entity and defaults to 4326.
        /// </summary>
        public CKMLFile ToKMLFile(int gdbFileEPSG = 4326)
        {
            CKMLFile kmlFile = null;
            CFieldDefineCollection defines = this.FieldDefines;
            if (defines != null)
            {
                kmlFile = new CKMLFile(m_DB);
                // With no field definitions, null is passed for both the names and types arrays.
                if (defines.Count == 0)
                    kmlFile.Create(null, null);
                else
                {
                    // Names and types are copied in definition order; field lengths are not
                    // carried into the KML file.
                    string[] szAttrsName = new string[defines.Count];
                    FIELD_TYPE[] types;

                    for (int i = 0; i < defines.Count; ++i)
                        szAttrsName[i] = defines[i].Name;

                    types = new FIELD_TYPE[defines.Count];
                    for (int i = 0; i < defines.Count; ++i)
                        types[i] = defines[i].Type;

                    kmlFile.Create(szAttrsName, types);
                }

                // When GetEntities returns null the loop does not run, leaving a KML file that has
                // only its attribute definitions.
                var entities = this.GetEntities();
                for (int i = 0; entities != null && i < entities.Count; ++i)
                {
                    // Skips the null entries that CreateGDBEntity produces for zero handles.
                    if (entities[i] == null)
                    {
                        continue;
                    }
                    GeoType gt = entities[i].Type;
                    switch (gt)
                    {
                        case GeoType.POINT:
                            GeoPoint point = new GeoPoint();
                            // The GetGeo result is not checked, so point keeps its default value
                            // when the entity holds another geometry kind.
                            entities[i].GetGeo(ref point);
                            kmlFile.CreateEntity(point, gdbFileEPSG, entities[i].GetAttrs());
                            break;
                        case GeoType.LINE:
                            GeoPolyline line = new GeoPolyline();
                            entities[i].GetGeo(ref line);
                            kmlFile.CreateEntity(line, gdbFileEPSG, entities[i].GetAttrs());
                            break;
                        case GeoType.AREA:
                            GeoPolygonSet area = new GeoPolygonSet();
                            entities[i].GetGeo(ref area);
                            kmlFile.CreateEntity(area, gdbFileEPSG, entities[i].GetAttrs());
                            break;
                        // TEXT entities are exported through their point geometry; their text
                        // content is not read here.
                        case GeoType.TEXT:
                            GeoPoint txt = new GeoPoint();
                            entities[i].GetGeo(ref txt);
                            kmlFile.CreateEntity(txt, gdbFileEPSG, entities[i].GetAttrs());
                            break;
                    }
                }
            }
            return kmlFile;
        }
    }
}
