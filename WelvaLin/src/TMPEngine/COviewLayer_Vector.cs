/*
 * Wraps a native vector layer whose entities can be read either as points or as clusters. The
 * public EntityType field chooses, on each call, which native entry points are used for schema,
 * attribute, geometry and search. GetAttr and GetGeo take a fetcher from an earlier search plus a
 * row index. On the cluster path they pass the fetcher's entity ID at that index to native calls,
 * which return serialized blobs. Searches follow a fixed sequence: serialize the geometry, copy it
 * into unmanaged memory, call native code, free the memory, and wrap the result handle. The field
 * schema is cached on its first successful read.
 */
using System.Runtime.InteropServices;
using System;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System.Collections.Generic;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_Vector : COviewQueryableLayer
    {
        /// <summary>
        /// Internal, so instances are created inside this assembly from the owning database and a
        /// native layer handle.
        /// </summary>
        internal COviewLayer_Vector(CGeoDatabase db, ulong hLayer) : base(db, hLayer) { }

        #region native from TileMap dll
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_GetFieldDefine", CharSet = CharSet.Ansi)]
        static extern bool OVLayer_Vector_GetFieldDefine(ulong hLayer, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchBySQL", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchBySQL(ulong hLayer, string sql);

        /// <summary>
        /// Cluster counterpart of GetFieldDefine, using the same out pointer and ref length
        /// pattern.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_GetClusterFieldDefine", CharSet = CharSet.Ansi)]
        static extern bool OVLayer_Vector_GetClusterFieldDefine(ulong hLayer, out IntPtr data, ref int dataLength);

        /// <summary>
        /// Cluster counterpart of SearchBySQL; SearchBySQL calls it when EntityType is CLUSTER.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchClusterBySQL", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchClusterBySQL(ulong hLayer, string sql);

        /// <summary>
        /// Looks up one cluster by ID and returns a blob whose ATTR array holds strings.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_GetClusterAttr", CharSet = CharSet.Ansi)]
        static extern bool OVLayer_Vector_GetClusterAttr(ulong hLayer, int clusterID, out IntPtr data, ref int dataLength);

        /// <summary>
        /// Looks up one cluster by ID and returns a blob whose GEO array holds doubles.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_GetClusterGeo", CharSet = CharSet.Ansi)]
        static extern bool OVLayer_Vector_GetClusterGeo(ulong hLayer, int clusterID, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchByDistance", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchByDistance(ulong hLayer, int epsgCode, IntPtr geo, int length, double distance, string sql);

        /// <summary>
        /// The distance searches call this when EntityType is anything other than POINT.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchClusterByDistance", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchClusterByDistance(ulong hLayer, int epsgCode, IntPtr geo, int length, double distance, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchByInclude", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchByInclude(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);

        /// <summary>
        /// SearchByInclude calls this when EntityType is anything other than POINT.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchClusterByInclude", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchClusterByInclude(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Vector_SearchByIntersect", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Vector_SearchByIntersect(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);
        #endregion

        /// <summary>
        /// Its values are compared against the int field EntityType, after casting, throughout this
        /// class.
        /// </summary>
        public enum VECTOR_POINT_TYPE : int
        {
            CLUSTER = 0,
            POINT = 1,
        }

        /// <summary>
        /// The default of 0 equals CLUSTER. GetAttr, GetGeo and the include and distance searches
        /// treat any value other than POINT as cluster. SearchBySQL and FieldDefine instead do
        /// nothing for values other than 0 and 1.
        /// </summary>
        public int EntityType = 0;
        /// <summary>
        /// On the POINT path the work is delegated to the fetcher. Otherwise, the fetcher's entity
        /// ID at index is passed as the cluster ID to the native cluster attribute call.
        /// </summary>
        public bool GetAttr(ref CEntityFetcher fetcher, int index, out string[] attrs)
        {
            bool b;
            if (EntityType == (int)VECTOR_POINT_TYPE.POINT)
                b = fetcher.GetAttr(index, out attrs);
            else
            {
                b = false;
                IntPtr pBuffer;
                int iLength = 0;
                if (OVLayer_Vector_GetClusterAttr(m_hLayer, fetcher.GetEntityID(index), out pBuffer, ref iLength))
                {
                    b = true;
                    byte[] byteClassSetting = new byte[iLength];
                    System.Runtime.InteropServices.Marshal.Copy(pBuffer, byteClassSetting, 0, iLength);
                    VarStruct vs = new VarStruct();
                    vs.FromBlob(byteClassSetting);
                    // Each ATTR entry becomes one string, in order. For example, an ATTR array of
                    // 3 entries yields attrs of length 3.
                    VarArray files = vs["ATTR"].GetArray();
                    attrs = new string[files.GetSize()];
                    for (int i = 0; i < files.GetSize(); i++)
                    {
                        attrs[i] = files[i].GetString();
                    }
                    // The blob has already been copied, so the native buffer goes to FreeMem
                    // before the method returns.
                    Utility.FreeMem(pBuffer);
                }
                else
                {
                    // On failure attrs is an empty array, never null, and the method returns
                    // false.
                    attrs = new string[0];
                }
            }
            return b;
        }
        /// <summary>
        /// The array length depends on the path: 2 for points and 3 for clusters. Callers must
        /// check the length or know EntityType.
        /// </summary>
        public bool GetGeo(ref CEntityFetcher fetcher, int index, out double[] p)
        {
            bool b;
            if (EntityType == (int)VECTOR_POINT_TYPE.POINT)
            {
                // Holds x then y. If the fetcher fails, both stay 0 and false is returned.
                p = new double[2];
                GeoPoint geo = new GeoPoint();
                b = fetcher.GetGeo(index, ref geo);
                if(b)
                {
                    p[0] = geo.x; p[1] = geo.y;
                }
            }
            else
            {
                // The array has three slots and is filled in order from the GEO array. A GEO of 2
                // entries leaves p[2] at 0, and on failure all three stay 0.
                p = new double[3];
                IntPtr pBuffer;
                int iLength = 0;
                b = OVLayer_Vector_GetClusterGeo(m_hLayer, fetcher.GetEntityID(index), out pBuffer, ref iLength);
                if (b)
                {
                    b = true;
                    byte[] byteClassSetting = new byte[iLength];
                    System.Runtime.InteropServices.Marshal.Copy(pBuffer, byteClassSetting, 0, iLength);
                    VarStruct vs = new VarStruct();
                    vs.FromBlob(byteClassSetting);
                    VarArray arr = vs["GEO"].GetArray();
                    for (int i = 0; i < arr.GetSize(); i++)
                        p[i] = arr[i].GetDouble();

                    Utility.FreeMem(pBuffer);
                }
            }
            return b;
        }

        /// <summary>
        /// Shared by both entity types. Whichever EntityType is set at the first successful read
        /// decides the schema, and later changes to EntityType do not rebuild it.
        /// </summary>
        private CFieldDefineCollection m_Collection = null;
        public override CFieldDefineCollection FieldDefine
        {
            get
            {
                // If the native call fails, the arrays differ in length, or EntityType is neither
                // 0 nor 1, the field stays null. The getter returns null and the next access tries
                // again.
                if(m_Collection == null)
                {
                    IntPtr pBuffer;
                    int iLength = 0;
                    if(EntityType == (int)VECTOR_POINT_TYPE.CLUSTER)
                    {
                        // Cluster schema: same blob layout as the point schema, with FIELDNAMES
                        // and FIELDTYPES as parallel arrays.
                        if (OVLayer_Vector_GetClusterFieldDefine(m_hLayer, out pBuffer, ref iLength))
                        {
                            byte[] byteClassSetting = new byte[iLength];
                            System.Runtime.InteropServices.Marshal.Copy(pBuffer, byteClassSetting, 0, iLength);
                            VarStruct vs = new VarStruct();
                            vs.FromBlob(byteClassSetting);
                            // For example, FIELDNAMES [a, b] with FIELDTYPES [3, 5] gives entries
                            // (a, 3) and (b, 5). Each type is cast to FIELD_TYPE unchecked.
                            VarArray fieldNames = vs["FIELDNAMES"].GetArray();
                            VarArray fieldTypes = vs["FIELDTYPES"].GetArray();
                            if (fieldNames.GetSize() == fieldTypes.GetSize())
                            {
                                List<CFieldDefine> infos = new List<CFieldDefine>();
                                for (int i = 0; i < fieldNames.GetSize(); i++)
                                {
                                    CFieldDefine info = new CFieldDefine();
                                    info.m_Name = fieldNames[i].GetString();
                                    info.m_Type = (FIELD_TYPE)fieldTypes[i].GetInt32();
                                    infos.Add(info);
                                }
                                m_Collection = new CFieldDefineCollection(infos);
                            }
                            // Runs whether or not the arrays matched, once the native call has
                            // succeeded.
                            Utility.FreeMem(pBuffer);
                        }
                    }
                    else if(EntityType == (int)VECTOR_POINT_TYPE.POINT)
                    {
                        // Point schema, parsed exactly like the cluster branch.
                        if (OVLayer_Vector_GetFieldDefine(m_hLayer, out pBuffer, ref iLength))
                        {
                            byte[] byteClassSetting = new byte[iLength];
                            System.Runtime.InteropServices.Marshal.Copy(pBuffer, byteClassSetting, 0, iLength);
                            VarStruct vs = new VarStruct();
                            vs.FromBlob(byteClassSetting);
                            VarArray fieldNames = vs["FIELDNAMES"].GetArray();
                            VarArray fieldTypes = vs["FIELDTYPES"].GetArray();
                            if (fieldNames.GetSize() == fieldTypes.GetSize())
                            {
                                List<CFieldDefine> infos = new List<CFieldDefine>();
                                for (int i = 0; i < fieldNames.GetSize(); i++)
                                {
                                    CFieldDefine info = new CFieldDefine();
                                    info.m_Name = fieldNames[i].GetString();
                                    info.m_Type = (FIELD_TYPE)fieldTypes[i].GetInt32();
                                    infos.Add(info);
                                }
                                m_Collection = new CFieldDefineCollection(infos);
                            }
                            Utility.FreeMem(pBuffer);
                        }
                    }
                }
                return m_Collection;
            }
        }

        /// <summary>
        /// Returns null when EntityType is neither CLUSTER nor POINT, so callers can get no fetcher
        /// at all.
        /// </summary>
        public override CEntityFetcher SearchBySQL(string sql)
        {
            CEntityFetcher r = null;
            if (EntityType == (int)VECTOR_POINT_TYPE.CLUSTER)
            {
                ulong hHandle = OVLayer_Vector_SearchClusterBySQL(m_hLayer, sql);
                r = new CEntityFetcher(hHandle);
            }
            else if (EntityType == (int)VECTOR_POINT_TYPE.POINT)
            {
                ulong hHandle = OVLayer_Vector_SearchBySQL(m_hLayer, sql);
                r = new CEntityFetcher(hHandle);
            }
            return r;
        }
        /// <summary>
        /// The blob is built once and then sent to either the point or the cluster distance search.
        /// The buffer is freed after whichever call runs.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPoint p, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(p);
            byte[] b = vs.ToBlob();
            CEntityFetcher fetcher;
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            if(EntityType == (int)VECTOR_POINT_TYPE.POINT)
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchByDistance(
                                m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            else
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchClusterByDistance(
                                m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Any EntityType other than POINT uses the cluster include search.
        /// </summary>
        public override CEntityFetcher SearchByInclude(int epsgCode, GeoPolygonSet pgs, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            CEntityFetcher fetcher;
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            if (EntityType == (int)VECTOR_POINT_TYPE.POINT)
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchByInclude(
                                m_hLayer, epsgCode, pBuffer, iLength, sql));
            else
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchClusterByInclude(
                                m_hLayer, epsgCode, pBuffer, iLength, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same choice between point and cluster as the point overload, with a polyline under GEO.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolyline pl, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pl);
            byte[] b = vs.ToBlob();
            CEntityFetcher fetcher;
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            if (EntityType == (int)VECTOR_POINT_TYPE.POINT)
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchByDistance(
                                m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            else
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchClusterByDistance(
                                m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same choice between point and cluster, with a polygon set under GEO.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolygonSet pgs, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            CEntityFetcher fetcher;
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            if (EntityType == (int)VECTOR_POINT_TYPE.POINT)
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchByDistance(
                                m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            else
                fetcher = new CEntityFetcher(OVLayer_Vector_SearchClusterByDistance(
                                m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Ignores EntityType and always calls the point intersect search, because no cluster
        /// intersect entry point is declared here.
        /// </summary>
        public override CEntityFetcher SearchByIntersect(int epsgCode, GeoPolygonSet pgs, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_Vector_SearchByIntersect(
                            m_hLayer, epsgCode, pBuffer, iLength, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
    }

}
