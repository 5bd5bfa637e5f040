/*
 * Wraps a native vector-layer maker in TileMapEngine_64.dll behind a handle that the constructor
 * allocates and the finalizer frees. Create packs its arguments into a VarStruct blob and passes
 * CListen.AsynCreate a delegate that runs the native create, along with the progress, message and
 * completion events. It then links the caller's token to the CancellationTokenSource that
 * AsynCreate returns. Finally it starts a BackgroundWorker that polls GetCreateLayerInfo every 300
 * ms and raises CreateLayerContinued, and it returns true without waiting for the layer to be
 * built.
 */
using WelvaLin.Serialize;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace WelvaLin.TMPEngine
{
    public class CVectorMaker
    {
        /// <summary>
        /// Native handle from DefaultVectorMaker_New, passed to every extern call, including those
        /// made by the create delegate and the polling worker.
        /// </summary>
        internal ulong m_hMaker;
        /// <summary>
        /// Serialized parameters kept on the instance so the create delegate can read them; a
        /// second Create on the same instance overwrites them.
        /// </summary>
        internal byte[] m_pParam;

        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultVectorMaker_New", CharSet = CharSet.Ansi)]
        private static extern ulong DefaultVectorMaker_New();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultVectorMaker_Free", CharSet = CharSet.Ansi)]
        private static extern bool DefaultVectorMaker_Free(ulong hFile);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultVectorMaker_Create", CharSet = CharSet.Ansi)]
        private static extern bool DefaultVectorMaker_Create(ulong hFile, IntPtr paramData, int paramLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultVectorMaker_GetProgressPercent", CharSet = CharSet.Ansi)]
        private static extern bool DefaultVectorMaker_GetProgressPercent(ulong hFile, ref double percent);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultVectorMaker_GetProgressMessage", CharSet = CharSet.Ansi)]
        private static extern bool DefaultVectorMaker_GetProgressMessage(ulong hFile, out IntPtr retData, ref int retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "DefaultVectorMaker_GetCreateLayerInfo", CharSet = CharSet.Ansi)]
        private static extern bool DefaultVectorMaker_GetCreateLayerInfo(ulong hFile, out IntPtr retData, ref int retLength);

        /// <summary>
        /// Create passes the current delegate values of the first three events to AsynCreate, so
        /// handlers added after Create starts are not seen by that run.
        /// </summary>
        public event PercentEventHandler ProgressPercentChanged;
        public event MessageEventHandler ProgressMessageChanged;
        public event CompleteEventHandler CreateLayerCompleted;
        public event ContinueEventHandler CreateLayerContinued;

        public CVectorMaker()
        {
            // Runs before DefaultVectorMaker_New, the first native call this class makes.
            Utility.LoadProductLibraryDlls();
            m_hMaker = DefaultVectorMaker_New();
        }

        ~CVectorMaker()
        {
            // There is no Dispose, so the native maker is released only when the garbage collector
            // finalizes this object.
            DefaultVectorMaker_Free(m_hMaker);
        }

        public bool Create(string layerDBFile, string terrainDBFile, string terrainName, string shpFileName,
            int textFieldIndex, int symbolFieldIndex, string layerName, int sourceEPSG,
            bool useCluster, bool useSimplePoint, double maxClusterDistance, bool useHeight, int heightIndex, bool isAbsoluteHeight,
            string[] symbolFieldValue = null, string[] imagePath = null, string[] textSet = null, CancellationToken ct = default)
        {
            VarStruct vs = new VarStruct();
            vs["DBFileName"].Set(layerDBFile);
            vs["TerrainDBName"].Set(terrainDBFile);
            vs["TerrainLayerName"].Set(terrainName);
            vs["ShpFileName"].Set(shpFileName);
            vs["TextIndex"].Set(textFieldIndex);
            vs["IconIndex"].Set(symbolFieldIndex);
            vs["LayerName"].Set(layerName);
            vs["SrcEPSG"].Set(sourceEPSG);
            vs["UseCluster"].Set(useCluster);
            vs["UseSimplePoint"].Set(useSimplePoint);
            vs["MaxClusterDistance"].Set(maxClusterDistance);
            vs["UseHeight"].Set(useHeight);
            vs["HeightIndex"].Set(heightIndex);
            vs["IsAbsoluteHeight"].Set(isAbsoluteHeight);
            // A null array leaves its key out of the struct entirely rather than writing an empty
            // array.
            if (symbolFieldValue != null)
            {
                VarArray varArray = vs["FclassName"].CreateArray(symbolFieldValue.Length);
                for (int i = 0; i < symbolFieldValue.Length; i++)
                {
                    varArray[i].Set(symbolFieldValue[i]);
                }
            }
            if (imagePath != null)
            {
                VarArray varArray = vs["PictureLocation"].CreateArray(imagePath.Length);
                for (int i = 0; i < imagePath.Length; i++)
                {
                    varArray[i].Set(imagePath[i]);
                }
            }
            // TextSet is written only when it has exactly nine entries; for example, an
            // eight-entry array is dropped without any error.
            if (textSet != null && textSet.Length == 9)
            {
                VarArray varArray = vs["TextSet"].CreateArray(textSet.Length);
                for (int i = 0; i < textSet.Length; i++)
                {
                    varArray[i].Set(textSet[i]);
                }
            }
            m_pParam = vs.ToBlob();
            CListen cListen = new CListen(this.m_hMaker);
            // The blob is copied into unmanaged memory only for the duration of the native call
            // and freed right after it returns.
            Func<bool> func = delegate
            {
                IntPtr intPtr = Marshal.AllocHGlobal(this.m_pParam.Length);
                Marshal.Copy(this.m_pParam, 0, intPtr, this.m_pParam.Length);
                bool result = DefaultVectorMaker_Create(this.m_hMaker, intPtr, this.m_pParam.Length);
                Marshal.FreeHGlobal(intPtr);
                return result;
            };
            CancellationTokenSource cts = cListen.AsynCreate(layerName, func, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
            // The catch is there because Abort disposes a source, and cancelling a disposed source
            // throws ObjectDisposedException.
            ct.Register(() => { try { cts.Cancel(); } catch (ObjectDisposedException) { } });
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(Bw_GetContinue);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(Bw_CreateLayerProgressChanged);
            // Passes this instance as the worker argument; Create returns true immediately,
            // whatever the later outcome of the native work.
            backgroundWorker.RunWorkerAsync(this);
            return true;
        }

        /// <summary>
        /// Loops until the native side reports layer info, checking no cancellation token. Each
        /// pass reports the loop flag, which is true while the work is pending and false on the
        /// final pass, but only if CreateLayerContinued has a handler.
        /// </summary>
        private void Bw_GetContinue(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker backgroundWorker = (BackgroundWorker)sender;
            CVectorMaker uv = (CVectorMaker)e.Argument;
            bool flag = true;
            while (flag)
            {
                string text = "";
                bool flag2 = false;
                if (uv.GetCreateLayerInfo(ref text, ref flag2))
                {
                    flag = false;
                }
                if (uv.CreateLayerContinued != null)
                {
                    // Progress value 0 is the marker that Bw_CreateLayerProgressChanged checks
                    // before raising CreateLayerContinued.
                    backgroundWorker.ReportProgress(0, flag);
                }
                Thread.Sleep(300);
            }
        }

        public bool GetProgressPercent(ref double percent)
        {
            bool flag = false;
            if (DefaultVectorMaker_GetProgressPercent(m_hMaker, ref percent))
            {
                flag = true;
            }
            return flag;
        }

        public bool GetProgressMessage(ref string message)
        {
            bool flag = false;
            IntPtr intPtr;
            int num = 0;
            if (DefaultVectorMaker_GetProgressMessage(m_hMaker, out intPtr, ref num))
            {
                flag = true;
                // A zero length leaves message unchanged, yet the call still frees the pointer and
                // returns true.
                if (num > 0)
                {
                    byte[] array = new byte[num];
                    Marshal.Copy(intPtr, array, 0, num);
                    message = Encoding.Default.GetString(array, 0, num);
                }
                Utility.FreeMem(intPtr);
            }
            return flag;
        }

        private void Bw_CreateLayerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 0)
            {
                // BackgroundWorker raises ProgressChanged through the synchronization context
                // captured at RunWorkerAsync, so handlers run on the thread that called Create if
                // that thread has one.
                CreateLayerContinued((bool)e.UserState);
            }
        }

        public bool GetCreateLayerInfo(ref string layerName, ref bool success)
        {
            bool flag = false;
            IntPtr intPtr;
            int num = 0;
            // The blob decodes to a VarStruct holding LayerName and Success; both ref arguments
            // are written only when the native call succeeds.
            if (DefaultVectorMaker_GetCreateLayerInfo(m_hMaker, out intPtr, ref num))
            {
                flag = true;
                byte[] array = new byte[num];
                Marshal.Copy(intPtr, array, 0, num);
                VarStruct varStruct = new VarStruct();
                varStruct.FromBlob(array);
                Utility.FreeMem(intPtr);
                layerName = varStruct["LayerName"].GetString();
                success = varStruct["Success"].GetBool();
            }
            return flag;
        }

        /// <summary>
        /// Cancels and disposes the given source and ignores null; after this the source cannot be
        /// cancelled again.
        /// </summary>
        public void Abort(CancellationTokenSource cts)
        {
            if (cts != null)
            {
                cts.Cancel();
                cts.Dispose();
            }
        }
    }
}
