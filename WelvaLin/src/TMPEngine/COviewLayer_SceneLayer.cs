/*
 * Scene-layer settings and queries forwarded to the native engine by layer handle. Each spatial
 * search stores its query geometry in a VarStruct under the key GEO and serializes it to a byte
 * array. It copies that array into unmanaged memory and passes the pointer and byte length to the
 * native search. The returned handle is wrapped in a CEntityFetcher, and the unmanaged copy is
 * freed afterwards. Layer settings come back as raw data, which is converted into a
 * CSceneLayerSetting.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_SceneLayer : COviewQueryableLayer
    {
        /// <summary>
        /// EntryPoint maps each private managed name to its exported OVLayer_Scene_ name, so the
        /// managed name and the export differ.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Scene_SetDensityMax", CharSet = CharSet.Ansi)]
        private static extern void OVLayer_SceneLayer_SetDensityMax(
            UInt64 hLayer, float density);

        #region Functions for COviewQueryableLayer's Inherited-Classes
        /// <summary>
        /// These imports are private, so only this class's overrides call them. Each returns a
        /// native handle that is wrapped in a CEntityFetcher without being checked.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Scene_SearchBySQL", CharSet = CharSet.Ansi)]
        private static extern UInt64 OVLayer_SceneLayer_SearchBySQL(
            UInt64 hLayer,
            string sql);

        /// <summary>
        /// geo points to a serialized VarStruct blob of length bytes. sql is marshaled as an ANSI
        /// string and is passed as null when the caller omits it.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Scene_SearchByDistance", CharSet = CharSet.Ansi)]
        private static extern UInt64 OVLayer_SceneLayer_SearchByDistance(
            UInt64 hLayer,
            int epsgCode,
            IntPtr geo,
            int length,
            double distance,
            string sql);

        /// <summary>
        /// Include and intersect take the same serialized geometry as the distance search, but no
        /// distance.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Scene_SearchByInclude", CharSet = CharSet.Ansi)]
        private static extern UInt64 OVLayer_SceneLayer_SearchByInclude(
            UInt64 hLayer,
            int epsgCode,
            IntPtr geo,
            int length,
            string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Scene_SearchByIntersect", CharSet = CharSet.Ansi)]
        private static extern UInt64 OVLayer_SceneLayer_SearchByIntersect(
            UInt64 hLayer,
            int epsgCode,
            IntPtr geo,
            int length,
            string sql);
        #endregion

        internal COviewLayer_SceneLayer(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }

        /// <summary>
        /// Returns null when the inherited GetSetting yields nothing. Otherwise it fills a new
        /// CSceneLayerSetting from the returned data.
        /// </summary>
        public override COViewLayerSetting GetLayerSetting()
        {
            var data = GetSetting();
            if (data != null)
            {
                CSceneLayerSetting setting = new CSceneLayerSetting();
                setting.FromStruct(data);
                return setting;
            }
            return null;
        }

        /// <summary>
        /// The value is passed straight to the engine; no range check is done here.
        /// </summary>
        public void SetDensityMax(float density)
        {
            OVLayer_SceneLayer_SetDensityMax(m_hLayer, density);
        }

        /// <summary>
        /// The SQL text reaches the engine unchanged, and whatever handle comes back is wrapped.
        /// </summary>
        public override CEntityFetcher SearchBySQL(string sql)
        {
            return new CEntityFetcher(OVLayer_SceneLayer_SearchBySQL(m_hLayer, sql));
        }

        public override CEntityFetcher SearchByDistance(
           int epsgCode,
           GeoPoint p,
           double distance,
           string sql = null
           )
        {
            // The geometry is stored under GEO, and the whole VarStruct is serialized to one byte
            // array.
            var vs = new VarStruct();
            vs["GEO"].Set(p);
            var data = vs.ToBlob();
            var length = data.Length;
            // AllocHGlobal memory is not moved by the garbage collector, so the pointer stays
            // valid during the native call. It must be released with FreeHGlobal.
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(OVLayer_SceneLayer_SearchByDistance(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                distance,
                sql));
            // Freed only after the native search has returned, so the buffer stays valid for the
            // whole call.
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }
        public override CEntityFetcher SearchByDistance(
            int epsgCode,
            GeoPolyline pl,
            double distance,
            string sql = null
            )
        {
            // Same marshaling as the point overload; only the geometry stored under GEO is a
            // polyline.
            var vs = new VarStruct();
            vs["GEO"].Set(pl);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(OVLayer_SceneLayer_SearchByDistance(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                distance,
                sql));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }
        public override CEntityFetcher SearchByDistance(
            int epsgCode,
            GeoPolygonSet pgs,
            double distance,
            string sql = null
            )
        {
            // Same steps again, with a polygon set as the query geometry.
            var vs = new VarStruct();
            vs["GEO"].Set(pgs);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(OVLayer_SceneLayer_SearchByDistance(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                distance,
                sql));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// Uses the polygon set as the containing area. No distance is passed.
        /// </summary>
        public override CEntityFetcher SearchByInclude(
            int epsgCode,
            GeoPolygonSet pgs,
            string sql = null
            )
        {
            // The blob built here has the same shape as in the distance searches.
            var vs = new VarStruct();
            vs["GEO"].Set(pgs);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(OVLayer_SceneLayer_SearchByInclude(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                sql));
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }

        /// <summary>
        /// Same marshaling as SearchByInclude, but calls the intersect export.
        /// </summary>
        public override CEntityFetcher SearchByIntersect(
            int epsgCode,
            GeoPolygonSet pgs,
            string sql = null
            )
        {
            var vs = new VarStruct();
            vs["GEO"].Set(pgs);
            var data = vs.ToBlob();
            var length = data.Length;
            IntPtr pbyPara = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, pbyPara, length);
            //
            var ret = new CEntityFetcher(OVLayer_SceneLayer_SearchByIntersect(
                m_hLayer,
                epsgCode,
                pbyPara,
                length,
                sql));
            // Released after the fetcher has been built from the returned handle.
            Marshal.FreeHGlobal(pbyPara);
            return ret;
        }
    }
}
