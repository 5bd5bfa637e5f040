/*
 * Converts a scene layer in a file database into OGC I3S or OGC 3D Tiles output through the native
 * scene generator. Every public overload fixes the createType text and calls CreateOGCLayer.
 * CreateOGCLayer packs the arguments, the billboard mode as text and a fresh CListen handle into a
 * VarStruct, then wraps serialization and the native call in a Func<bool>. It hands that Func with
 * this object's events to CListen.AsynCreate, and the returned CancellationTokenSource comes from
 * that call.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class CSceneMaker
    {
        /// <summary>
        /// The current delegates of these events are read when CreateOGCLayer runs and passed to
        /// the listener, so subscriptions made afterwards do not reach a run already started.
        /// </summary>
        public event PercentEventHandler ProgressPercentChanged;
        public event MessageEventHandler ProgressMessageChanged;
        public event CompleteEventHandler CreateLayerCompleted;

        /// <summary>
        /// The numeric values are explicit, but CreateOGCLayer sends the mode to the native side as
        /// its name text, not its number.
        /// </summary>
        public enum CombineBillboardMode
        {
            Disabled = 0,  // 關閉併線
            TypeV = 1,
            TypeX = 2,
            TypeCross = 3,
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "CSceneLayerGenerater_CreateOGCLayer", CharSet = CharSet.Ansi)]
        private static extern bool CSceneLayerGenerater_CreateOGCLayer(IntPtr parameterData, Int32 parameterDataLength);

        public CSceneMaker()
        {
            // Runs in the constructor, so it precedes any native call made through this instance.
            Utility.LoadProductLibraryDlls();
        }

        private CancellationTokenSource CreateOGCLayer(string createType, string inputDBPath, string layerName, string outputPath, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0, CombineBillboardMode combineBillboardMode = CombineBillboardMode.Disabled)
        {
            // The key names set here are the ones the native entry point receives, so renaming one
            // changes what the native side is given.
            VarStruct inputParameter = new VarStruct();
            inputParameter["createType"].Set(createType);
            inputParameter["inputDBPath"].Set(inputDBPath);
            inputParameter["layerName"].Set(layerName);
            inputParameter["outputPath"].Set(outputPath);
            inputParameter["terrainDBPath"].Set(terrainDBPath);
            inputParameter["terrainLayerName"].Set(terrainLayerName);
            inputParameter["maxLevel"].Set(maxLevel);
            inputParameter["maxIndexCountPerNode"].Set(maxIndexCountPerNode);
            // Each named mode is sent as its name. Disabled and any value outside the enum, such
            // as (CombineBillboardMode)7, fall to the default branch and are sent as "Disabled".
            switch (combineBillboardMode)
            {
                case CombineBillboardMode.TypeV: inputParameter["combineBillboardMode"].Set("TypeV"); break;
                case CombineBillboardMode.TypeX: inputParameter["combineBillboardMode"].Set("TypeX"); break;
                case CombineBillboardMode.TypeCross: inputParameter["combineBillboardMode"].Set("TypeCross"); break;
                default: inputParameter["combineBillboardMode"].Set("Disabled"); break;
            }
            CListen listen = new CListen();
            // The handle is passed as text, and this same listener then runs the task below.
            inputParameter["listen"].Set(listen.m_Handle.ToString());

            // SceneCreate 包裝
            var sceneTask = new Func<bool>(() =>
            {
                // 序列化參數
                byte[] blobParam = inputParameter.ToBlob();
                // ToBlob runs inside the Func, so parameters are serialized when the task
                // executes. The HGlobal copy lives only for the duration of the native call.
                IntPtr pParam = Marshal.AllocHGlobal(blobParam.Length);
                Marshal.Copy(blobParam, 0, pParam, blobParam.Length);

                bool ok = CSceneLayerGenerater_CreateOGCLayer(pParam, blobParam.Length);

                Marshal.FreeHGlobal(pParam);
                return ok;
            });

            // 交給 CListen.AsynCreate
            return listen.AsynCreate(layerName, sceneTask, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
        }

        /// <summary>
        /// 以 OGC I3S 格式轉置空間資訊模型場景檔
        /// </summary>
        /// <param name="inputDBPath">輸入場景檔的資料庫檔案路徑</param>
        /// <param name="layerName">輸入場景檔的資料庫檔案的 Layer 名稱</param>
        /// <param name="outputPath">輸出的目標路徑</param>
        /// <param name="terrainDBPath">地形繪製需要的資料庫檔案路徑，若不為空字串的話，會把空間資訊模型貼附至地形</param>
        /// <param name="terrainLayerName">地形繪製需要的資料庫檔案的 Layer 名稱</param>
        /// <param name="maxLevel">LOD 最大階層數 (設定為 1，就代表只繪製最高解析度的模型)</param>
        /// <param name="maxIndexCountPerNode">單一 I3S 節點允許的資料內容限制 (建議值：如果需要向下相容的支援，請設置為 9450，或是設置為零表示不限制)。</param>
        public CancellationTokenSource CreateOGCI3SLayer(string inputDBPath, string layerName, string outputPath, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0, CombineBillboardMode combineBillboardMode = CombineBillboardMode.Disabled)
        {
            // maxLevel and maxIndexCountPerNode go to the native side unchanged; no range check
            // happens here.
            return CreateOGCLayer("ogci3s", inputDBPath, layerName, outputPath, terrainDBPath, terrainLayerName, maxLevel, maxIndexCountPerNode, combineBillboardMode);
        }

        /// <summary>
        /// 以 OGC 3D Tiles 格式轉置空間資訊模型場景檔
        /// </summary>
        /// <param name="inputDBPath">輸入場景檔的資料庫檔案路徑</param>
        /// <param name="layerName">輸入場景檔的資料庫檔案的 Layer 名稱</param>
        /// <param name="outputPath">輸出的目標路徑</param>
        /// <param name="terrainDBPath">地形繪製需要的資料庫檔案路徑，若不為空字串的話，會把空間資訊模型貼附至地形</param>
        /// <param name="terrainLayerName">地形繪製需要的資料庫檔案的 Layer 名稱</param>
        /// <param name="maxLevel">LOD 最大階層數 (設定為 1，就代表只繪製最高解析度的模型)</param>
        /// <param name="maxIndexCountPerNode">單一 I3S 節點允許的資料內容限制 (建議值：如果需要向下相容的支援，請設置為 9450，或是設置為零表示不限制)。</param>
        public CancellationTokenSource CreateOGC3DTilesLayer(string inputDBPath, string layerName, string outputPath, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0, CombineBillboardMode combineBillboardMode = CombineBillboardMode.Disabled)
        {
            return CreateOGCLayer("ogc3dtiles", inputDBPath, layerName, outputPath, terrainDBPath, terrainLayerName, maxLevel, maxIndexCountPerNode, combineBillboardMode);
        }

        #region 舊有方法
        /// <summary>
        /// 此方法已過時，請改用CreateOGCI3SLayer(string, string, string, string, string, int, int, CombineBillboardMode)。
        /// </summary>
        [Obsolete("此方法已過時，請改用CreateOGCI3SLayer(string, string, string, string, string, int, int, CombineBillboardMode)。")]
        public CancellationTokenSource CreateOGCI3SLayer(string inputDBPath, string layerName, string outputPath, int port, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0, CombineBillboardMode combineBillboardMode = CombineBillboardMode.Disabled)
        {
            // A call whose fourth argument is an int binds to this overload. It builds the same
            // request as the current overload given the remaining arguments.
            return CreateOGCLayer("ogci3s", inputDBPath, layerName, outputPath, terrainDBPath, terrainLayerName, maxLevel, maxIndexCountPerNode, combineBillboardMode);
        }

        /// <summary>
        /// 此方法已過時，請改用CreateOGC3DTilesLayer(string, string, string, string, string, int, int, CombineBillboardMode)。
        /// </summary>
        [Obsolete("此方法已過時，請改用CreateOGC3DTilesLayer(string, string, string, string, string, int, int, CombineBillboardMode)。")]
        public CancellationTokenSource CreateOGC3DTilesLayer(string inputDBPath, string layerName, string outputPath, int port, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0, CombineBillboardMode combineBillboardMode = CombineBillboardMode.Disabled)
        {
            // Same as the obsolete I3S overload above, with createType "ogc3dtiles".
            return CreateOGCLayer("ogc3dtiles", inputDBPath, layerName, outputPath, terrainDBPath, terrainLayerName, maxLevel, maxIndexCountPerNode, combineBillboardMode);
        }
        #endregion
    }
}
