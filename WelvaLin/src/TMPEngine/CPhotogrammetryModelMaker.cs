/*
 * Wraps a native photogrammetry model maker handle from TileMapEngine_64.dll and runs its jobs
 * asynchronously, reporting through three events: building a model layer, building cut output
 * files, combining databases, producing a mask layer and checking the across option. Each job
 * packs its settings into a VarStruct, serializes it to a byte blob, copies the blob into
 * unmanaged memory and passes the pointer and length to a native entry point along with the
 * handle. Cutting runs on a BackgroundWorker, with a helper thread that polls native progress. The
 * other jobs are handed to CListen.AsynCreate together with the events' current handlers. Settings
 * stored by SetAdditionalModel and SetMaskParam must be in place before Create is called, because
 * Create reads them while it builds its parameters.
 */
namespace WelvaLin.TMPEngine
{
    using WelvaLin.Geometry;
    using WelvaLin.Serialize;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class CPhotogrammetryModelMaker
    {
        /// <summary>
        /// Native maker handle. It is obtained in the constructor, passed as the first argument to
        /// every native call, and released only by the finalizer.
        /// </summary>
        internal ulong m_hMaker;
        /// <summary>
        /// Worker for the cutting job. It is replaced only when it is null or no longer busy, so at
        /// most one cutting job runs per instance at a time.
        /// </summary>
        private BackgroundWorker m_BackgroundWorker;
        /// <summary>
        /// Additional models queued by SetAdditionalModel. When this list holds any entry, Create
        /// uses it instead of its own additional-model array arguments. Nothing in this class
        /// removes entries, so they apply to every later Create call.
        /// </summary>
        private List<AdditionalModelParam> m_AdditionalModelParams;
        /// <summary>
        /// Mask settings from SetMaskParam. When this is non-null, Create turns the mask layer on
        /// and takes the offset and sampling cell size from here instead of from its arguments.
        /// </summary>
        private MaskParam m_MaskParam;

        /// <summary>
        /// Every native entry point below takes the maker handle. The job functions also take a
        /// pointer to a serialized parameter blob and its byte length, and return whether the job
        /// succeeded.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern ulong DefaultPhotogrammetryModelMaker_New();
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_Free(ulong hFile);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_Create(ulong hFile, IntPtr paramData, int paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_CreateCutting(ulong hFile, IntPtr paramData, int paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_CombineDatabaseFiles(ulong hFile, IntPtr paramData, int paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_ProduceMaskLayer(ulong hFile, IntPtr paramData, int paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_IsAcrossOptionEnabled(ulong hFile, IntPtr paramData, int paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_GetProgressPercent(ulong hFile, ref double percent);
        /// <summary>
        /// The message getters return a native buffer and its length. The caller copies the bytes
        /// out and then releases the buffer with Utility.FreeMem.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_GetProgressMessage(ulong hFile, out IntPtr retData, ref int retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DefaultPhotogrammetryModelMaker_GetErrorMessage(ulong hFile, out IntPtr retData, ref int retLength);

        /// <summary>
        /// Raised with the progress percentage read from the native maker.
        /// </summary>
        public event PercentEventHandler ProgressPercentChanged;

        public event MessageEventHandler ProgressMessageChanged;

        /// <summary>
        /// Raised when a job finishes, with the layer name, the success flag and the native error
        /// message.
        /// </summary>
        public event CompleteEventHandler CreateLayerCompleted;

        /// <summary>
        /// DoWork handler for the cutting job. It starts a polling thread and copies the serialized
        /// parameters into unmanaged memory. It then runs the chosen native function synchronously
        /// on the worker thread, reads the native error message, and reports a completed entry
        /// carrying the layer name, the success flag and that message.
        /// </summary>
        private void CreateLayer(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            CreateLayerParameter arg = (CreateLayerParameter)e.Argument;
            byte[] parameterBlob = arg.ParameterBlob;
            CPhotogrammetryModelMaker maker = arg.Maker;
            string layerName = arg.LayerName;
            Func<ulong, IntPtr, int, bool> func = arg.Function;
            // The poller gets the worker as sender and this maker as argument, so progress keeps
            // being read while the native call below blocks this thread.
            Thread t = new Thread(() => this.GetProgressInformation(worker, new DoWorkEventArgs(maker)));
            t.Start();
            // The native function takes a raw pointer, so the managed blob is copied into
            // unmanaged memory. That memory is freed right after the call returns.
            IntPtr blob = Marshal.AllocHGlobal(((int)parameterBlob.Length));
            Marshal.Copy(parameterBlob, 0, blob, parameterBlob.Length);
            // Uses this instance's handle; the Maker field in the argument is set to this same
            // instance by CreateDatabaseCuttingFiles.
            bool isSuccess = func(this.m_hMaker, blob, parameterBlob.Length);
            Marshal.FreeHGlobal(blob);
            string errorMessage = "";
            // The error message is read even after a success. If the native getter fails or
            // returns no bytes, the message stays empty.
            maker.GetErrorMessage(out errorMessage);
            var completedInformation = new CompletedInformation
            {
                LayerName = layerName,
                IsSuccess = isSuccess,
                ErrorMessage = errorMessage
            };
            // Setting the cancellation flag is what ends the polling loop. It must come before
            // Join, or Join would wait on a loop that keeps running while the worker is still
            // busy.
            worker.CancelAsync();
            t.Join();
            // Reported only after the poller has stopped, so the completed report is posted after
            // the last percent or message report.
            worker.ReportProgress(((int)ProgressChangeType.completed), completedInformation);
        }

        /// <summary>
        /// Tag carried in ProgressChangedEventArgs.ProgressPercentage that tells OnProgressChanged
        /// what UserState holds: a double for percent, a string for message, or a
        /// CompletedInformation for completed.
        /// </summary>
        private enum ProgressChangeType
        {
            percent,
            message,
            completed
        }

        /// <summary>
        /// Polling loop that runs on its own thread during a cutting job. Every 300 ms it queries
        /// the native maker for a message and a percentage and forwards each one it gets through
        /// ReportProgress.
        /// </summary>
        private void GetProgressInformation(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            CPhotogrammetryModelMaker maker = e.Argument as CPhotogrammetryModelMaker;
            if (maker != null)
            {
                // Ends once CreateLayer calls CancelAsync or the worker is no longer busy.
                while (worker.IsBusy && !worker.CancellationPending)
                {
                    string message;
                    // Each native getter is called only when that event has a subscriber; with no
                    // handlers, nothing of that kind is read or reported. A value is forwarded on
                    // every poll where the getter succeeds, even if it has not changed.
                    if (maker.ProgressMessageChanged != null && maker.GetProgressMessage(out message))
                    {
                        worker.ReportProgress(((int)ProgressChangeType.message), message);
                    }
                    double percent;
                    if (maker.ProgressPercentChanged != null && maker.GetProgressPercent(out percent))
                    {
                        worker.ReportProgress(((int)ProgressChangeType.percent), percent);
                    }
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the synchronization context that was current
        /// when RunWorkerAsync was called, if there was one. These events therefore reach
        /// subscribers there, not on the worker or poller thread.
        /// </summary>
        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The percentage field is reused as a ProgressChangeType tag, so the cast selects
            // which event to raise and how to unbox UserState.
            switch (((ProgressChangeType)e.ProgressPercentage))
            {
                case ProgressChangeType.percent:
                    this.ProgressPercentChanged?.Invoke((double)e.UserState);
                    break;
                case ProgressChangeType.message:
                    this.ProgressMessageChanged?.Invoke((string)e.UserState);
                    break;
                case ProgressChangeType.completed:
                    CompletedInformation information = (CompletedInformation)e.UserState;
                    this.CreateLayerCompleted?.Invoke(information.LayerName, information.IsSuccess, information.ErrorMessage);
                    break;
            }
        }

        /// <summary>
        /// Loads the product libraries before the first native call, then creates the native maker
        /// and an empty additional-model list.
        /// </summary>
        public CPhotogrammetryModelMaker()
        {
            Utility.LoadProductLibraryDlls();
            this.m_hMaker = DefaultPhotogrammetryModelMaker_New();
            this.m_AdditionalModelParams = new List<AdditionalModelParam>();
        }

        /// <summary>
        /// Frees the native maker when the object is collected; this class has no other release
        /// path.
        /// </summary>
        ~CPhotogrammetryModelMaker()
        {
            DefaultPhotogrammetryModelMaker_Free(this.m_hMaker);
        }

        /// <summary>
        /// 建立攝影測量模型圖層，請提供輸入檔案路徑和輸出圖層與圖層檔案名稱。
        /// </summary>
        public bool Create(EXPORT_TYPE exportType, string layerName, string layerDBFile, string inputFileName, string terrainDBFile, string terrainName, GeoPoint offset = null, double rotationAngle = 0, double scale = 1,
            bool isDoMaskLayer = false, double maskLayerOffsetting = 0, bool isDoExtrudeEdge = false, string attrSHPFileName = "", long attrSHPFileEPSG = 4326,
            GeoPolygonSet[] removalPolygons = null, string[] additionalModelFileNames = null, GeoPoint[] additionalModelPositions = null, GeoPoint[] additionalModelRotations = null, GeoPoint[] additionalModelScales = null,
            int maxThreadCount = 0, bool isSimplifiedCutting = false, bool isUseDraco = false, bool isEnableBufferNodes = true,
            CancellationToken ct = default)
        {
            // Builds the parameter struct for the native Create call. The key strings are
            // serialized into the blob exactly as written here.
            var inputParameter = new VarStruct();
            // Enum and long values are stored as doubles; for example, an export type whose number
            // is 2 is stored as 2.0.
            inputParameter["exportType"].Set((double)exportType);
            inputParameter["layerName"].Set(layerName);
            inputParameter["databaseFileName"].Set(layerDBFile);
            inputParameter["inputFileName"].Set(inputFileName);
            inputParameter["terrainDBFileName"].Set(terrainDBFile);
            inputParameter["terrainLayerName"].Set(terrainName);
            // When offset is null the key is left out entirely, rather than stored as a default
            // point.
            if (offset != null) inputParameter["offset"].Set(offset);
            inputParameter["rotationAngle"].Set(rotationAngle);
            inputParameter["scale"].Set(scale);
            // A stored MaskParam overrides the isDoMaskLayer and maskLayerOffsetting arguments and
            // adds samplingCellSize. samplingCellSize is not sent at all when no MaskParam is set.
            if (m_MaskParam == null)
            {
                inputParameter["isDoMaskLayer"].Set(isDoMaskLayer);
                inputParameter["maskLayerOffsetting"].Set(maskLayerOffsetting);
            }
            else
            {
                inputParameter["isDoMaskLayer"].Set(true);
                inputParameter["maskLayerOffsetting"].Set(m_MaskParam.MaskLayerOffsetting);
                inputParameter["samplingCellSize"].Set(m_MaskParam.SamplingCellSize);
            }
            inputParameter["isDoExtrudeEdge"].Set(isDoExtrudeEdge);
            inputParameter["attrSHPFileName"].Set(attrSHPFileName);
            inputParameter["attrSHPFileEPSG"].Set((double)attrSHPFileEPSG);
            // Removal polygons and the simplified-cutting flag are sent only when at least one
            // polygon is given. With null or an empty array, both keys are absent.
            if (removalPolygons != null && removalPolygons.Length > 0)
            {
                VarArray removalPolygonsArray = inputParameter["removalPolygons"].CreateArray(removalPolygons.Length);
                for (int i = 0; i < removalPolygons.Length; i++)
                {
                    removalPolygonsArray[i].Set(removalPolygons[i]);
                }
                inputParameter["isSimplifiedCutting"].Set(isSimplifiedCutting);
            }
            // Additional models from SetAdditionalModel take precedence; the array arguments are
            // used only when that list is empty.
            if (this.m_AdditionalModelParams.Count > 0)
            {
                VarArray additionalModelFileNamesArray = inputParameter["additionalModelFileNames"].CreateArray(this.m_AdditionalModelParams.Count);
                VarArray additionalModelPositionsArray = inputParameter["additionalModelPositions"].CreateArray(this.m_AdditionalModelParams.Count);
                VarArray additionalModelRotationsArray = inputParameter["additionalModelRotations"].CreateArray(this.m_AdditionalModelParams.Count);
                VarArray additionalModelScalesArray = inputParameter["additionalModelScales"].CreateArray(this.m_AdditionalModelParams.Count);
                VarArray additionalModelIsAbsHeights = inputParameter["additionalModelIsAbsHeights"].CreateArray(this.m_AdditionalModelParams.Count);
                for (int i = 0; i < this.m_AdditionalModelParams.Count; i++)
                {
                    additionalModelFileNamesArray[i].Set(this.m_AdditionalModelParams[i].fileName);
                    additionalModelPositionsArray[i].Set(this.m_AdditionalModelParams[i].position);
                    additionalModelRotationsArray[i].Set(this.m_AdditionalModelParams[i].rotation);
                    additionalModelScalesArray[i].Set(this.m_AdditionalModelParams[i].scale);
                    additionalModelIsAbsHeights[i].Set(this.m_AdditionalModelParams[i].isAbsHeight);
                }
            }
            else
            {
                // The array arguments are used only when all four are non-null, non-empty and
                // equal in length; otherwise no additional-model keys are sent. For example, 2
                // file names with 2 positions, 2 rotations and 1 scale send none.
                if (additionalModelFileNames != null && additionalModelPositions != null && additionalModelRotations != null
                    && additionalModelScales != null)
                {
                    int modelCount = additionalModelFileNames.Length;
                    if (modelCount > 0 && additionalModelPositions.Length == modelCount
                        && additionalModelRotations.Length == modelCount && additionalModelScales.Length == modelCount)
                    {
                        VarArray additionalModelFileNamesArray = inputParameter["additionalModelFileNames"].CreateArray(additionalModelFileNames.Length);
                        VarArray additionalModelPositionsArray = inputParameter["additionalModelPositions"].CreateArray(additionalModelPositions.Length);
                        VarArray additionalModelRotationsArray = inputParameter["additionalModelRotations"].CreateArray(additionalModelRotations.Length);
                        VarArray additionalModelScalesArray = inputParameter["additionalModelScales"].CreateArray(additionalModelScales.Length);
                        // On this path the absolute-height flags are always false, because the
                        // array arguments carry no such setting.
                        VarArray additionalModelIsAbsHeights = inputParameter["additionalModelIsAbsHeights"].CreateArray(additionalModelRotations.Length);
                        for (int i = 0; i < modelCount; i++)
                        {
                            additionalModelFileNamesArray[i].Set(additionalModelFileNames[i]);
                            additionalModelPositionsArray[i].Set(additionalModelPositions[i]);
                            additionalModelRotationsArray[i].Set(additionalModelRotations[i]);
                            additionalModelScalesArray[i].Set(additionalModelScales[i]);
                            additionalModelIsAbsHeights[i].Set(false);
                        }
                    }
                }
            }
            inputParameter["isUseDraco"].Set(isUseDraco);
            inputParameter["isEnableBufferNodes"].Set(isEnableBufferNodes);
            inputParameter["maxThreadCount"].Set(maxThreadCount);

            // CListen is created with the maker handle, and progress and completion for Create go
            // through the handlers passed to AsynCreate below.
            CListen listen = new CListen(m_hMaker);
            // The blob is serialized and marshalled only when this delegate is invoked, so it
            // reflects inputParameter as built above. The unmanaged copy lives only for the
            // duration of the native call.
            Func<bool> createDo = () =>
            {
                byte[] parameterBlob = inputParameter.ToBlob();
                IntPtr blob = Marshal.AllocHGlobal(((int)parameterBlob.Length));
                Marshal.Copy(parameterBlob, 0, blob, parameterBlob.Length);
                bool result = DefaultPhotogrammetryModelMaker_Create(this.m_hMaker, blob, parameterBlob.Length);
                Marshal.FreeHGlobal(blob);
                return result;
            };

            // The event fields are read at this point, so handlers subscribed after this call are
            // not passed to this job.
            CancellationTokenSource cts = listen.AsynCreate(layerName, createDo, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
            // Cancelling the caller's token cancels the source that AsynCreate returned.
            ct.Register(cts.Cancel);
            // Returns true once the job is handed off; the job's own success or failure arrives
            // through CreateLayerCompleted.
            return true;
        }

        /// <summary>
        /// 建立攝影測量模型圖層並切割，請提供輸入檔案路徑、輸出圖層名稱與輸出檔案資料夾。
        /// </summary>
        /// <param name="terrainDBFile">地形資料庫路徑</param>
        /// <param name="terrainName">地形圖層名稱</param>
        public bool CreateDatabaseCuttingFiles(string inputFilePath, string layerName, string outputFolderPath, IEnumerable<CuttingElementCollection> cuttingCollection,
            string terrainDBFile = "", string terrainName = "", int maxThreadCount = 0, bool isSimplifiedCutting = false)
        {
            // Packs the input file, layer name and output folder, plus one array of cutting
            // elements per collection, and runs the native cutting function on a BackgroundWorker.
            // It returns false without starting anything in three cases: a null or empty
            // collection list, any null or empty inner collection, or a previous cutting job that
            // is still busy.
            VarStruct inputParameter = new VarStruct();
            inputParameter["inputFileName"].Set(inputFilePath);
            inputParameter["layerName"].Set(layerName);
            inputParameter["outputPath"].Set(outputFolderPath);

            if (cuttingCollection == null)
                return false;
            // The enumerable is materialized once, so it is enumerated a single time and can be
            // indexed by position below.
            var cuttingCollections = cuttingCollection.ToArray();
            if (cuttingCollections.Length == 0)
                return false;

            // The nested arrays mirror the input. For two collections of 3 and 1 elements,
            // cuttingElementsList holds two arrays of sizes 3 and 1, and each entry is a struct
            // with polygon, mode, startHeight and endHeight.
            VarArray cuttingElementsListArray = inputParameter["cuttingElementsList"].CreateArray(cuttingCollections.Length);
            for (int i = 0; i < cuttingElementsListArray.GetSize(); i++)
            {
                var col = cuttingCollections[i];
                // Returning here discards everything built so far, so no partial job is started.
                if (col == null || col.Count == 0)
                    return false;
                VarArray cuttingElementsArray = cuttingElementsListArray[i].CreateArray(col.Count);
                for (int j = 0; j < cuttingElementsArray.GetSize(); j++)
                {
                    var cuttingElement = col[j];
                    VarStruct cuttingElementStruct = cuttingElementsArray[j].CreateStruct();
                    // Each single polygon is wrapped in a GeoPolygonSet. The mode is sent as its
                    // integer value: 0 for Keep, 1 for Remove.
                    cuttingElementStruct["polygon"].Set(new GeoPolygonSet(cuttingElement.Area));
                    cuttingElementStruct["mode"].Set((int)cuttingElement.Mode);
                    cuttingElementStruct["startHeight"].Set(cuttingElement.StartHeight);
                    cuttingElementStruct["endHeight"].Set(cuttingElement.EndHeight);
                }
            }

            inputParameter["isSimplifiedCutting"].Set(isSimplifiedCutting);
            inputParameter["terrainDBFileName"].Set(terrainDBFile);
            inputParameter["terrainLayerName"].Set(terrainName);
            inputParameter["maxThreadCount"].Set(maxThreadCount);
            // Cutting always uses export type 0, stored as a double as in Create.
            inputParameter["exportType"].Set(0d);

            // Bundles the blob, this maker and the native cutting function, so CreateLayer can run
            // any native job that has this signature.
            CreateLayerParameter createLayerParameter = new CreateLayerParameter
            {
                LayerName = layerName,
                ParameterBlob = inputParameter.ToBlob(),
                Maker = this,
                Function = DefaultPhotogrammetryModelMaker_CreateCutting
            };
            // A fresh worker is built for each job with progress reporting and cancellation
            // enabled, since CreateLayer relies on both. The old worker is replaced only when it
            // is idle.
            if (this.m_BackgroundWorker == null || !this.m_BackgroundWorker.IsBusy)
            {
                this.m_BackgroundWorker = new BackgroundWorker();
                this.m_BackgroundWorker.WorkerReportsProgress = true;
                this.m_BackgroundWorker.WorkerSupportsCancellation = true;
                this.m_BackgroundWorker.DoWork += new DoWorkEventHandler(this.CreateLayer);
                this.m_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(this.OnProgressChanged);
                this.m_BackgroundWorker.RunWorkerAsync(createLayerParameter);
                return true;
            }
            return false;
        }

        /// <summary>
        /// One cutting region: a polygon, whether it is kept or removed, and a height range. The
        /// defaults are Keep with both heights 0.
        /// </summary>
        public class CuttingElement
        {
            /// <summary>
            /// Sent to the native side as its integer value.
            /// </summary>
            public enum CuttingMode
            {
                Keep = 0,
                Remove = 1,
            }

            /// <summary>
            /// 切割範圍
            /// </summary>
            public GeoPolygon Area;
            public CuttingMode Mode;
            public double StartHeight;
            public double EndHeight;
            public CuttingElement()
            {
                Mode = CuttingMode.Keep;
                StartHeight = 0;
                EndHeight = 0;
            }
        }

        /// <summary>
        /// List type holding one group of cutting elements; each group becomes one inner array in
        /// CreateDatabaseCuttingFiles.
        /// </summary>
        public class CuttingElementCollection : List<CuttingElement>
        {
            public CuttingElementCollection() : base()
            {
            }

            public CuttingElementCollection(int capacity) : base(capacity)
            {
            }

            public CuttingElementCollection(IEnumerable<CuttingElement> collection) : base(collection)
            {
            }
        }

        /// <summary>
        /// Converts a jagged array into collections and forwards to the enumerable overload. A null
        /// outer array becomes a null list and a null inner array becomes a null entry; that
        /// overload answers both with false.
        /// </summary>
        [Obsolete("此版本已棄用，請改用其他多載成員。")]
        public bool CreateDatabaseCuttingFiles(string inputFilePath, string layerName, string outputFolderPath, CuttingElement[][] cuttingElementsList,
            string terrainDBFile = "", string terrainName = "", int maxThreadCount = 0, bool isSimplifiedCutting = false)
        {
            List<CuttingElementCollection> cuttingElementCollections = null;
            if (cuttingElementsList != null)
            {
                cuttingElementCollections = new List<CuttingElementCollection>();
                foreach (var col in cuttingElementsList)
                {
                    CuttingElementCollection cuttingElementCollection = null;
                    if (col != null)
                    {
                        cuttingElementCollection = new CuttingElementCollection(col);
                    }
                    cuttingElementCollections.Add(cuttingElementCollection);
                }
            }
            return CreateDatabaseCuttingFiles(inputFilePath, layerName, outputFolderPath, cuttingElementCollections,
                terrainDBFile, terrainName, maxThreadCount, isSimplifiedCutting);
        }

        /// <summary>
        /// 組合攝影測量模型圖層，請提供欲組合的檔案列表以及輸出檔路徑。
        /// </summary>
        public bool CombineDatabaseFiles(List<string> filePathList, List<string> layerNameList, string outputDBPath, string layerName, string terrainDBPath = "", string terrainLayerName = "", int maxThreadCount = 0,
            CancellationToken ct = default)
        {
            // Packs the input database paths, one layer name per path, the output database and
            // layer, the terrain settings and a thread limit, then runs the native combine through
            // CListen. Returns false only when no file path is given. Otherwise it returns true
            // once the job is scheduled, and the outcome is reported through CreateLayerCompleted.
            var inputParameter = new VarStruct();
            inputParameter["exportType"].Set(0d);
            if (filePathList == null || filePathList.Count <= 0)
                return false;
            VarArray inputFileNamesArray = inputParameter["FilePathList"].CreateArray(filePathList.Count);
            for (int i = 0; i < filePathList.Count; i++)
            {
                inputFileNamesArray[i].Set(filePathList[i]);
            }
            if (layerNameList == null)
                layerNameList = new List<string>();
            // Missing layer names are filled with "PhotogrammetryModel", and when a list is passed
            // this happens in the caller's list itself. For 3 paths and names ["A"], the list
            // becomes ["A", "PhotogrammetryModel", "PhotogrammetryModel"]. Names beyond the path
            // count are ignored.
            while (layerNameList.Count < filePathList.Count)
            {
                layerNameList.Add("PhotogrammetryModel");
            }
            VarArray layerNameListArray = inputParameter["LayerNameList"].CreateArray(filePathList.Count);
            for (int i = 0; i < filePathList.Count; i++)
            {
                layerNameListArray[i].Set(layerNameList[i]);
            }
            inputParameter["databaseFileName"].Set(outputDBPath);
            inputParameter["layerName"].Set(layerName);
            inputParameter["terrainDBFileName"].Set(terrainDBPath);
            inputParameter["terrainLayerName"].Set(terrainLayerName);
            inputParameter["maxThreadCount"].Set(maxThreadCount);

            // Unlike the other jobs, this CListen is created without the maker handle. Its handle
            // is passed to the native side as a string under "listen".
            CListen listen = new CListen();
            inputParameter["listen"].Set(listen.m_Handle.ToString());
            Func<bool> createDo = () =>
            {
                byte[] parameterBlob = inputParameter.ToBlob();
                IntPtr blob = Marshal.AllocHGlobal(((int)parameterBlob.Length));
                Marshal.Copy(parameterBlob, 0, blob, parameterBlob.Length);
                bool result = DefaultPhotogrammetryModelMaker_CombineDatabaseFiles(this.m_hMaker, blob, parameterBlob.Length);
                Marshal.FreeHGlobal(blob);
                return result;
            };

            // As in Create, the handlers are captured at this point, and the caller's token
            // cancels the returned source.
            CancellationTokenSource cts = listen.AsynCreate(layerName, createDo, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
            ct.Register(cts.Cancel);
            return true;
        }

        /// <summary>
        /// 後製產生遮罩圖層
        /// </summary>
        public bool ProduceMaskLayer(ProduceMask_Param param,
            CancellationToken ct = default)
        {
            // The parameters come from param.ToVarStruct, so param must not be null. The layer
            // name it carries is also the name passed to AsynCreate.
            VarStruct inputParameter = param.ToVarStruct();
            
            CListen listen = new CListen(m_hMaker);
            Func<bool> createDo = () =>
            {
                byte[] parameterBlob = inputParameter.ToBlob();
                IntPtr blob = Marshal.AllocHGlobal(((int)parameterBlob.Length));
                Marshal.Copy(parameterBlob, 0, blob, parameterBlob.Length);
                bool result = DefaultPhotogrammetryModelMaker_ProduceMaskLayer(this.m_hMaker, blob, parameterBlob.Length);
                Marshal.FreeHGlobal(blob);
                return result;
            };

            CancellationTokenSource cts = listen.AsynCreate(param.LayerName, createDo, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
            ct.Register(cts.Cancel);
            return true;
        }

        /// <summary>
        /// Parameters for producing a mask on an existing layer file. MaskParam starts with offset
        /// 0 and sampling cell size 1; MaxThread and IsEllipsoid start at 0 and false unless set.
        /// </summary>
        public class ProduceMask_Param
        {
            /// <summary>
            /// 輸出的圖層所在檔案
            /// </summary>
            public string DatabaseFileName;

            /// <summary>
            /// 遮罩圖層名稱
            /// </summary>
            public string LayerName;
            public bool IsEllipsoid;
            public int MaxThread;
            public MaskParam MaskParam = new MaskParam();
            public ProduceMask_Param(string databaseFileName, string layerName)
            {
                this.DatabaseFileName = databaseFileName;
                this.LayerName = layerName;
            }

            /// <summary>
            /// The key names differ from those Create uses for the same settings; for example,
            /// mask_offsetting replaces maskLayerOffsetting.
            /// </summary>
            public VarStruct ToVarStruct()
            {
                VarStruct inputParameter = new VarStruct();
                inputParameter["databaseFileName"].Set(this.DatabaseFileName);
                inputParameter["layerName"].Set(this.LayerName);
                inputParameter["mask_offsetting"].Set(this.MaskParam.MaskLayerOffsetting);
                inputParameter["mask_samplingCellSize"].Set(this.MaskParam.SamplingCellSize);
                inputParameter["isEllipsoid"].Set(this.IsEllipsoid);
                inputParameter["maxThread"].Set(this.MaxThread);
                return inputParameter;
            }
        }

        /// <summary>
        /// Result of IsAcrossOptionEnabled, built in its completion callback.
        /// </summary>
        public class IsAcrossResult
        {
            /// <summary>是否訊息產出成功。如果為false，則 <see cref="ErrorMsg"/>為產出訊息失敗原因。</summary>
            public bool IsSuccess;
            /// <summary>是否有使用Across功能。</summary>
            public bool IsAcrossEnabled;
            /// <summary>產出訊息失敗原因。</summary>
            public string ErrorMsg;
        }

        /// <summary>
        /// Runs the native across-option check through CListen and returns a task that completes
        /// when the completion handler passed to AsynCreate is called. The native function's
        /// boolean result is read as whether the option is enabled, and an empty error message
        /// marks success.
        /// </summary>
        public Task<IsAcrossResult> IsAcrossOptionEnabled(string inputFilePath,
            CancellationToken ct = default)
        {
            VarStruct param = new VarStruct();
            param["inputFilePath"].Set(inputFilePath);

            CListen listen = new CListen(m_hMaker);
            Func<bool> createDo = () =>
            {
                byte[] parameterBlob = param.ToBlob();
                IntPtr blob = Marshal.AllocHGlobal(parameterBlob.Length);
                Marshal.Copy(parameterBlob, 0, blob, parameterBlob.Length);
                bool result = DefaultPhotogrammetryModelMaker_IsAcrossOptionEnabled(this.m_hMaker, blob, parameterBlob.Length);
                Marshal.FreeHGlobal(blob);
                return result;
            };

            // The completion source turns the callback into a task; SetResult is called from the
            // completion handler.
            var tcs = new TaskCompletionSource<IsAcrossResult>();
            // AsynCreate and the token registration run on a thread-pool thread, so this method
            // returns the task without waiting for them.
            Task.Run(() => 
            {
                CancellationTokenSource cts = listen.AsynCreate("", createDo, ProgressPercentChanged, ProgressMessageChanged, (layerName, result, errorMessage) =>
                {
                    IsAcrossResult res = new IsAcrossResult();
                    // An empty error message means success, and the native result becomes
                    // IsAcrossEnabled. Any other message leaves IsSuccess and IsAcrossEnabled
                    // false and stores the message.
                    if (errorMessage == "")
                    {
                        res.IsSuccess = true;
                        res.IsAcrossEnabled = result;
                    }
                    else
                    {
                        res.ErrorMsg = errorMessage;
                    }
                    tcs.SetResult(res);
                });
                // Registered inside the task body, after AsynCreate has returned its source.
                ct.Register(cts.Cancel);
            });

            return tcs.Task;
        }

        /// <summary>
        /// One extra model to merge during Create: its file, position, rotation, scale, and whether
        /// its height is absolute. The defaults are an empty file name, new GeoPoint values and a
        /// relative height.
        /// </summary>
        public class AdditionalModelParam
        {
            public string fileName;
            public GeoPoint position;
            public GeoPoint rotation;
            public GeoPoint scale;
            public bool isAbsHeight;
            public AdditionalModelParam()
            {
                fileName = "";
                position = new GeoPoint();
                rotation = new GeoPoint();
                scale = new GeoPoint();
                isAbsHeight = false;
            }
        }

        /// <summary>
        /// 設定附加模型，必須先呼叫此函式設定各模型屬性後，再進行製作攝影測量模型。
        /// </summary>
        public void SetAdditionalModel(AdditionalModelParam param)
        {
            // Appends to the list that Create reads; adding the same object twice adds it twice.
            // Entries must be added before Create to be included.
            this.m_AdditionalModelParams.Add(param);
        }

        /// <summary>
        /// Mask settings used by Create and by ProduceMask_Param. The sampling cell size defaults
        /// to 1 and the offset to 0.
        /// </summary>
        public class MaskParam
        {
            public double MaskLayerOffsetting;

            public double SamplingCellSize = 1;
        }

        /// <summary>
        /// 設定遮罩參數。
        /// </summary>
        public void SetMaskParam(MaskParam param)
        {
            // Stores the reference itself, so later changes to the same object are seen by later
            // Create calls. Passing null makes Create use its mask arguments again.
            this.m_MaskParam = param;
        }

        /// <summary>
        /// The out value starts at 0 and is passed by reference for the native side to fill.
        /// </summary>
        internal bool GetProgressPercent(out double percent)
        {
            percent = 0;
            return DefaultPhotogrammetryModelMaker_GetProgressPercent(this.m_hMaker, ref percent);
        }

        /// <summary>
        /// Copies the native message buffer into managed bytes, decodes them with Encoding.Default,
        /// and frees the buffer. Returns true whenever the native call succeeds, even with zero
        /// length; in that case the message is empty, and the buffer is still freed.
        /// </summary>
        internal bool GetProgressMessage(out string message)
        {
            message = "";
            IntPtr data;
            int length = 0;
            if (DefaultPhotogrammetryModelMaker_GetProgressMessage(this.m_hMaker, out data, ref length))
            {
                if (length > 0)
                {
                    byte[] mydata = new byte[length];
                    Marshal.Copy(data, mydata, 0, length);
                    message = Encoding.Default.GetString(mydata, 0, length);
                }
                Utility.FreeMem(data);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same copy, decode and free steps as GetProgressMessage, applied to the native error
        /// message. The message stays empty when the call fails or returns no bytes.
        /// </summary>
        internal bool GetErrorMessage(out string errorMessage)
        {
            errorMessage = "";
            IntPtr data;
            int length = 0;
            if (DefaultPhotogrammetryModelMaker_GetErrorMessage(this.m_hMaker, out data, ref length))
            {
                if (length > 0)
                {
                    byte[] mydata = new byte[length];
                    Marshal.Copy(data, mydata, 0, length);
                    errorMessage = Encoding.Default.GetString(mydata, 0, length);
                }
                Utility.FreeMem(data);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Payload of the completed report, carried in UserState from CreateLayer to
        /// OnProgressChanged.
        /// </summary>
        private struct CompletedInformation
        {
            public string LayerName;
            public bool IsSuccess;
            public string ErrorMessage;
        }

        /// <summary>
        /// Argument passed to RunWorkerAsync and unpacked by CreateLayer. Function is the native
        /// entry point that is called with the handle, the blob pointer and the blob length.
        /// </summary>
        private struct CreateLayerParameter
        {
            public byte[] ParameterBlob;
            public CPhotogrammetryModelMaker Maker;
            public string LayerName;
            public Func<ulong, IntPtr, int, bool> Function;
        }
    }
}
