/*
 * Builds a terrain layer database from DEM files through a native maker object. The constructor
 * creates the native maker handle, and the finalizer frees it. Create packs the arguments into a
 * VarStruct, starts a BackgroundWorker that polls GetCreateLayerInfo with 300 ms pauses, then
 * calls the native create on the caller's thread. The worker relays results through
 * ReportProgress: code 1 carries "name,bool" text for CreateLayerCompleted, and code 2 carries the
 * continue flag for CreateLayerContinued. The ProgressChanged handler raises those events.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class CTerrainMaker
    {
        public event CompleteEventHandler CreateLayerCompleted;
        public event ContinueEventHandler CreateLayerContinued;

        /// <summary>
        /// Loops until the native side reports a finished layer. Code 2 is reported on each pass
        /// only if CreateLayerContinued has a subscriber, so that subscriber sees true for every
        /// pending pass and false once, on the pass that found the result.
        /// </summary>
        private void Bw_GetProgress(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            CTerrainMaker makerObj = (CTerrainMaker)e.Argument;
            bool isContinued = true;
            while (isContinued)
            {
                string layerName = "";
                bool isSucceeded = false;
                if (makerObj.GetCreateLayerInfo(ref layerName, ref isSucceeded))
                {
                    isContinued = false;
                    if (makerObj.CreateLayerCompleted != null)
                    {
                        // The result is joined into one string because ReportProgress takes a
                        // single user-state object; Bw_CreateLayerProgressChanged splits it again.
                        worker.ReportProgress(1, layerName + "," + isSucceeded);
                    }
                }
                if (makerObj.CreateLayerContinued != null)
                {
                    worker.ReportProgress(2, isContinued);
                }
                Thread.Sleep(300);
            }
        }


        private void Bw_CreateLayerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // 1 and 2 are message kinds chosen in Bw_GetProgress, not percentages.
            if (e.ProgressPercentage == 1)
            {
                // Expects the "name,True" or "name,False" text built in Bw_GetProgress. Input
                // without a comma raises nothing.
                string completedInfo = (string)e.UserState;
                // LastIndexOf keeps commas inside the layer name: "a,b,True" yields name "a,b" and
                // true.
                int sepIndex = completedInfo.LastIndexOf(',');
                if (sepIndex >= 0)
                    CreateLayerCompleted(completedInfo.Substring(0, sepIndex), Convert.ToBoolean(completedInfo.Substring(sepIndex + 1)), "");
            }
            else if (e.ProgressPercentage == 2)
            {
                CreateLayerContinued((bool)e.UserState);
            }
        }

        private void Bw_CreateLayerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultTerrainMaker_New", CharSet = CharSet.Ansi)]
        private static extern ulong DefaultTerrainMaker_New();

        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultTerrainMaker_Free", CharSet = CharSet.Ansi)]
        private static extern bool DefaultTerrainMaker_Free(ulong hFile);


        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultTerrainMaker_Create", CharSet = CharSet.Ansi)]
        private static extern bool DefaultTerrainMaker_Create(ulong hFile, IntPtr paramData, Int32 paramLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultTerrainMaker_GetCreateLayerInfo", CharSet = CharSet.Ansi)]
        private static extern bool DefaultTerrainMaker_GetCreateLayerInfo(ulong hFile, out IntPtr retData, ref Int32 retLength);

        /// <summary>
        /// Native maker handle, 0 until the constructor sets it; every native call in this class
        /// passes it.
        /// </summary>
        internal ulong m_hMaker = 0;

        /// <summary>
        /// The constructor of TerrainMaker.<para />
        /// </summary>
        public CTerrainMaker()
        {
            Utility.LoadProductLibraryDlls();
            m_hMaker = DefaultTerrainMaker_New();
        }
        /// <summary>
        /// The native maker is released only here, when the garbage collector finalizes this
        /// object.
        /// </summary>
        ~CTerrainMaker()
        {
            DefaultTerrainMaker_Free(m_hMaker);
        }
        /// <summary>
        /// 建立 Layer DB 圖資
        /// </summary>
        /// <param name="layerName">Layer 名稱</param>
        /// <param name="layerDBFile">圖資儲存位置</param>
        /// <param name="demFileNames">DEM 圖資名稱列表</param>
        /// <param name="demEPSGs">DEM 圖資 EPSG 列表</param>
        /// <param name="exportBoundary">輸出範圍(選用)</param>
        /// <param name="isEllipsoid">eEllipsoidHeight(選用, 預設:否)</param>
        /// <returns>
        /// true:啟動成功<para/>
        /// false:啟動失敗<para/>
        /// </returns>
        public bool Create(string layerName, string layerDBFile, string[] demFileNames, int[] demEPSGs, GeoBoundary exportBoundary = null, bool isEllipsoid = false, bool isHighResolutionPriority = true)
        {
            VarStruct input = new VarStruct();
            input["LayerDBFile"].Set(layerDBFile);
            input["LayerName"].Set(layerName);
            // Both arrays are sized from demFileNames, so demEPSGs needs at least as many entries,
            // and its i-th code pairs with the i-th file. Fewer entries throw
            // IndexOutOfRangeException; extra ones are ignored.
            VarArray demFileList = input["DemFileNames"].CreateArray(demFileNames.Length);
            for (int i = 0; i < demFileNames.Length; i++)
            {
                demFileList[i].Set(demFileNames[i]);
            }
            VarArray demEPSGList = input["DemEPSGs"].CreateArray(demFileNames.Length);
            for (int i = 0; i < demFileNames.Length; i++)
            {
                demEPSGList[i].Set(demEPSGs[i]);
            }
            // A null boundary is replaced with a new default GeoBoundary, and its four edges are
            // still sent.
            if (exportBoundary == null)
            {
                exportBoundary = new GeoBoundary();
            }
            input["ExportBoundaryWest"].Set(exportBoundary.west);
            input["ExportBoundaryNorth"].Set(exportBoundary.north);
            input["ExportBoundaryEast"].Set(exportBoundary.east);
            input["ExportBoundarySouth"].Set(exportBoundary.south);
            input["IsEllipsoid"].Set(isEllipsoid);
            input["IsHighResolutionPriority"].Set(isHighResolutionPriority);

            // The polling worker starts before the native call and runs whatever that call
            // returns; it stops only when GetCreateLayerInfo returns true. Its ProgressChanged
            // handler runs on the synchronization context current at RunWorkerAsync, which on a UI
            // thread means that thread.
            var bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(Bw_GetProgress);
            bw.ProgressChanged += new ProgressChangedEventHandler(Bw_CreateLayerProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bw_CreateLayerRunWorkerCompleted);
            bw.RunWorkerAsync(this);

            byte[] inputParams = input.ToBlob();
            IntPtr ip = Marshal.AllocHGlobal(inputParams.Length);
            Marshal.Copy(inputParams, 0, ip, inputParams.Length);
            // The unmanaged copy of the parameters is freed once this blocking call returns.
            bool retVal = DefaultTerrainMaker_Create(m_hMaker, ip, inputParams.Length);
            Marshal.FreeHGlobal(ip);
            return retVal;
        }

        /// <summary>
        /// 取得Layer的名稱, 是否建立成功.<para/>
        /// 會在建立時觸發給使用端.
        /// </summary>
        /// <param name="layerName">Layer 名稱</param>
        /// <param name="isSucceeded">是否成功</param>
        /// <returns>
        /// true:成功<para/>
        /// false:失敗<para/>
        /// </returns>
        internal bool GetCreateLayerInfo(ref string layerName, ref bool isSucceeded)
        {
            bool retValue = false;
            IntPtr ip;
            Int32 Length = 0;
            // Returns false while no result is available. On true, the native buffer is copied,
            // decoded as a VarStruct holding LayerName and IsSucceeded, and freed.
            if (DefaultTerrainMaker_GetCreateLayerInfo(m_hMaker, out ip, ref Length))
            {
                retValue = true;

                byte[] recBlob = new byte[Length];
                System.Runtime.InteropServices.Marshal.Copy(ip, recBlob, 0, Length);
                VarStruct recInfo = new VarStruct();
                recInfo.FromBlob(recBlob);
                Utility.FreeMem(ip);

                layerName = recInfo["LayerName"].GetString();
                isSucceeded = recInfo["IsSucceeded"].GetBool();

            }
            return retValue;
        }
    }


}
