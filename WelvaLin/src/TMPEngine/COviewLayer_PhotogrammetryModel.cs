/*
 * Wraps a native photogrammetry model layer with the same search pattern used for model layers:
 * serialize the geometry, copy it into unmanaged memory, call native code, and wrap the result
 * handle in a CEntityFetcher. It also runs a native conversion to a TIF file asynchronously
 * through CListen.AsynDo. During that run, progress, messages and completion are reported back
 * through three events. Two fields, the listener and the cancellation token source, mark a
 * conversion as running. Only one conversion per layer object can run at a time, and
 * CancelConvertToTIF uses the same fields. TerrainParam is a nested settings object that is turned
 * into JSON and embedded in the conversion's settings blob.
 */
using System.Runtime.InteropServices;
using System;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_PhotogrammetryModel : COviewQueryableLayer
    {
        /// <summary>
        /// Internal, so instances are created inside this assembly from the owning database and a
        /// native layer handle.
        /// </summary>
        internal COviewLayer_PhotogrammetryModel(CGeoDatabase db, ulong hLayer) : base(db, hLayer) { }

        #region native from TileMap dll
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_PhotogrammetryModel_SearchBySQL", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_PhotogrammetryModel_SearchBySQL(ulong hLayer, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_PhotogrammetryModel_SearchByDistance", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_PhotogrammetryModel_SearchByDistance(ulong hLayer, int epsgCode, IntPtr geo, int length, double distance, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_PhotogrammetryModel_SearchByInclude", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_PhotogrammetryModel_SearchByInclude(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_PhotogrammetryModel_SearchByIntersect", CharSet = CharSet.Ansi)]
        static extern ulong OVLayer_PhotogrammetryModel_SearchByIntersect(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);

        /// <summary>
        /// Receives the whole conversion settings blob and its length, and returns the success flag
        /// that execFunc hands back to AsynDo.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_PhotogrammetryModel_ConvertToTIF", CharSet = CharSet.Ansi)]
        static extern bool OVLayer_PhotogrammetryModel_ConvertToTIF(ulong hLayer, IntPtr data, int dataLength);
        #endregion

        /// <summary>
        /// Passes the SQL, which may be null, straight to the native search and wraps the returned
        /// handle.
        /// </summary>
        public override CEntityFetcher SearchBySQL(string sql)
        {
            ulong hHandle = OVLayer_PhotogrammetryModel_SearchBySQL(m_hLayer, sql);
            return new CEntityFetcher(hHandle);
        }

        /// <summary>
        /// Each spatial search serializes its geometry under GEO, copies the blob into an unmanaged
        /// buffer of the same length, calls native code, and frees the buffer once the call
        /// returns.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPoint p, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(p);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_PhotogrammetryModel_SearchByDistance(
                            m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same steps as the point overload, with a polyline under GEO.
        /// </summary>
        public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolyline pl, double distance, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pl);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_PhotogrammetryModel_SearchByDistance(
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
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_PhotogrammetryModel_SearchByDistance(
                            m_hLayer, epsgCode, pBuffer, iLength, distance, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }

        /// <summary>
        /// Takes no distance. The polygon set is serialized, passed and freed exactly as in the
        /// distance searches.
        /// </summary>
        public override CEntityFetcher SearchByInclude(int epsgCode, GeoPolygonSet pgs, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_PhotogrammetryModel_SearchByInclude(
                            m_hLayer, epsgCode, pBuffer, iLength, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }
        /// <summary>
        /// Same as SearchByInclude, but it calls the native intersect entry point.
        /// </summary>
        public override CEntityFetcher SearchByIntersect(int epsgCode, GeoPolygonSet pgs, string sql = null)
        {
            VarStruct vs = new VarStruct();
            vs["GEO"].Set(pgs);
            byte[] b = vs.ToBlob();
            int iLength = b.Length;
            IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(iLength);
            System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, iLength);
            CEntityFetcher fetcher = new CEntityFetcher(OVLayer_PhotogrammetryModel_SearchByIntersect(
                            m_hLayer, epsgCode, pBuffer, iLength, sql));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
            return fetcher;
        }

        #region Process Text
        /// <summary>
        /// Raised only from the callbacks that ConvertToTIF passes to AsynDo. Each handler receives
        /// this layer as the sender.
        /// </summary>
        public event ConvertToTIFProgressPercentChangedEventHandler ConvertToTIFProgressPercentChangedEvent;
        public event ConvertToTIFProgressMessageChangedEventHandler ConvertToTIFProgressMessageChangedEvent;
        public event ConvertToTIFCompletedEventHandler ConvertToTIFCompletedEvent;
        public delegate void ConvertToTIFProgressPercentChangedEventHandler(COviewLayer_PhotogrammetryModel layer, double percent);
        public delegate void ConvertToTIFProgressMessageChangedEventHandler(COviewLayer_PhotogrammetryModel layer, string message);
        public delegate void ConvertToTIFCompletedEventHandler(COviewLayer_PhotogrammetryModel layer, bool isSuccess, string fileName);
        /// <summary>
        /// Non-null while a conversion is considered running. Together with the token source below,
        /// it forms the busy state: ConvertToTIF sets both, and the completion callback clears
        /// both.
        /// </summary>
        private CListen m_ConvertToTIFListen = null;
        private System.Threading.CancellationTokenSource m_ConvertToTIFCancellationTokenSource = null;
        /// <summary>
        /// Starts the conversion and returns once AsynDo has been called. The result arrives later
        /// through ConvertToTIFCompletedEvent, and fileName is passed back to every completion
        /// handler unchanged.
        /// </summary>
        public void ConvertToTIF(string fileName, double cellArea = 0, bool isTakeHeighestPoint = true, 
            long samplingRadius = 0, int maxThreadCount = 0, float noDataValue = -999999f, uint additionalMemoryMB = 0, TerrainParam terrainParam = null)
        {
            // If a conversion is already marked running, the call is refused. The completed event
            // fires at once with false, and the running job is left untouched.
            if (m_ConvertToTIFListen != null || m_ConvertToTIFCancellationTokenSource != null)
            {
                ConvertToTIFCompletedEvent?.Invoke(this, false, fileName);
                return;
            }
            VarStruct vs = new VarStruct();
            vs["FileName"].Set(fileName);
            // The area is converted to a side length. For example, cellArea 25 gives CellSize 5,
            // and the default of 0 gives 0. A negative area gives NaN, because Math.Sqrt returns
            // NaN for negative input.
            double dCellSize = System.Math.Sqrt(cellArea);
            vs["CellSize"].Set(dCellSize);
            vs["IsTakeHeighestPoint"].Set(isTakeHeighestPoint);
            // The numeric settings are stored as doubles, so samplingRadius, noDataValue and
            // additionalMemoryMB are widened before Set.
            vs["SamplingRadius"].Set((double)samplingRadius);
            vs["MaxThreadCount"].Set(maxThreadCount);
            vs["NoDataValue"].Set((double)noDataValue);
            vs["AdditionalMemoryMB"].Set((double)additionalMemoryMB);
            // The listener is created before the settings are finished, so its handle can be
            // written into them as a string under Listen.
            m_ConvertToTIFListen = new CListen();
            vs["Listen"].Set(m_ConvertToTIFListen.m_Handle.ToString());
            // With no terrain given, the default is an explicit no-terrain setting with
            // IsEllipsoid false.
            if (terrainParam == null)
            {
                terrainParam = new TerrainParam();
                terrainParam.SetNoTerrain();
            }
            // TerrainParam is round-tripped through JSON into a nested struct under TerrainParam,
            // rather than being stored as a flat value.
            vs["TerrainParam"].CreateStruct().FromJson(terrainParam.ToJson());

           
            // The blob is built inside the lambda, so it is serialized only when AsynDo runs it.
            // The unmanaged buffer lives only for the duration of the blocking native call.
            Func<bool> execFunc = () =>
            {
                byte[] b = vs.ToBlob();
                IntPtr pBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(b.Length);
                System.Runtime.InteropServices.Marshal.Copy(b, 0, pBuffer, b.Length);
                bool bResult = OVLayer_PhotogrammetryModel_ConvertToTIF(m_hLayer, pBuffer, b.Length);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(pBuffer);
                return bResult;
            };
            // The token source returned by AsynDo is kept for CancelConvertToTIF. The two progress
            // callbacks simply forward to their events.
            m_ConvertToTIFCancellationTokenSource = m_ConvertToTIFListen.AsynDo(execFunc,
                (double percent) => { ConvertToTIFProgressPercentChangedEvent?.Invoke(this, percent); return; },
                (string message) => { ConvertToTIFProgressMessageChangedEvent?.Invoke(this, message); return; },
                (bool isSuccess, string errorMessage) =>
                {
                    // Both fields are cleared before the completed event is raised. As a result, a
                    // handler may call ConvertToTIF again without being rejected by the busy
                    // check.
                    m_ConvertToTIFListen = null;
                    m_ConvertToTIFCancellationTokenSource = null;

                    // errorMessage is not passed on; completion handlers receive the original
                    // fileName instead.
                    ConvertToTIFCompletedEvent?.Invoke(this, isSuccess, fileName);
                    return;
                });
        }
        /// <summary>
        /// Returns true whenever either busy field is set. If only the listener is set, the ?.
        /// skips Cancel but the method still returns true. It returns false when idle, and it does
        /// not clear the busy fields itself.
        /// </summary>
        public bool CancelConvertToTIF()
        {
            if (m_ConvertToTIFListen != null || m_ConvertToTIFCancellationTokenSource != null)
            {
                m_ConvertToTIFCancellationTokenSource?.Cancel();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Starts as no terrain, not ellipsoid, with empty DBPath and LayerName. Only the two
        /// setters below change these values.
        /// </summary>
        public class TerrainParam
        {
            /*
             * for ConvertToTIF
             */
            public string DBPath { get; private set; } = "";
            public string LayerName { get; private set; } = "";
            public bool IsEllipsoid { get; private set; } = false;
            public bool IsNoTerrain { get; private set; } = true;

            /// <summary>
            /// Null arguments become empty strings, and terrain is switched on. IsEllipsoid keeps
            /// whatever value it had before.
            /// </summary>
            public void SetDB(string dbPath, string layerName)
            {
                DBPath = dbPath == null ? "" : dbPath;
                LayerName = layerName == null ? "" : layerName;
                IsNoTerrain = false;
            }
            /// <summary>
            /// Only the two flags change; DBPath and LayerName keep their previous values.
            /// </summary>
            public void SetNoTerrain(bool isEllipsoid = false)
            {
                IsEllipsoid = isEllipsoid;
                IsNoTerrain = true;
            }
            /// <summary>
            /// Writes all four properties under keys of the same names. ConvertToTIF parses this
            /// JSON back into a nested struct.
            /// </summary>
            public string ToJson()
            {
                VarStruct vs = new VarStruct();
                vs["DBPath"].Set(DBPath);
                vs["LayerName"].Set(LayerName);
                vs["IsEllipsoid"].Set(IsEllipsoid);
                vs["IsNoTerrain"].Set(IsNoTerrain);

                return vs.ToJson();
            }
        }
        #endregion
    }

}
