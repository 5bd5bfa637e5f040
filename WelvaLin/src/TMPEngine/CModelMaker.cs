using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// <para> en: Creates a layer of model type in a tmp file.</para>
    /// <para> 中: 將模型資料存為 tmp 檔中的一個圖層。</para>
    /// </summary>
    public class CModelMaker:IDisposable
    {
        /// <summary>
        /// Each entry point takes the 64-bit handle returned by DefaultModelMaker_New for this
        /// instance.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 DefaultModelMaker_New();
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultModelMaker_Free(UInt64 hFile);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultModelMaker_Create(UInt64 hFile, IntPtr paramData, Int32 paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultModelMaker_NewEntity(UInt64 hFile, IntPtr paramData, Int32 paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool DefaultModelMaker_EndNewEntity(UInt64 hFile);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void DefaultModelMaker_AbortNewEntity(UInt64 hFile);

        /// <summary>
        /// Native handle owned by this instance. It is released once through Dispose(bool), either
        /// explicitly or from the finalizer.
        /// </summary>
        internal UInt64 m_hMaker;
        /// <summary>
        /// This stays empty until a Create call succeeds. EndNewEntity refuses to start while it is
        /// empty.
        /// </summary>
        private string m_LayerName = "";
        /// <summary>
        /// This is the token saved from the last successful Create. EndNewEntity checks it and
        /// registers with it.
        /// </summary>
        private CancellationToken m_Ct;

        // model 進度 事件
        public event PercentEventHandler ProgressPercentChanged;
        // model 訊息 事件
        public event MessageEventHandler ProgressMessageChanged;
        // 建立完成 事件
        [Obsolete("棄用，請於呼叫Create時直接取得初始化結果。")]
        public event CompleteEventHandler CreateLayerCompleted;
        // 建立模型 事件
        public event CompleteEventHandler EndNewEntityCompleted;

        /// <summary>
        /// <para> en: Constructor</para>
        /// <para> 中: 建構</para>
        /// </summary>
        public CModelMaker()
        {
            Utility.LoadProductLibraryDlls();
            m_hMaker = DefaultModelMaker_New();
        }
        /// <summary>
        /// <para> en: Destructor</para>
        /// <para> 中: 解構</para>
        /// </summary>
        ~CModelMaker()
        {
            // The finalizer also frees the native handle, guarded by disposedValue so that the
            // handle is freed only once.
            Dispose(false);
        }

        #region IDisposable Support
        /// <summary>
        /// This flag keeps DefaultModelMaker_Free from running twice when both Dispose and the
        /// finalizer run.
        /// </summary>
        private bool disposedValue = false; // 偵測多餘的呼叫

        /// <summary>
        /// The disposing flag is ignored. Both paths release only the native handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                DefaultModelMaker_Free(m_hMaker);
                disposedValue = true;
            }
        }
        
        /// <summary>
        /// The interface is implemented explicitly, so callers must cast to IDisposable to dispose.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        /// <summary>
        /// <para> en: Create a model layer and inserts into a tmp file
        /// <br>Model param and sources will be filed to return directly if model's twf file not exist.</br></para>
        /// <para> 中: 建立一個模型圖層，並插入到 tmp 文件中
        /// <br>如果模型的 twt 文件不存在，將會直接返回模型和來源失敗。</br></para>
        /// </summary>
        /// <param name="param"> en: Create parameters
        /// <para> 中: 建立參數</para></param>
        /// <param name="ct"> en: The optional cancellation token that can be used to cancel the operation before it completes.
        /// <para> 中: 可以用來在操作完成之前取消操作的可選取消令牌。</para></param>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public bool Create(MODEL_CREATE_PARAM param, CancellationToken ct = default)
        {
            // Saved state is reset first, so a failed Create leaves EndNewEntity disabled even if
            // an earlier Create succeeded.
            m_LayerName = "";
            m_Ct = new CancellationToken();
           
            if (param == null)
                return false;
            // SetDefault replaces null field lists with empty arrays. ToVarStruct reads their
            // Length and would otherwise throw.
            param.SetDefault();
            VarStruct vs = param.ToVarStruct();
            // A null result means a field type has no engine code. Nothing is sent to the engine
            // in that case.
            if (vs == null)
                return false;
            byte[] blob = vs.ToBlob();
            // Unmanaged memory is held only for the synchronous native call.
            IntPtr pData = Marshal.AllocHGlobal(blob.Length);
            Marshal.Copy(blob, 0, pData, blob.Length);
            bool rtn = DefaultModelMaker_Create(m_hMaker, pData, blob.Length);
            Marshal.FreeHGlobal(pData);

            //save param info
            if (rtn)
            {
                // The name and token are stored only when the engine accepts the layer. They are
                // the precondition for EndNewEntity.
                m_LayerName = param.LayerName;
                m_Ct = ct;
            }

            // The obsolete event still fires synchronously with the same result this method
            // returns.
            CreateLayerCompleted?.Invoke(param.LayerName, rtn, rtn ? "" : "internal error");

            return rtn;
        }

        /// <summary>
        /// <para> en: Create a model layer and inserts into a tmp file
        /// <br>Model param and sources will be filed to return directly if model's twf file not exist.</br></para>
        /// <para> 中: 建立一個模型圖層，並插入到 tmp 文件中
        /// <br>如果模型的 twt 文件不存在，將會直接返回模型和來源失敗。</br></para>
        /// </summary>
        /// <param name="layerName"> en: New layer name.
        /// <para> 中: 新圖層名稱</para></param>
        /// <param name="dbPath"> en: Layer db file path, it must have .tmp extension.
        /// <para> 中: 圖層的 db 檔路徑，它必須具有 .tmp 副檔名</para></param>
        /// <param name="terrainName"> en: Name of Terrain to query elevation.
        /// <para> 中: 地形名稱</para></param>
        /// <param name="terrainDBFile"> en: Terrain db file path.
        /// <para> 中: 地形 db 檔路徑</para></param>
        /// <param name="exportType"> en: Export type.
        /// <para> 中: 輸出格式</para></param>
        /// <param name="fieldNames"> en: Names of custom fields.
        /// <para> 中: 自訂欄位的名稱</para></param>
        /// <param name="fieldTypes"> en: Types of custom fields.
        /// <para> 中: 自訂欄位的類型</para></param>
        /// <param name="isBim"> en: Is it be a BIM model with attributes.
        /// <para> 中: 它是一個帶有屬性的 BIM 模型嗎</para></param>
        /// <param name="attrDBPath"> en: Attribute db file path.
        /// <para> 中: 屬性 db 檔路徑</para></param>
        /// <param name="isGenerateCollisionLayer"> en: Is it generate collision layer?
        /// <para> 中: 是否產生碰撞圖層</para></param>
        /// <param name="infoDBPath"> en: Information db file path.
        /// <para> 中: 訊息 db 檔路徑</para></param>
        /// <param name="diameter"> en: Diameter of model.
        /// <para> 中: 模型直徑</para></param>
        /// <param name="isUseDraco"> en: Is it enabled Draco compressing?
        /// <para> 中: 是否啟用Draco壓縮</para></param>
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
            string dbPath,
            string terrainName,
            string terrainDBFile,
            EXPORT_TYPE exportType = EXPORT_TYPE.LET_DB,
            string[] fieldNames = null,
            FIELD_TYPE[] fieldTypes = null,
            bool isBim = false,
            string attrDBPath = "",
            bool isGenerateCollisionLayer = false,
            string infoDBPath = "",
            double diameter = 0,
            bool isUseDraco = false,
            CancellationToken ct = default)
        {
            // This overload copies each argument into MODEL_CREATE_PARAM and defers to
            // Create(param).
            MODEL_CREATE_PARAM param = new MODEL_CREATE_PARAM();
            param.LayerName = layerName;
            param.DbPath = dbPath;
            param.TerrainName = terrainName;
            param.TerrainDBFile = terrainDBFile;
            param.ExportType = exportType;
            param.FieldNames = fieldNames;
            param.FieldTypes = fieldTypes;
            param.IsBIM = isBim;
            param.AttrDBPath = attrDBPath;
            param.IsGenerateCollisionLayer = isGenerateCollisionLayer;
            param.InfoDBPath = infoDBPath;
            param.Diameter = diameter;
            param.IsUseDraco = isUseDraco;
            return Create(param, ct);
        }

        /// <summary>
        /// <para> en: New model entity into model layer.</para>
        /// <para> 中: 加入模型實體到模型圖層。</para>
        /// </summary>
        /// <param name="source"> en: File path of model
        /// <para> 中: 模型路徑</para></param>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public bool NewEntity(MODEL_SRC source)
        {
            // A null struct means an unknown SourceType, and the entity is rejected without a
            // native call.
            VarStruct vs = source.ToVarStruct();
            if (vs == null)
                return false;

            // The blob lives in unmanaged memory only while the synchronous native call runs.
            byte[] blob = vs.ToBlob();
            IntPtr pData = Marshal.AllocHGlobal(blob.Length);
            Marshal.Copy(blob, 0, pData, blob.Length);
            bool rtn = DefaultModelMaker_NewEntity(m_hMaker, pData, blob.Length);
            Marshal.FreeHGlobal(pData);
            return rtn;
        }

        /// <summary>
        /// <para> en: Start model making.</para>
        /// <para> 中: 開始製作。</para>
        /// </summary>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public bool EndNewEntity()
        {
            // Requires an earlier successful Create on this instance, because that is what sets
            // m_LayerName.
            if (string.IsNullOrEmpty(m_LayerName))
                return false;
            // A token cancelled before the build starts returns false, and no listener is started.
            if (m_Ct.IsCancellationRequested)
                return false;

            // The build runs asynchronously through the listener. The result arrives through
            // EndNewEntityCompleted, and true here only means it started.
            CListen listen = new CListen(m_hMaker);
            Func<bool> func = () =>
            {
                return DefaultModelMaker_EndNewEntity(m_hMaker);
            };

            var cts = listen.AsynCreate(m_LayerName, func, ProgressPercentChanged, ProgressMessageChanged, EndNewEntityCompleted);
            // Cancelling the token saved by Create also cancels this build.
            m_Ct.Register(cts.Cancel);
            return true;
        }

        /// <summary>
        /// <para> en: Abort models making.</para>
        /// <para> 中: 取消製作模型。</para>
        /// </summary>
        public void AbortNewEntity()
        {
            // Forwards the abort directly to the engine, whatever state this instance is in.
            DefaultModelMaker_AbortNewEntity(m_hMaker);
        }

        /// <summary>
        /// <para> en: Create 3D model layer and inserted into a tmp file
        /// <br>Model param and sources will be filed to return directly if model's twf file not exist.</br></para>
        /// <para> 中: 建立 3D 模型圖層，並插入到 tmp 文件中
        /// <br>如果模型的 twt 文件不存在，將會直接返回模型和來源失敗。</br></para>
        /// </summary>
        /// <param name="param"> en: Create parameters
        /// <para> 中: 建立參數</para></param>
        /// <param name="sources"> en: ModelPath with type and other source data
        /// <para> 中: ModelPath 具有類型和其他來源數據</para></param>
        /// <param name="progressEventHandler"> en: progress event handler.
        /// <para> 中: progress事件的委派。</para></param>
        /// <return> en:
        /// <para>true: Success</para>
        /// <para>false: Failure</para>
        /// <para> 中:</para>
        /// <para>true: 成功</para>
        /// <para>false: 失敗</para>
        /// </return>
        public static Task<Result<string>> CreateModel(MODEL_CREATE_PARAM param, List<MODEL_SRC> sources, ProgressEventHandler progressEventHandler = null)
        {
            // The libraries must be loaded before the static path creates its own maker.
            Utility.LoadProductLibraryDlls();
            var Completion = new TaskCompletionSource<Result<string>>();

            //put data into struct
            var maker = new CModelMaker();

            CListen listen = new CListen(maker.m_hMaker);
            // Creation, entity adding and the build all run on the listener's thread. Any false
            // result ends the whole operation.
            Func<bool> func = () =>
            {
                if (param == null)
                    return false;
                //建立輸出
                if (!maker.Create(param))
                    return false;
                //加入模型
                int i = 0;
                foreach (MODEL_SRC source in sources)
                {
                    // Cancellation is checked on the 1st, 1001st, 2001st source and so on, to keep
                    // checks cheap on large lists. A null progressEventHandler means there is no
                    // token to check.
                    if((i++%1000== 0) && progressEventHandler != null && progressEventHandler.CancellationToken.IsCancellationRequested)
                        return false;
                    // A null source aborts the entire batch instead of skipping it.
                    if (source == null)
                        return false;
                    if (!maker.NewEntity(source))
                        return false;
                }
                        
                // This last check covers sources added after the final periodic check.
                if (progressEventHandler != null && progressEventHandler.CancellationToken.IsCancellationRequested)
                    return false;
                //開始輸出
                if (!DefaultModelMaker_EndNewEntity(maker.m_hMaker))
                    return false;
                return true;
            };

            // Percent and message callbacks are optional inside the handler, and the handler
            // itself may be null.
            var cts = listen.AsynDo(func, (percent=> progressEventHandler?.onPercentChanged?.Invoke(percent)), (message=> progressEventHandler?.onMessageChanged?.Invoke(message)), (isSuccess, errorMessage) =>
            {
                // The native handle is released once the work has finished, before the task's
                // result is set.
                maker.Dispose(false);
                Completion.SetResult(Result<string>.New(isSuccess, errorMessage));
            });
            // Outside cancellation stops the listener through its own token source.
            if (progressEventHandler != null)
                progressEventHandler.CancellationToken.Register(cts.Cancel);
            return Completion.Task;
        }

        /// <summary>
        /// <para>en: Class for parameters for create model with multiple models.</para>
        /// <para>中: 使用多個模型創建模型的參數類。</para>
        /// </summary>
        public class MODEL_CREATE_PARAM
        {
            /// <summary>
            /// <para>en: Gets or Sets the model layer name.</para>
            /// <para>中: 獲取或設置模型圖層名稱。</para>
            /// </summary>
            public string LayerName;

            /// <summary>
            /// <para>en: Gets or Sets the file path for model layer save.</para>
            /// <para>中: 獲取或設置用於保存模型圖層的文件路徑。</para>
            /// </summary>
            public string DbPath;

            /// <summary>
            /// <para>en: Gets or Sets the name of the terrain layer that uses to calculate models' altitude.</para>
            /// <para>中: 獲取或設置用於計算模型高度的地形圖層的名稱。</para>
            /// </summary>
            public string TerrainName;

            /// <summary>
            /// <para>en: Gets or Sets the file path that contain the terrain layer.</para>
            /// <para>中: 獲取或設置包含地形圖層的文件路徑。</para>
            /// </summary>
            public string TerrainDBFile;

            /// <summary>
            /// <para>en: Gets or Sets how to export the model(s).</para>
            /// <para>中: 獲取或設置如何導出模型。</para>
            /// </summary>
            public EXPORT_TYPE ExportType;

            /// <summary>
            /// <para>en: Gets or Sets the names of custom attributes.</para>
            /// <para>中: 獲取或設置自定義屬性的名稱。</para>
            /// </summary>
            public string[] FieldNames;

            /// <summary>
            /// <para>en: Gets or Sets the data types for custom attributes.</para>
            /// <para>中: 獲取或設置自定義屬性的數據類型。</para>
            /// </summary>
            public FIELD_TYPE[] FieldTypes;

            /// <summary>
            /// <para>en: Gets or Sets whether it is a 'BIM' model.</para>
            /// <para>中: 獲取或設置它是否是 'BIM' 模型。</para>
            /// </summary>
            public bool IsBIM;

            /// <summary>
            /// <para>en: Gets or Sets the file path for attributes save.</para>
            /// <para>中: 獲取或設置用於屬性保存的文件路徑。</para>
            /// </summary>
            public string AttrDBPath;

            /// <summary>
            /// <para>en: Gets or Sets whether use additional collision layer.</para>
            /// <para>中: 獲取或設置是否使用額外的碰撞圖層。</para>
            /// </summary>
            public bool IsGenerateCollisionLayer;

            /// <summary>
            /// <para>en: Gets or Sets the file path for extra information save.</para>
            /// <para>中: 獲取或設置用於額外信息保存的文件路徑。</para>
            /// </summary>
            public string InfoDBPath;

            /// <summary>
            /// <para>en: Gets or Sets the diameter of models.</para>
            /// <para>中: 獲取或設置模型的直徑。</para>
            /// </summary>
            public double Diameter;

            /// <summary>
            /// <para>en: Gets or Sets whether the model is editable.</para>
            /// <para>中: 獲取或設置模型是否可編輯。</para>
            /// </summary>
            public bool IsEditable = false;

            /// <summary>
            /// <para>en: Gets or Sets whether use Draco to compress.</para>
            /// <para>中: 獲取或設置是否使用 Draco 進行壓縮。</para>
            /// </summary>
            public bool IsUseDraco = false;

            /// <summary>
            /// <para> en: Auto split texture
            /// <br>The default value is true. If the texture size exceeds 6144 or the air resource is too small, it will automatically force split</br></para>
            /// <para> 中: 自動貼圖拆分
            /// <br>默認值為 true。如果紋理大小超過 6144 或空氣資源太小，它將自動強制拆分</br></para>
            /// </summary>
            public bool AutoSplitTexture;

            /// <summary>
            /// <para> en: Default constructor
            /// <br>Use ExportType: LET_DB</br></para>
            /// <para> 中: 默認構造函數
            /// <br>使用 ExportType: LET_DB</br></para>
            /// </summary>
            public MODEL_CREATE_PARAM() : this(EXPORT_TYPE.LET_DB)
            {
                // Chaining to the other constructor already sets these values, so this assigns
                // them a second time and fixes ExportType at LET_DB.
                LayerName = "";
                DbPath = "";
                TerrainName = "";
                TerrainDBFile = "";
                FieldNames = null;
                FieldTypes = null;
                IsBIM = false;
                AttrDBPath = "";
                IsGenerateCollisionLayer = false;
                InfoDBPath = "";
                Diameter = 0.0;
                IsEditable = false;
                IsUseDraco = false;
                AutoSplitTexture = true;
            }

            /// <summary>
            /// <para> en: User defined constructor
            /// <br>Use user defined ExportType</br></para>
            /// <para> 中: 用戶定義的構造函數
            /// <br>使用用戶定義的 ExportType</br></para>
            /// </summary>
            /// <param name="exportType">
            ///<para>en: The file type to export.</para>
            ///<para>中: 導出的文件類型。</para>
            /// </param>
            public MODEL_CREATE_PARAM(EXPORT_TYPE exportType)
            {
                LayerName = "";
                DbPath = "";
                TerrainName = "";
                TerrainDBFile = "";
                ExportType = exportType;
                FieldNames = null;
                FieldTypes = null;
                IsBIM = false;
                AttrDBPath = "";
                IsGenerateCollisionLayer = false;
                InfoDBPath = "";
                Diameter = 0.0;
                IsEditable = false;
                IsUseDraco = false;
                AutoSplitTexture = true;
            }

            /// <summary>
            /// Null field lists become empty arrays, so that serialization can read their Length.
            /// </summary>
            internal void SetDefault()
            {
                if (FieldNames == null)
                    FieldNames = new string[0];
                if (FieldTypes == null)
                    FieldTypes = new FIELD_TYPE[0];
            }

            /// <summary>
            /// Returns null if any field type has no engine code. Callers treat null as failure.
            /// </summary>
            internal VarStruct ToVarStruct()
            {
                VarStruct vs = new VarStruct();
                vs["DBPath"].Set(this.DbPath);
                vs["LayerName"].Set(this.LayerName);
                vs["TerrainDBFile"].Set(this.TerrainDBFile);
                vs["TerrainName"].Set(this.TerrainName);
                vs["ExportType"].Set((int)(this.ExportType));
                vs["Editable"].Set(this.IsEditable);
                vs["IsUseDraco"].Set(this.IsUseDraco);
                vs["AutoSplitTexture"].Set(this.AutoSplitTexture);
                // Names and types are written as separate arrays. The engine presumably pairs them
                // by index, so both should have the same length.
                VarArray varArray = vs["FieldNames"].CreateArray(this.FieldNames.Length);
                for (int i = 0; i < this.FieldNames.Length; ++i)
                    varArray[i].Set(this.FieldNames[i]);
                varArray = vs["FieldTypes"].CreateArray(this.FieldTypes.Length);
                for (int i = 0; i < this.FieldTypes.Length; ++i)
                {
                    // Types are sent as fixed engine codes: INTEGER is 0, DOUBLE is 1 and STRING
                    // is 2.
                    switch (this.FieldTypes[i])
                    {
                        case FIELD_TYPE.INTEGER:
                            varArray[i].Set(0);
                            break;
                        case FIELD_TYPE.DOUBLE:
                            varArray[i].Set(1);
                            break;
                        case FIELD_TYPE.STRING:
                            varArray[i].Set(2);
                            break;
                        default:
                            return null;
                    }
                }
                vs["IsBIM"].Set(this.IsBIM);
                // The BIM-only settings are sent only when IsBIM is true. Otherwise AttrDBPath,
                // collision, InfoDBPath and Diameter are left out of the blob.
                if (this.IsBIM)
                {
                    vs["AttrDBPath"].Set(this.AttrDBPath);
                    vs["IsGenerateCollisionLayer"].Set(this.IsGenerateCollisionLayer);
                    vs["InfoDBPath"].Set(this.InfoDBPath);
                    vs["Diameter"].Set(this.Diameter);
                }
                return vs;
            }
        }
    }
}
