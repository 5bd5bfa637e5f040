/*
 * Starts a native layer conversion to OGC I3S or OGC 3D Tiles output. Both public methods fix the
 * createType text and pass their arguments to CreateOGCLayer. CreateOGCLayer packs those arguments
 * and the handle of a fresh CListen into a VarStruct, then wraps the serialize-and-call steps in a
 * Func<bool>. It hands that Func and this object's three event delegates to CListen.AsynCreate and
 * returns the CancellationTokenSource that call gives back.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class CDitchMaker
    {
        public event PercentEventHandler ProgressPercentChanged;
        public event MessageEventHandler ProgressMessageChanged;
        /// <summary>
        /// The current delegates of these events are read when CreateOGCLayer runs and passed on,
        /// so handlers added later do not reach a run already started.
        /// </summary>
        public event CompleteEventHandler CreateLayerCompleted;

        [DllImport("TileMapEngine_64.dll", EntryPoint = "CDitchLayerGenerator_CreateOGCLayer", CharSet = CharSet.Ansi)]
        private static extern bool CDitchLayerGenerator_CreateOGCLayer(IntPtr parameterData, Int32 parameterDataLength);

        public CDitchMaker()
        {
            // Runs in the constructor, so it precedes every native call made through this
            // instance.
            Utility.LoadProductLibraryDlls();
        }

        private CancellationTokenSource CreateOGCLayer(string createType, string inputDBPath, string layerName, string outputPath, int port, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0)
        {
            VarStruct inputParameter = new VarStruct();
            inputParameter["createType"].Set(createType);
            inputParameter["inputDBPath"].Set(inputDBPath);
            inputParameter["layerName"].Set(layerName);
            inputParameter["outputPath"].Set(outputPath);
            inputParameter["port"].Set(port);
            inputParameter["terrainDBPath"].Set(terrainDBPath);
            inputParameter["terrainLayerName"].Set(terrainLayerName);
            inputParameter["maxLevel"].Set(maxLevel);
            inputParameter["maxIndexCountPerNode"].Set(maxIndexCountPerNode);

            // 建立 Listen
            CListen listen = new CListen();
            // The listener's handle goes into the parameters as text under "listen", and this same
            // CListen then receives the task below.
            inputParameter["listen"].Set(listen.m_Handle.ToString());

            // DitchCreate 包裝
            var ditchTask = new Func<bool>(() =>
            {
                // 序列化參數
                byte[] blobParam = inputParameter.ToBlob();
                // ToBlob runs inside the Func, so the blob reflects inputParameter when the task
                // executes, not when CreateOGCLayer returns. The unmanaged copy exists because the
                // native entry takes a pointer and length, and it is freed as soon as the call
                // returns.
                IntPtr pParam = Marshal.AllocHGlobal(blobParam.Length);
                Marshal.Copy(blobParam, 0, pParam, blobParam.Length);

                bool ok = CDitchLayerGenerator_CreateOGCLayer(pParam, blobParam.Length);

                Marshal.FreeHGlobal(pParam);
                return ok;
            });

            // 交給 CListen.AsynCreate
            return listen.AsynCreate(layerName, ditchTask, ProgressPercentChanged, ProgressMessageChanged, CreateLayerCompleted);
        }

        public CancellationTokenSource CreateOGCI3SLayer(string inputDBPath, string layerName, string outputPath, int port, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0)
        {
            return CreateOGCLayer("ogci3s", inputDBPath, layerName, outputPath, port, terrainDBPath, terrainLayerName, maxLevel, maxIndexCountPerNode);
        }
        public CancellationTokenSource CreateOGC3DTilesLayer(string inputDBPath, string layerName, string outputPath, int port, string terrainDBPath = "", string terrainLayerName = "", int maxLevel = 20, int maxIndexCountPerNode = 0)
        {
            return CreateOGCLayer("ogc3dtiles", inputDBPath, layerName, outputPath, port, terrainDBPath, terrainLayerName, maxLevel, maxIndexCountPerNode);
        }
    }
}
