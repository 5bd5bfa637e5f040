/*
 * Wraps one native model layer, from the engine's TileMap DLL, as a queryable layer. The field
 * schema comes from a serialized blob, which is parsed once into a CFieldDefineCollection and
 * cached. Each search passes the layer handle and an optional SQL filter to a native entry point.
 * Spatial searches first serialize the query geometry into a blob and copy it into unmanaged
 * memory for the call. Every search returns a CEntityFetcher wrapping the native result handle,
 * and reading the results is left to that fetcher.
 */
using System.Runtime.InteropServices;
using System;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System.Collections.Generic;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_Model : COviewQueryableLayer
    {
        /// <summary>
        /// Internal, so instances are created inside this assembly from the owning database and a
        /// native layer handle.
        /// </summary>
        internal COviewLayer_Model(CGeoDatabase db, ulong hLayer) : base(db, hLayer) { }

        #region native from TileMap dll
        /// <summary>
        /// On success the native side fills in a pointer to a serialized blob and its byte length
        /// through the out/ref arguments.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Model_GetFieldDefine", CharSet = CharSet.Ansi)]
        static extern bool OVLayer_Model_GetFieldDefine(ulong hLayer, out IntPtr data, ref int dataLength);

        /// <summary>
        /// The returned handle identifies a native result set and is only wrapped, never inspected,
        /// by the callers below.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Model_SearchBySQL", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Model_SearchBySQL(ulong hLayer, string sql);

        /// <summary>
        /// The geometry goes across as a pointer to a serialized blob plus its byte length. The sql
        /// string is marshalled as ANSI and may be null when callers omit it.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Model_SearchByDistance", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Model_SearchByDistance(ulong hLayer, int epsgCode, IntPtr geo, int length, double distance, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Model_SearchByInclude", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Model_SearchByInclude(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Model_SearchByIntersect", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_Model_SearchByIntersect(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);
        #endregion

        /// <summary>
        /// Stays null until the first read that succeeds.
        /// </summary>
        private CFieldDefineCollection m_Collection = null;
        public override CFieldDefineCollection FieldDefine
        {
            get
            {
                // The collection is built lazily. If the native call fails, or the two arrays
                // differ in length, the field stays null, the getter returns null, and the next
                // access tries again.
                if(m_Collection == null)
                {
                    IntPtr pBuffer;
                    int iLength = 0;
                    if (OVLayer_Model_GetFieldDefine(m_hLayer, out pBuffer, ref iLength))
                    {
                        byte[] byteClassSetting = new byte[iLength];
                        // The bytes are copied into a managed array so that the native buffer can
                        // be handed to Utility.FreeMem below.
                        System.Runtime.InteropServices.Marshal.Copy(pBuffer, byteClassSetting, 0, iLength);
                        VarStruct vs = new VarStruct();
                        vs.FromBlob(byteClassSetting);
                        // The blob holds two parallel arrays. For example, FIELDNAMES [a, b] with
                        // FIELDTYPES [3, 5] yields two entries, (a, 3) and (b, 5), in that order.
                        VarArray fieldNames = vs["FIELDNAMES"].GetArray();
                        VarArray fieldTypes = vs["FIELDTYPES"].GetArray();
                        if (fieldNames.GetSize() == fieldTypes.GetSize())
                        {
                            List<CFieldDefine> infos = new List<CFieldDefine>();
                            for (int i = 0; i < fieldNames.GetSize(); i++)
                            {
                                CFieldDefine info = new CFieldDefine();
                                info.m_Name = fieldNames[i].GetString();
                                // The stored integer is cast straight to FIELD_TYPE, with no check
                                // that it is a defined member.
                                info.m_Type = (FIELD_TYPE)fieldTypes[i].GetInt32();
                                infos.Add(info);
                            }
                            m_Collection = new CFieldDefineCollection(infos);
                        }
                        // This runs whether or not the arrays matched, so the buffer goes to
                        // FreeMem on both paths after a successful native call.
                        Utility.FreeMem(pBuffer);
                    }
                }
                return m_Collection;
            }
        }
        /// <summary>
        /// Issues the same native SQL search as SearchBySQL and wraps the resulting handle in the
        /// same way.
        /// </summary>
        public CEntityFetcher GetColAndAttr(string sql)
        {
            ulong hHandle = OVLayer_Model_SearchBySQL(m_hLayer, sql);
            return new CEntityFetcher(hHandle);
        }
        public override CEntityFetcher SearchBySQL(string sql)
        {
            ulong hHandle = OVLayer_Model_SearchBySQL(m_hLayer, sql);
            return new CEntityFetcher(hHandle);
        }
        /// <summary>
        /// The point is serialized under key GEO, and an unmanaged buffer of exactly the blob's
        /// length receives a copy of it. Pointer and length then go to the native distance search.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPoint p, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(p);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_Model_SearchByDistance(
                            m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            // The buffer is released as soon as the native call returns. The fetcher holds only
            // the returned handle and never this memory.
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same steps as the point overload, with a polyline stored under GEO.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolyline pl, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pl);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_Model_SearchByDistance(
                            m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same steps again, with a polygon set under GEO.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolygonSet pgs, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_Model_SearchByDistance(
                            m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }

        /// <summary>
        /// Takes no distance. Only a polygon set can be passed, and it is serialized and freed in
        /// the same way as in the distance searches.
        /// </summary>
        public override CEntityFetcher SearchByInclude(int epsgCode, GeoPolygonSet pgs, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_Model_SearchByInclude(
                            m_hLayer, epsgCode, pBuffer, iLength, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same as SearchByInclude, but it calls the native intersect entry point instead.
        /// </summary>
        public override CEntityFetcher SearchByIntersect(int epsgCode, GeoPolygonSet pgs, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_Model_SearchByIntersect(
                            m_hLayer, epsgCode, pBuffer, iLength, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
    }

}
