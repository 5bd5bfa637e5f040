/*
 * Vector-layer access on the native engine: field schema, SQL and spatial searches, network path
 * search, export to shape file format, and adding, updating and removing entities, each forwarded
 * by layer handle. Searches and edits share one pattern. They build a VarStruct, serialize it to a
 * blob, copy it into unmanaged memory, call the native function with pointer and length, then free
 * the copy. The field schema is read from the engine once and cached in m_Collection. The classes
 * at the end add only constructors, so the database-specific layers share all of this behaviour.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
    public abstract class CVectorLayer : CLayer
    {
        /// <summary>
        /// Cache of the field schema. It stays null until GetFieldDefine builds it, then is reused
        /// for every later call on this instance.
        /// </summary>
        CFieldDefineCollection m_Collection = null;

        #region DLL Import
        /// <summary>
        /// On success the engine sets data to a buffer it owns and dataLength to its size in bytes.
        /// The caller frees it with Utility.FreeMem.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool VectorLayer_TryGetFieldDefine(
           UInt64 hLayer,
           out IntPtr data,
           ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool VectorLayer_HasNetworkCaps(
            UInt64 hLayer);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool VectorLayer_IsSimplified(
            UInt64 hLayer);

        /// <summary>
        /// orderStr is passed through unchanged alongside the SQL filter.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 VectorLayer_SearchBySQL(
            UInt64 hLayer,
            string sql,
            string orderStr);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 VectorLayer_SearchByDistance(
            UInt64 hLayer,
            int epsgCode,
            IntPtr geo,
            int length,
            double distance,
            string sql,
            string orderStr);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 VectorLayer_SearchByInclude(
            UInt64 hLayer,
            int epsgCode,
            IntPtr geo,
            int length,
            string sql,
            string orderStr);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 VectorLayer_SearchByRect(
            UInt64 hLayer,
            int epsgCode,
            IntPtr geo,
            int length,
            string sql,
            string orderStr);

        /// <summary>
        /// parmData is the serialized parameter blob built by SearchPath. A returned handle of 0 is
        /// treated as no result.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 VectorLayer_SearchNetworkPath(
            UInt64 hLayer,
            IntPtr parmData,
            int parmDataLength);

        /// <summary>
        /// boundary is marshaled as a double array and may be null. The defaults of 0 match those
        /// of the public Export.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Boolean VectorLayer_Export(
            UInt64 hLayer,
            string filePath,
            int exportEPSGCode = 0,
            int boundaryEPSGCode = 0,
            double[] boundary = null);

        /// <summary>
        /// Returns an int that AddEntity hands straight to its caller.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern int VectorLayer_AddEntity(
            UInt64 hLayer,
            IntPtr data,
            int dataLength);

        /// <summary>
        /// Here the EPSG code is a separate argument, while AddEntity puts it inside the blob.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool VectorLayer_UpdateEntity(
            UInt64 hLayer,
            int entityID,
            IntPtr data,
            int dataLength,
            int EntityEPSG);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool VectorLayer_RemoveEntity(
            UInt64 hLayer,
            int entityID);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool VectorLayer_RemoveAllEntities(
            UInt64 hLayer);

        #endregion

        internal CVectorLayer(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }

        /// <summary>
        /// Throws an IOException with no message when the schema cannot be read or built.
        /// </summary>
        public CFieldDefineCollection FieldDefine
        {
            get
            {
                CFieldDefineCollection define = null;
                if (!GetFieldDefine(out define))
                    throw new System.IO.IOException();

                return define;
            }
        }

        /// <summary>
        /// Returns true together with the cached collection when one exists. The first successful
        /// read fills m_Collection. If the native call fails or the array sizes differ, the cache
        /// stays null and the next call asks the engine again.
        /// </summary>
        public bool GetFieldDefine(out CFieldDefineCollection fieldDefineCollection)
        {
            var bRet = false;
            fieldDefineCollection = null;
            //
            if (m_Collection == null)
            { 
                IntPtr pbyOut;
                var iLength = 0;
                // On success the engine hands back a buffer and its length. The bytes are copied,
                // parsed as a VarStruct, and the buffer is freed with Utility.FreeMem.
                if (VectorLayer_TryGetFieldDefine(m_hLayer, out pbyOut, ref iLength))
                {
                    //read from memory
                    var byRet = new byte[iLength];
                    Marshal.Copy(pbyOut, byRet, 0, iLength);
                    VarStruct rs = new VarStruct();
                    rs.FromBlob(byRet);
                    // FIELDNAMES and FIELDTYPES are parallel arrays matched by index.
                    var i_names = rs["FIELDNAMES"].GetArray();
                    var i_types = rs["FIELDTYPES"].GetArray();
                    // On a size mismatch no collection is built, yet the native buffer is still
                    // freed.
                    if (i_names.GetSize() == i_types.GetSize())
                    {
                        var defs = new List<CFieldDefine>();
                        for (var i = 0; i < i_names.GetSize(); i++)
                        {
                            var def = new CFieldDefine();
                            def.m_Name = i_names[i].GetString();
                            // The raw integer is cast to FIELD_TYPE. A code with no enum member
                            // still casts and gets length 0 below.
                            def.m_Type = (FIELD_TYPE)i_types[i].GetInt32();
                            def.m_Length = GetFieldTypeLength(def.m_Type);
                            defs.Add(def);
                        }
                        //
                        m_Collection = new CFieldDefineCollection(defs);
                    }
                    //drop memory
                    Utility.FreeMem(pbyOut);
                }
            }
            // Reached on every call, so a cached collection is returned without another native
            // call.
            fieldDefineCollection = m_Collection;
            if (fieldDefineCollection != null)
                bRet = true;

            return bRet;
        }

        /// <summary>
        /// Fixed byte lengths by type: INTEGER 4, DOUBLE 8, STRING 255, and 0 for any other type.
        /// </summary>
        int GetFieldTypeLength(FIELD_TYPE type)
        {
            int iRet;
            switch (type)
            {
                case FIELD_TYPE.INTEGER:
                    iRet = 4;
                    break;
                case FIELD_TYPE.DOUBLE:
                    iRet = 8;
                    break;
                case FIELD_TYPE.STRING:
                    iRet = 255;
                    break;
                default:
                    iRet = 0;
                    break;
            }
            return iRet;
        }

        /// <summary>
        /// orderStr defaults to an empty string here but to null in the spatial searches. Both are
        /// passed to the engine as given.
        /// </summary>
        public CEntityFetcher SearchBySQL(
            string sql,
            string orderStr = ""
            )
        {
            return new CEntityFetcher(VectorLayer_SearchBySQL(m_hLayer, sql, orderStr));
        }

        /// <summary>
        /// Point query with a distance. The point is serialized under GEO and the unmanaged copy is
        /// freed after the search returns.
        /// </summary>
        public CEntityFetcher SearchByDistance(
           int epsgCode,
           GeoPoint p,
           double distance,
           string sql = null,
           string orderStr = null
           )
        {
            var vs = new VarStruct();
            vs["GEO"].Set(p);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(VectorLayer_SearchByDistance(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                distance,
                sql,
                orderStr));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }
        /// <summary>
        /// Same steps with a polyline as the reference geometry.
        /// </summary>
        public CEntityFetcher SearchByDistance(
            int epsgCode,
            GeoPolyline pl,
            double distance,
            string sql = null,
            string orderStr = null
            )
        {
            var vs = new VarStruct();
            vs["GEO"].Set(pl);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(VectorLayer_SearchByDistance(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                distance,
                sql,
                orderStr));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }
        /// <summary>
        /// Same steps with a polygon set as the reference geometry.
        /// </summary>
        public CEntityFetcher SearchByDistance(
            int epsgCode,
            GeoPolygonSet pgs,
            double distance,
            string sql = null,
            string orderStr = null
            )
        {
            var vs = new VarStruct();
            vs["GEO"].Set(pgs);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(VectorLayer_SearchByDistance(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                distance,
                sql,
                orderStr));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// Finds entities inside the given polygon set. The geometry is marshaled as in the
        /// distance searches.
        /// </summary>
        public CEntityFetcher SearchByInclude(
            int epsgCode,
            GeoPolygonSet pgs,
            string sql = null,
            string orderStr = null
            )
        {
            var vs = new VarStruct();
            vs["GEO"].Set(pgs);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(VectorLayer_SearchByInclude(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                sql,
                orderStr));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// The rectangle is serialized as a GeoBoundary under GEO, like the other query geometries.
        /// </summary>
        public CEntityFetcher SearchByRect(int epsgCode, GeoBoundary boundary, string sql = null, string orderStr = null)
        {
            var vs = new VarStruct();
            vs["GEO"].Set(boundary);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(VectorLayer_SearchByRect(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                sql,
                orderStr));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// Asked from the engine on each read, not cached.
        /// </summary>
        public bool HasNetworkCaps { get { return VectorLayer_HasNetworkCaps(m_hLayer); } }

        /// <summary>
        /// 向量資料物件的圖形已經被簡化
        /// <para>如果是，則查詢的結果可能不會非常準確</para>
        /// </summary>
        /// <returns></returns>
        public bool IsSimplified() { return VectorLayer_IsSimplified(m_hLayer); }

        /// <summary>
        /// 導航分析
        /// </summary>
        /// <param name="epsgCode"></param>
        /// <param name="beginPoint"></param>
        /// <param name="endPoint"></param>
        /// <param name="errorRange"></param>
        /// <param name="option"></param>
        /// <returns></returns>
        public CNetworkPathFetcher SearchPath(
            int epsgCode,
            GeoPoint beginPoint,
            GeoPoint endPoint,
            double errorRange = 100,
            NetworkSearchOption option = null)
        {
            // All parameters travel in one blob, keyed by name. The option key is added only when
            // an option is given, and errorRange defaults to 100.
            VarStruct para = new VarStruct();
            para["epsgCode"].Set(epsgCode);
            para["beginPoint"].Set(beginPoint);
            para["endPoint"].Set(endPoint);
            para["errorRange"].Set(errorRange);
            if (option != null)
                para["option"].Set(option.ToVarStruct());

            var data = para.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var handle = VectorLayer_SearchNetworkPath(m_hLayer, pbyPara, length);
            // A zero handle returns null, so callers must check the result. The unmanaged buffer
            // is freed on both paths.
            if (handle == 0)
            {
                Marshal.FreeHGlobal(pbyPara);
                return null;
            }
            var ret = new CNetworkPathFetcher(handle);
            //
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// 匯出向量資料為shape檔格式
        /// </summary>
        /// <param name="filePath">完整檔案路徑名...*.shp</param>
        /// <param name="exportEPSGCode">輸出EPSG Code</param>
        /// <param name="boundaryEPSGCode">輸入區域範圍EPSG Code</param>
        /// <param name="boundary">匯出區域範圍</param>
        /// <returns></returns>
        public bool Export(string filePath,
            int exportEPSGCode = 0,
            int boundaryEPSGCode = 0,
            GeoBoundary boundary = null
            )
        {
            // The boundary is flattened in the order west, north, east, south. With no boundary,
            // null is passed instead.
            double[] para = null;
            if (boundary != null)
            {
                para = new double[4];
                para[0] = boundary.west;
                para[1] = boundary.north;
                para[2] = boundary.east;
                para[3] = boundary.south;
            }
            return VectorLayer_Export(
                m_hLayer,
                filePath,
                exportEPSGCode,
                boundaryEPSGCode,
                para
                );
        }

        /// <summary>
        /// Serializes Geo, the attribute strings as an array under Attrs, and EntityEPSG into one
        /// blob. entity, its Geo and its Attrs are dereferenced without null checks, so all three
        /// must be set.
        /// </summary>
        public int AddEntity(Entity2D entity, int entityEPSG = 0)
        {
            VarStruct vs = new VarStruct();
            entity.Geo.SetStruct(vs["Geo"]);
            var attr = vs["Attrs"].CreateArray(entity.Attrs.Length);
            for (var i = 0; i < entity.Attrs.Length; i++)
                attr[i].Set(entity.Attrs[i]);
            vs["EntityEPSG"].Set(entityEPSG);
            //
            var data = vs.ToBlob();
            // The unmanaged buffer holds a copy of the whole blob and is freed once the native add
            // returns.
            IntPtr pbyPara = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pbyPara, data.Length);
            //
            int ret = VectorLayer_AddEntity(m_hLayer, pbyPara, data.Length);
            //
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }


        /// <summary>
        /// These three overloads wrap a raw geometry with GeoField.Wrap and forward to
        /// AddEntity(Entity2D).
        /// </summary>
        public int AddEntity(GeoPoint geo, string[] attrs, int entityEPSG = 0) { return AddEntity(new Entity2D { Geo = GeoField.Wrap(geo), Attrs = attrs }, entityEPSG); }
        public int AddEntity(GeoPolyline geo, string[] attrs, int entityEPSG = 0) { return AddEntity(new Entity2D { Geo = GeoField.Wrap(geo), Attrs = attrs }, entityEPSG); }
        public int AddEntity(GeoPolygonSet geo, string[] attrs, int entityEPSG = 0) { return AddEntity(new Entity2D { Geo = GeoField.Wrap(geo), Attrs = attrs }, entityEPSG); }

        /// <summary>
        /// Unlike AddEntity, Geo and Attrs are optional, and a null one is left out of the blob.
        /// EntityID selects the entity, and the EPSG code is passed as a separate argument.
        /// </summary>
        public bool UpdateEntity(Entity2D entity, int entityEPSG = 0)
        {
            VarStruct vs = new VarStruct();
            entity.Geo?.SetStruct(vs["Geo"]);
            if (entity.Attrs != null)
            {
                var attr = vs["Attrs"].CreateArray(entity.Attrs.Length);
                for (var i = 0; i < entity.Attrs.Length; i++)
                    attr[i].Set(entity.Attrs[i]);
            }
            //
            var data = vs.ToBlob();
            IntPtr pbyPara = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pbyPara, data.Length);
            //
            bool ret = VectorLayer_UpdateEntity(m_hLayer, entity.EntityID, pbyPara, data.Length, entityEPSG);
            //
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// Each overload builds an Entity2D with the given ID and wrapped geometry, then forwards
        /// it.
        /// </summary>
        public bool UpdateEntity(int entityID, GeoPoint geo, string[] attrs, int entityEPSG = 0) { return UpdateEntity(new Entity2D { EntityID = entityID, Geo = GeoField.Wrap(geo), Attrs = attrs }, entityEPSG); }
        public bool UpdateEntity(int entityID, GeoPolyline geo, string[] attrs, int entityEPSG = 0) { return UpdateEntity(new Entity2D { EntityID = entityID, Geo = GeoField.Wrap(geo), Attrs = attrs }, entityEPSG); }
        public bool UpdateEntity(int entityID, GeoPolygonSet geo, string[] attrs, int entityEPSG = 0) { return UpdateEntity(new Entity2D { EntityID = entityID, Geo = GeoField.Wrap(geo), Attrs = attrs }, entityEPSG); }

        /// <summary>
        /// Both return the engine's bool result unchanged.
        /// </summary>
        public bool RemoveEntity(int entityID) { return VectorLayer_RemoveEntity(m_hLayer, entityID); }
        public bool RemoveAllEntities() { return VectorLayer_RemoveAllEntities(m_hLayer); }

        /// <summary>
        /// Forwards to the inherited IsConnectable.
        /// </summary>
        [Obsolete("改用IsConnectable()")]
        public bool IsDbConnectable() { return IsConnectable(); }
    }

    /// <summary>
    /// Each class below adds only an internal constructor that passes db and handle to its base, so
    /// all behaviour comes from CVectorLayer.
    /// </summary>
    public class CVectorLayer_Base : CVectorLayer
    {
        internal CVectorLayer_Base(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }
    }

    public class CVectorLayer_Oracle : CVectorLayer_Base
    {
        internal CVectorLayer_Oracle(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }
    }

    /// <summary>
    /// Abstract, so only subclasses such as the SQL Server and MySQL layers can be created.
    /// </summary>
    public abstract class CVectorLayer_ODBC : CVectorLayer_Base
    {
        internal CVectorLayer_ODBC(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }
    }

    public class CVectorLayer_SQLServer : CVectorLayer_ODBC
    {
        internal CVectorLayer_SQLServer(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }
    }

    public class CVectorLayer_MySQL : CVectorLayer_ODBC
    {
        internal CVectorLayer_MySQL(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }
    }

    public class CVectorLayer_PostgreSQL : CVectorLayer_Base
    {
        internal CVectorLayer_PostgreSQL(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }
    }
}
