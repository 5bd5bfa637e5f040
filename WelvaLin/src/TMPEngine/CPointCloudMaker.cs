using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// <para> en: Convert PointCloud(LAS or ASCII files) into a layer in a tmp file.</para>
    /// <para> 中: 將點雲資料(LAS 或 ASCII 格式)存為 tmp 檔中的一個圖層。</para>
    /// </summary>
    public class CPointCloudMaker
    {
        /// <summary>
        /// Every entry point takes the handle returned by DefaultPointCloudMaker_New as a 64-bit
        /// value, so a handle is only valid for the instance that created it.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern ulong DefaultPointCloudMaker_New();
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultPointCloudMaker_Free(ulong hFile);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultPointCloudMaker_Create(ulong hFile, IntPtr paramData, Int32 paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultPointCloudMaker_GetProgressPercent(ulong hFile, ref double percent);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultPointCloudMaker_GetCreateLayerInfo(ulong hFile, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultPointCloudMaker_SetAscFieldSignificance(ulong hFile, IntPtr paramData, Int32 paramLength);

        /// <summary>
        /// Native maker handle owned by this instance. It is set once in the constructor and
        /// released only by the finalizer, so it stays valid while any background polling or
        /// listening still refers to this object.
        /// </summary>
        internal UInt64 m_hMaker;
        /// <summary>
        /// The parameter blob is kept as a field because the lambda in Create reads it later on the
        /// listener's thread. A second Create call before the first one runs would replace it.
        /// </summary>
        byte[] m_pParam;

        // point cloud 進度 事件
        public event PercentEventHandler ProgressPercentChanged;
        // point cloud 訊息 事件
        public event MessageEventHandler ProgressMessageChanged;
        // 是否建立layer 是否繼續事件
        public event ContinueEventHandler CreateLayerContinued;
        // 建立layer 完成事件
        public event CompleteEventHandler CreateLayerCompleted;

        /// <summary>
        /// This runs on the BackgroundWorker thread. It polls the engine every 300 ms until
        /// GetCreateLayerInfo reports a result. Each pass raises CreateLayerContinued through
        /// ReportProgress, so handlers run on the worker's synchronization context and not on this
        /// thread.
        /// </summary>
        private void Bw_GetContinue(object sender, DoWorkEventArgs e)
        {
            //From args get param
            BackgroundWorker worker = (BackgroundWorker)sender;
            // The maker arrives through RunWorkerAsync(this), so this is the same instance that
            // started the build.
            CPointCloudMaker pointCloudMaker = (CPointCloudMaker)e.Argument;
            
            // The flag is true on every pass except the last one, which reports false once the
            // engine has returned layer info. Subscribers therefore see a final false.
            bool bContinue = true;
            while (bContinue)
            {
                string layerName = "";
                bool bIsSucceeded = false;

                // A true result means the engine has produced its final layer info, and the loop
                // ends after this pass. The layer name and success flag read here are not passed
                // on; only the continue flag is.
                if (pointCloudMaker.GetCreateLayerInfo(ref layerName, ref bIsSucceeded))//建立以完成
                {
                    //退出
                    bContinue = false;
                }

                // 查詢是繼續
                if (pointCloudMaker.CreateLayerContinued != null)
                    // 發起 檢查 是否繼續的詢問請求
                    worker.ReportProgress(0, bContinue);

                // 暫時休息300 ms
                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Progress value 0 is the signal Bw_GetContinue uses for the continue query, and its
        /// UserState is always the boxed bool. Other values are not handled.
        /// </summary>
        private void Bw_CreateLayerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // 查詢是繼續
            if (e.ProgressPercentage == 0)
                // 呼叫 回呼
                CreateLayerContinued((bool)e.UserState);
        }

        /// <summary>
        /// <para> en: Constructor</para>
        /// <para> 中: 建構</para>
        /// </summary>
        public CPointCloudMaker()
        {
            // The product libraries are loaded before the first native call so that
            // DefaultPointCloudMaker_New can resolve.
            Utility.LoadProductLibraryDlls();
            m_hMaker = DefaultPointCloudMaker_New();
        }
        /// <summary>
        /// <para> en: Destructor</para>
        /// <para> 中: 解構</para>
        /// </summary>
        ~CPointCloudMaker()
        {
            // The handle is freed only here. No Dispose exists, so the native maker lives until
            // this object is collected.
            DefaultPointCloudMaker_Free(m_hMaker);
        }

        /// <summary>
        /// <para> en: Create point cloud layer</para>
        /// <para> 中: 建立點雲圖層</para>
        /// </summary>
        /// <param name="param"> en: Parameters
        /// <para> 中: 參數</para></param>
        /// <param name="ct"> en: The optional cancellation token that can be used to cancel the operation before it completes.
        /// <para> 中: 可以用來在操作完成之前取消操作的可選取消令牌。</para></param>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public bool Create(POINTCLOUD_CREATE_PARAM param, CancellationToken ct = default)
        {
            //Build param struct
            VarStruct vsParam = new VarStruct();
            // The keys must match the names the engine reads from the blob. Renaming one here
            // silently drops that setting.
            vsParam["LayerDBFile"].Set(param.LayerDBFile);
            vsParam["LayerName"].Set(param.LayerName);
            vsParam["TerrainDBName"].Set(param.TerrainDBName);
            vsParam["TerrainLayerName"].Set(param.TerrainLayerName);
            // PointCloudFileNames must not be null, because its Length is read directly. An empty
            // array produces an empty list in the blob.
            VarArray varArray = vsParam["PointCloudFileNames"].CreateArray(param.PointCloudFileNames.Length);
            for (int i = 0; i < param.PointCloudFileNames.Length; ++i)
                varArray[i].Set(param.PointCloudFileNames[i]);
            vsParam["SourceEPSG"].Set(param.SourceEPSG);
            // A null offset is sent as 0, 0, 0, so the engine always receives all three offset
            // keys.
            if (param.Offset != null)
            {
                vsParam["OffsetX"].Set(param.Offset.x);
                vsParam["OffsetY"].Set(param.Offset.y);
                vsParam["OffsetZ"].Set(param.Offset.z);
            }
            else
            {
                vsParam["OffsetX"].Set(0);
                vsParam["OffsetY"].Set(0);
                vsParam["OffsetZ"].Set(0);
            }
            vsParam["RotateZ"].Set(param.RotateZ);
            vsParam["MaxPointCount"].Set(param.MaxPointCount);
            // The enum is sent as its integer value, so reordering EXPORT_TYPE changes what the
            // engine receives.
            vsParam["ExportType"].Set((int)param.ExportType);

            // The listener is bound to this maker's handle so that it can poll progress for this
            // build only.
            CListen listen = new CListen(m_hMaker);
            // The blob is serialized up front, so later changes to param do not affect this build.
            m_pParam = vsParam.ToBlob();
            // This runs on the listener's thread. Unmanaged memory is allocated, used and freed
            // inside that call, so the engine's copy must not outlive
            // DefaultPointCloudMaker_Create.
            Func<bool> func = () =>
            {
                //Create mess memory
                IntPtr pParam = Marshal.AllocHGlobal(m_pParam.Length);
                Marshal.Copy(m_pParam, 0, pParam, m_pParam.Length);

                var rtn = DefaultPointCloudMaker_Create(m_hMaker, pParam, m_pParam.Length);
                Marshal.FreeHGlobal(pParam);
                return rtn;
            };
            // The event delegates are captured now. Handlers added after this call are not used
            // for this build.
            var cts = listen.AsynCreate(param.LayerName, func, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
            // An outside cancellation is forwarded to the listener's own token source. The
            // registration is never disposed, so it lives as long as ct.
            ct.Register(() => { try { cts.Cancel(); } catch (ObjectDisposedException) { } });

            // A separate worker is started alongside the listener only to drive
            // CreateLayerContinued polling. It is not cancelled by ct.
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(Bw_GetContinue);
            bw.ProgressChanged += new ProgressChangedEventHandler(Bw_CreateLayerProgressChanged);
            bw.RunWorkerAsync(this);

            // Always returns true. Failure of the native build is reported only through
            // CreateLayerCompleted.
            return true;
        }

        /// <summary>
        /// <para> en: Create point cloud layer</para>
        /// <para> 中: 建立點雲圖層</para>
        /// </summary>
        /// <param name="layerName"> en: New layer name.
        /// <para> 中: 新圖層名稱</para></param>
        /// <param name="layerDBFile"> en: Layer db file path, it must have .tmp extension.
        /// <para> 中: 圖層的 db 檔路徑，它必須具有 .tmp 副檔名</para></param>
        /// <param name="pointCloudFileNames"> en: Las or Ascii file names.
        /// <para> 中: Las 或 ASCII 檔名</para></param>
        /// <param name="sourceEPSG"> en: Source EPSG. For example, 3826.
        /// <para> 中: 來源座標系統</para></param>
        /// <param name="exportType"> en: Export file type.
        /// <para> 中: 輸出格式</para></param>
        /// <param name="offset"> en: Offset value in point cloud, x, y, z must between -1,000,000 &amp; 1,000,000
        /// <para> 中: 點雲體偏移量，x, y, z 必須介於 -1,000,000 ~ 1,000,000 之間</para></param>
        /// <param name="rotateZ"> en: Point cloud rotating value.
        /// <para> 中: 點雲旋轉值</para></param>
        /// <param name="terrainDBName"> en: Name of Terrain DB to query elevation.
        /// <para> 中: 地形 DB 名稱，用於查詢高度</para></param>
        /// <param name="terrainLayerName"> en: Name of Terrain to query elevation.
        /// <para> 中: 地形名稱</para></param>
        /// <param name="maxPointCount"> en: Max Point Count value, Min is 5,000, Max is 100,000.
        /// <para> 中: 最大點數量值，最小為 5,000，最大為 100,000</para></param>
        /// <param name="ct"> en: The optional cancellation token that can be used to cancel the operation before it completes.
        /// <para> 中: 可以用來在操作完成之前取消操作的可選取消令牌。</para></param>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public bool Create(
            string layerName,
            string layerDBFile, 
            string[] pointCloudFileNames,
            int sourceEPSG, 
            EXPORT_TYPE exportType = EXPORT_TYPE.LET_DB,
            GeoPoint offset = null, 
            double rotateZ = 0.0,
            string terrainDBName = "",
            string terrainLayerName = "",
            int maxPointCount = 20000,
            CancellationToken ct = default)
        {
            // Builds a parameter object from the arguments and defers to the struct overload, so
            // both paths serialize the same way.
            POINTCLOUD_CREATE_PARAM param = new POINTCLOUD_CREATE_PARAM();
            param.LayerName = layerName;
            param.LayerDBFile = layerDBFile;
            param.PointCloudFileNames = pointCloudFileNames;
            param.SourceEPSG = sourceEPSG;
            param.ExportType = exportType;
            param.Offset = offset;
            param.RotateZ = rotateZ;
            param.TerrainDBName = terrainDBName;
            param.TerrainLayerName = terrainLayerName;
            param.MaxPointCount = maxPointCount;
            return Create(param, ct);
        }

        /// <summary>
        /// <para> en: Set mapping index of xyz, rgb, Intensity from ascii file.
        /// <br>The default is nonexistent field.</br></para>
        /// <para> 中: 設置 ascii 檔中 xyz, rgb, Intensity 字段的映射索引。
        /// <br>默認為不存在字段。</br></para>
        /// </summary>
        /// <param name="xIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="yIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="zIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="rIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="gIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="bIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="dxIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="dyIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="dzIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <param name="intensityIndex"> en: -1: nonexistent field
        /// <para> 中: -1: 不存在字段</para></param>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public bool SetAscFieldSignificance(
            int xIndex, 
            int yIndex, 
            int zIndex, 
            int rIndex, 
            int gIndex, 
            int bIndex,
            int dxIndex = -1, 
            int dyIndex = -1, 
            int dzIndex = -1, 
            int intensityIndex = -1)
        {
            // A value of -1 marks a field that the ASCII files do not have. Apart from that, the
            // values are passed through without a range check.
            VarStruct vsParam = new VarStruct();
            vsParam["XIndex"].Set(xIndex);
            vsParam["YIndex"].Set(yIndex);
            vsParam["ZIndex"].Set(zIndex);
            vsParam["RIndex"].Set(rIndex);
            vsParam["GIndex"].Set(gIndex);
            vsParam["BIndex"].Set(bIndex);
            vsParam["DXIndex"].Set(dxIndex);
            vsParam["DYIndex"].Set(dyIndex);
            vsParam["DZIndex"].Set(dzIndex);
            vsParam["IntensityIndex"].Set(intensityIndex);
            byte[] blob = vsParam.ToBlob();
            // The blob is copied to unmanaged memory for the duration of the call and freed right
            // after it.
            IntPtr pData = Marshal.AllocHGlobal(blob.Length);
            Marshal.Copy(blob, 0, pData, blob.Length);

            bool rtn = DefaultPointCloudMaker_SetAscFieldSignificance(m_hMaker, pData, blob.Length);
            Marshal.FreeHGlobal(pData);
            return rtn;
        }

        /// <summary>
        /// Returns the engine's result. The percent value is written only when the engine fills it.
        /// </summary>
        internal bool GetProgressPercent(ref double percent)
        {
            bool bReturn = false;
            if(DefaultPointCloudMaker_GetProgressPercent(m_hMaker, ref percent))
            {
                bReturn = true;
            }
            return bReturn;
        }

        /// <summary>
        /// Returns false while the build is still running. On true, the engine has handed over a
        /// buffer that must be released with Utility.FreeMem after it is copied.
        /// </summary>
        internal bool GetCreateLayerInfo(ref string layerName, ref bool isSucceeded)
        {
            bool bReturn = false;
            int length = 0;
            IntPtr pData;
            if (DefaultPointCloudMaker_GetCreateLayerInfo(m_hMaker, out pData, ref length))
            {
                bReturn = true;
                byte[] param = new byte[length];
                // The engine's buffer is copied into a managed array first, so that it can be
                // freed before the fields are read.
                Marshal.Copy(pData, param, 0, length);
                
                VarStruct vsParam = new VarStruct();
                vsParam.FromBlob(param);

                // The engine's buffer is freed here, after copying and before any field access.
                // Moving the free earlier would read released memory.
                Utility.FreeMem(pData);

                layerName = vsParam["LayerName"].GetString();
                isSucceeded = vsParam["IsSucceeded"].GetBool();
            }
            return bReturn;
        }

        /// <summary>
        /// <para> en: Abort point cloud making.</para>
        /// <para> 中: 取消製作點雲。</para>
        /// </summary>
        /// <param name="cts"> en: A task to control whether a request has been cancelled.
        /// <para> 中: 用於控制請求是否已被取消的工作</para></param>
        public void Abort(CancellationTokenSource cts)
        {
            // The source is cancelled and then disposed. Passing the same source again would call
            // Cancel on a disposed object.
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
            }
        }

        /// <summary>
        /// <para>en: Parameters for point cloud creation</para>
        /// <para>中: 點雲建立參數</para>
        /// </summary>
        public class POINTCLOUD_CREATE_PARAM
        {
            /// <summary>
            /// <para>en: The layer name.</para>
            /// <para>中: 圖層名稱</para>
            /// </summary>
            public string LayerName = "";
            /// <summary>
            /// <para>en: Layer db file path.</para>
            /// <para>中: 圖層的 db 檔路徑</para>
            /// </summary>
            public string LayerDBFile = "";
            /// <summary>
            /// <para>en: Las or Ascii file names.</para>
            /// <para>中: Las 或 ASCII 檔名</para>
            /// </summary>
            public string[] PointCloudFileNames = new string[0];
            /// <summary>
            /// <para>en: Sources EPSG. For example, 3826.</para>
            /// <para>中: 來源座標系統</para>
            /// </summary>
            public int SourceEPSG = 3857;
            /// <summary>
            /// <para>en: Export as GeoTileView file adaption to specific device.</para>
            /// <para>中: 輸出適應於特定設備的 GeoTileView 檔案</para>
            /// </summary>
            public EXPORT_TYPE ExportType;
            /// <summary>
            /// <para>en: Offset value in point cloud, x, y, z must between -1,000,000 &amp; 1,000,000</para>
            /// <para>中: 點雲體偏移量，x, y, z 必須介於 -1,000,000 ~ 1,000,000 之間</para>
            /// </summary>
            public GeoPoint Offset;
            /// <summary>
            /// <para>en: Point cloud rotating value.</para>
            /// <para>中: 點雲旋轉值</para>
            /// </summary>
            public double RotateZ;
            /// <summary>
            /// <para>en: Name of Terrain DB to query elevation.</para>
            /// <para>中: 地形 DB 名稱，用於查詢高度</para>
            /// </summary>
            public string TerrainDBName = "";
            /// <summary>
            /// <para>en: Name of Terrain to query elevation.</para>
            /// <para>中: 地形名稱</para>
            /// </summary>
            public string TerrainLayerName = "";
            /// <summary>
            /// <para>en: Max Point Count value, Min is 5,000, Max is 100,000.</para>
            /// <para>中: 最大點數量值，最小為 5,000，最大為 100,000</para>
            /// </summary>
            public int MaxPointCount = 20000;
        }
    }
}
