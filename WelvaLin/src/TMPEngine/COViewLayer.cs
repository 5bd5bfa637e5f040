/*
 * Wraps one native tile-map engine layer, identified by the handle `m_hLayer`, with managed
 * properties and methods that call `TileMapEngine_64.dll` and copy native buffers into .NET
 * values. Getters that return data take a pointer and length from the engine, copy the bytes, and
 * release the native memory with `Utility.FreeMem`. Setting updates also go through the owning
 * `CGeoDatabase`, which clears that layer's cache by name. Full-cache production runs in the
 * background through a `CListen`. A static set of handles records which layers are busy, so only
 * one run per layer handle can be active at a time.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelvaLin.TMPEngine
{
    public abstract class COviewLayer
    {
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] internal extern static int OVLayer_GetType(ulong hLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_GetName(ulong hLayer, out IntPtr retData, ref int retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_GetSetting(ulong hLayer, out IntPtr setting, ref int length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_SetSetting(ulong hLayer, IntPtr setting, int length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_CreateCacheCheckInfo(ulong hLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_CheckAndClearCache(ulong hLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern ulong OVLayer_GetVertexCount(ulong hLayer);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_ProduceFullCacheData(ulong hLayer, ulong hListen);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_GetBoundary(ulong hLayer, int epsgCode, double[] boundary);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_IsConnectable(ulong hLayer);
        /// <summary>
        /// Keyed by native handle rather than by wrapper instance, so two wrappers around the same
        /// layer handle share one busy flag.
        /// </summary>
        private readonly static HashSet<ulong> m_ProducingFullCacheDataTable = new HashSet<ulong>();
        protected CGeoDatabase m_DB;
        internal ulong m_hLayer;
        private CListen m_ProduceFullCacheDataListen = null;
        /// <summary>
        /// Null means no result yet (never run, or a run in progress); true or false is the outcome
        /// of the most recent run, read by `GetProduceFullCacheDataProgress`.
        /// </summary>
        private bool? m_LastProduceFullCacheDataProgressResult = null;

        internal COviewLayer(CGeoDatabase db, ulong hLayer)
        {
            m_DB = db;
            m_hLayer = hLayer;
        }
        public WelvaLin.Geometry.GeoBoundary Boundary
        {
            get
            {
                double[] b = new double[4];
                if (OVLayer_GetBoundary(m_hLayer, 0, b))
                {
                    // The native array is ordered west, north, east, south (as `GetDem` writes
                    // it), while the constructor takes west, south, east, north (see the `CRect`
                    // overload of `GetDem`), hence indexes 0, 3, 2, 1.
                    return new WelvaLin.Geometry.GeoBoundary(b[0], b[3], b[2], b[1]);
                }
                else return new WelvaLin.Geometry.GeoBoundary();
            }
        }
        /// <summary>
        /// Unlike `Boundary`, which asks with EPSG 0 and falls back to a default boundary, this
        /// returns null when the engine cannot produce the boundary in the requested EPSG code.
        /// </summary>
        public WelvaLin.Geometry.GeoBoundary GetBoundary(int epsgCode)
        {
            WelvaLin.Geometry.GeoBoundary retValue = null;
            double[] b = new double[4];
            if (OVLayer_GetBoundary(m_hLayer, epsgCode, b))
            {
                retValue = new WelvaLin.Geometry.GeoBoundary(b[0], b[3], b[2], b[1]);
            }
            return retValue;
        }
        [Obsolete("改用IsConnectable()")]
        public bool IsDbConnectable()
        {
            return IsConnectable();
        }
        public bool IsConnectable()
        {
            return OVLayer_IsConnectable(m_hLayer);
        }
        public ulong LayerID
        {
            get { return m_hLayer; }
        }
        public LAYER_TYPE Type
        {
            get { return (LAYER_TYPE)OVLayer_GetType(m_hLayer); }
        }
        public string Name
        {
            get
            {
                IntPtr p;
                int length = 0;
                // On success the engine allocates the name bytes; they are copied, freed, and then
                // decoded with the process default encoding, and an empty string stands for
                // failure.
                if (OVLayer_GetName(m_hLayer, out p, ref length))
                {
                    byte[] b = new byte[length];
                    Marshal.Copy(p, b, 0, length);
                    Utility.FreeMem(p);
                    return System.Text.Encoding.Default.GetString(b, 0, length);
                }
                else return "";
            }
        }
        /// <summary>
        /// Returns the layer's raw setting blob parsed into a `VarStruct`, or null when the native
        /// call fails or any step throws, since exceptions are swallowed here.
        /// </summary>
        public VarStruct GetSetting()
        {
            VarStruct retVar = null;
            try
            {
                IntPtr p;
                int length = 0;
                if (OVLayer_GetSetting(m_hLayer, out p, ref length))
                {
                    byte[] b = new byte[length];
                    Marshal.Copy(p, b, 0, length);
                    retVar = new VarStruct();
                    retVar.FromBlob(b);
                    Utility.FreeMem(p);
                }

            }
            catch (Exception) { }
            return retVar;
        }
        public virtual COViewLayerSetting GetLayerSetting()
        {
            VarStruct varStruct = GetSetting();
            if (varStruct != null)
            {
                COViewLayerSetting retValue = new COViewLayerSetting();
                retValue.FromStruct(varStruct);
                return retValue;
            }
            else return null;
        }
        /// <summary>
        /// Clears the database cache for this layer and rebuilds the cache check info, then
        /// delegates to the `VarStruct` overload, which repeats both steps after the native write.
        /// </summary>
        public bool SetSetting(COViewLayerSetting setting)
        {
            var varStruct = setting.ToStruct();
            m_DB.ClearCache(Name);
            CreateCacheCheckInfo();
            return SetSetting(varStruct);
        }
        public bool SetSetting(VarStruct setting)
        {
            bool retValue = false;
            try
            {
                var b = setting.ToBlob();
                int length = b.Length;
                // The blob is copied into unmanaged memory for the native call, and that memory is
                // released after the cache steps below. The result is false if the engine rejects
                // the setting or any step throws.
                IntPtr p = Marshal.AllocHGlobal(length);
                Marshal.Copy(b, 0, p, length);
                retValue = OVLayer_SetSetting(m_hLayer, p, length);
                // Cached tiles keyed by the layer name would no longer match the new setting, so
                // they are cleared and fresh check info is created.
                m_DB.ClearCache(Name);
                CreateCacheCheckInfo();
                Marshal.FreeHGlobal(p);
            }
            catch (Exception) { }
            return retValue;
        }
        public bool CreateCacheCheckInfo()
        {
            return OVLayer_CreateCacheCheckInfo(m_hLayer);
        }
        public bool CheckAndClearCache()
        {
            return OVLayer_CheckAndClearCache(m_hLayer);
        }
        /// <summary>
        /// 回傳此Layer的Attribute Table中的欄位定義
        /// </summary>
        public virtual CFieldDefineCollection FieldDefine
        {
            get { return null; }
        }
        /// <summary>
        /// 回傳此Layer包含的頂點總數
        /// </summary>
        public ulong GetVertexCount()
        {
            return OVLayer_GetVertexCount(m_hLayer);
        }
        public event PercentEventHandler ProduceFullCacheDataProgressPercentChanged;
        public event MessageEventHandler ProduceFullCacheDataProgressMessageChanged;

        private bool IsProducingFullCacheData
        {
            get { return m_ProducingFullCacheDataTable.Contains(m_hLayer); }
            set
            {
                if (value)
                {
                    m_ProducingFullCacheDataTable.Add(m_hLayer);
                }
                else
                {
                    m_ProducingFullCacheDataTable.Remove(m_hLayer);
                }
            }
        }


        /// <summary>
        /// 執行一個產生General Cache資料庫的背景作業。
        /// 可以透過GetProduceFullCacheDataProgress取得當前工作的執行進度
        /// </summary>
        public async Task<Result<string>> ProduceFullCacheDataAsync(CancellationToken ct = default)
        {
            // A second request for the same layer handle while one is running is reported as an
            // error result rather than thrown.
            if (IsProducingFullCacheData) return Result<string>.NewError("The previous task is not over yet.");

            try
            {
                IsProducingFullCacheData = true;
                m_ProduceFullCacheDataListen = new CListen();
                m_LastProduceFullCacheDataProgressResult = null;

                var tcs = new TaskCompletionSource<Result<string>>();
                // `AsynDo` runs the native producer with the listener's handle, forwards percent
                // and message callbacks to the two events, and completes `tcs` from the final
                // success flag and error message.
                var asyncDoCts = m_ProduceFullCacheDataListen.AsynDo(() => OVLayer_ProduceFullCacheData(m_hLayer, m_ProduceFullCacheDataListen.m_Handle),
                                  (double percent) => { ProduceFullCacheDataProgressPercentChanged?.Invoke(percent); },
                                  (string message) => { ProduceFullCacheDataProgressMessageChanged?.Invoke(message); },
                                  (bool success, string errorMessage) => tcs.SetResult(Result<string>.New(success, errorMessage)));

                // Cancelling the caller's token cancels the listener's own token source.
                ct.Register(asyncDoCts.Cancel);

                var result = await tcs.Task;
                m_LastProduceFullCacheDataProgressResult = result.IsSuccess;
                return result;
            }
            finally
            {
                // Reached with no value only when something threw before a result arrived;
                // recording false makes the obsolete progress query report "Failed" instead of
                // staying undecided.
                if (m_LastProduceFullCacheDataProgressResult.HasValue == false) m_LastProduceFullCacheDataProgressResult = false;

                m_ProduceFullCacheDataListen = null;
                // Cleared last so a new run for this handle can start only after the listener has
                // been dropped.
                IsProducingFullCacheData = false;
            }
        }

        [Obsolete]
        public void ProduceFullCacheData()
        {
            // Fire-and-forget form: it throws if the layer is already busy, and otherwise starts
            // the async method without awaiting it, so errors surface only through
            // `GetProduceFullCacheDataProgress`.
            if (IsProducingFullCacheData) throw new InvalidOperationException("The previous task is not over yet.");
            
            Task.Run(() => ProduceFullCacheDataAsync());
        }
        [Obsolete]
        public string GetProduceFullCacheDataProgress()
        {
            // A finished run takes priority, giving "Finished" or "Failed". While a run is active,
            // the listener's latest message is returned if one is available, and otherwise an
            // empty string.
            if (m_LastProduceFullCacheDataProgressResult.HasValue)
            {
                return m_LastProduceFullCacheDataProgressResult.Value ? "Finished" : "Failed";
            }

            string retValue;
            if (m_ProduceFullCacheDataListen != null && m_ProduceFullCacheDataListen.GetMessage(out retValue)) return retValue;

            return "";
        }
    }
}
