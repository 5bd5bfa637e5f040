/*
 * Wraps native tile-map engine objects in managed classes: a network path analysis result, and a
 * tree of layers with vector, raster and folder kinds. Each wrapper holds an unsigned 64-bit
 * native handle and forwards calls through P/Invoke to TileMapEngine_64.dll. Most results come
 * back as a pointer and byte length. That buffer is copied into a managed array, parsed as a
 * VarStruct blob and released with Utility.FreeMem. Settings and draw data go the other way:
 * VarStruct to blob, then into an HGlobal buffer that is freed after the call. Layers belong to a
 * CGeoDatabase, which turns handles back into CLayer objects and supplies the session ID and lock
 * used for per-session draw data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin
{
    namespace TMPEngine
    {
        /// <summary>
        /// 路徑分析器
        /// </summary>
        public class CNetworkPathFetcher
        {
            /// <summary>
            /// 路徑分析器物件的索引
            /// </summary>
            private ulong m_hNPFetcher = 0;
            #region DllImport

            /// <summary>
            /// 釋放物件
            /// </summary>
            /// <param name="hNetworkPathFetcher">NPFetcher的索引</param>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_Free")]
            private static extern void NPFetcher_Free(ulong hNetworkPathFetcher);

            /// <summary>
            /// 取得路徑分析起始點
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <param name="epsgCode">epsg</param>
            /// <param name="data">回傳起點的資料</param>
            /// <param name="dataLength">回傳起點的資料長度</param>
            /// <returns>是否成功</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetBeginLocation")]
            private static extern bool NPFetcher_GetBeginLocation(ulong hNetworkPathFetcher, int epsgCode, out IntPtr data, ref int dataLength);

            /// <summary>
            /// 取得路徑分析終點
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <param name="epsgCode">epsg</param>
            /// <param name="data">回傳終點的資料</param>
            /// <param name="dataLength">回傳終點的資料長度</param>
            /// <returns>是否成功</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetEndLocation")]
            private static extern bool NPFetcher_GetEndLocation(ulong hNetworkPathFetcher, int epsgCode, out IntPtr data, ref int dataLength);

            /// <summary>
            /// 取得路徑分析的路徑
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <param name="epsgCode">epsg</param>
            /// <param name="data">回傳路徑的資料</param>
            /// <param name="dataLength">回傳路徑的資料長度</param>
            /// <returns>是否成功</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetPath")]
            private static extern bool NPFetcher_GetPath(ulong hNetworkPathFetcher, int epsgCode, out IntPtr data, ref int dataLength);

            /// <summary>
            /// 取得路徑分析的路徑總長度
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <returns>總長度</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetTotalCast")]
            private static extern double NPFetcher_GetTotalCast(ulong hNetworkPathFetcher);

            /// <summary>
            /// 取得路徑分析的路徑個數
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <returns>個數</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetCount")]
            private static extern int NPFetcher_GetCount(ulong hNetworkPathFetcher);


            /// <summary>
            /// 取得路徑分析的路段幾何
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <param name="epsgCode">epsg</param>
            /// <param name="index">索引值</param>
            /// <param name="data">回傳的資料</param>
            /// <param name="dataLength">回傳的資料長度</param>
            /// <returns>是否成功</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetGeo")]
            private static extern bool NPFetcher_GetGeo(ulong hNetworkPathFetcher, int epsgCode, int index, out IntPtr data, ref int dataLength);

            /// <summary>
            /// 取得屬性
            /// </summary>
            /// <param name="hNetworkPathFetcher">路徑分析器的索引</param>
            /// <param name="index">索引值</param>
            /// <param name="data">回傳的資料</param>
            /// <param name="dataLength">回傳的資料長度</param>
            /// <returns>是否成功</returns>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "NPFetcher_GetAttr", CharSet = CharSet.Ansi)]
            private static extern bool NPFetcher_GetAttr(ulong hNetworkPathFetcher, int index, out IntPtr data, ref int dataLength);
            #endregion

            #region Constructor & Destructor
            /// <summary>
            /// Only code in the assembly creates instances, handing over an existing native handle;
            /// the wrapper then takes ownership, since its finalizer frees that handle.
            /// </summary>
            internal CNetworkPathFetcher(ulong hNetworkPathFetcher)
            {
                m_hNPFetcher = hNetworkPathFetcher;
            }

            /// <summary>
            /// Runs on the garbage collector's finalizer thread, so the native object lives until
            /// this wrapper is collected; no other member here releases it.
            /// </summary>
            ~CNetworkPathFetcher()
            {
                NPFetcher_Free(m_hNPFetcher);
            }
            #endregion

            #region Member Function
            /// <summary>
            /// 取得路徑分析起始點
            /// </summary>
            /// <param name="epsgCode">epsg</param>
            /// <returns>回傳起點的位置</returns>
            public GeoPoint GetBeginLocation(int epsgCode)
            {
                // Stays null when the native call fails or when the blob's "geo" entry is not a
                // point, so callers must check for null.
                GeoPoint returnValue = null;
                IntPtr ptrData;
                // length starts at 0 and the native call fills it with the byte count of the
                // buffer that ptrData points to.
                int length = 0;
                if (NPFetcher_GetBeginLocation(m_hNPFetcher, epsgCode, out ptrData, ref length))
                {
                    // The native buffer is copied into managed memory before parsing so that it
                    // can be released as soon as the VarStruct has been built.
                    byte[] netData = new byte[length];
                    Marshal.Copy(ptrData, netData, 0, length);
                    VarStruct newData = new VarStruct();
                    newData.FromBlob(netData);
                    // The geometry sits under the "geo" key; its type is checked first, so
                    // GetPoint is only called on a point value.
                    VarValue value = newData["geo"];
                    if (value.GetDataType() == VarDataType.Point)
                        returnValue = value.GetPoint();
                    // Buffers allocated by the engine are released with Utility.FreeMem, while the
                    // HGlobal buffers CLayer allocates for settings and draw data are released
                    // with Marshal.FreeHGlobal.
                    Utility.FreeMem(ptrData);
                }
                return returnValue;
            }

            /// <summary>
            /// 取得路徑分析終點
            /// </summary>
            /// <param name="epsgCode">epsg</param>
            /// <returns>回傳終點的位置</returns>
            public GeoPoint GetEndLocation(int epsgCode)
            {
                // Same copy, parse and free sequence as GetBeginLocation, but against
                // NPFetcher_GetEndLocation; the result is null on failure or when the entry is not
                // a point.
                GeoPoint returnValue = null;
                IntPtr ptrData;
                int length = 0;
                if (NPFetcher_GetEndLocation(m_hNPFetcher, epsgCode, out ptrData, ref length))
                {
                    byte[] netData = new byte[length];
                    Marshal.Copy(ptrData, netData, 0, length);
                    VarStruct newData = new VarStruct();
                    newData.FromBlob(netData);
                    VarValue value = newData["geo"];
                    if (value.GetDataType() == VarDataType.Point)
                        returnValue = value.GetPoint();
                    Utility.FreeMem(ptrData);
                }
                return returnValue;
            }

            /// <summary>
            /// 取得路徑分析的路徑
            /// </summary>
            /// <param name="epsgCode">epsg</param>
            /// <returns>回傳的路徑</returns>
            public GeoPolyline GetPath(int epsgCode)
            {
                // Reads the whole route as one polyline from the "geo" entry; a failed call or any
                // other geometry type yields null.
                GeoPolyline returnValue = null;
                IntPtr ptrData;
                int length = 0;
                if (NPFetcher_GetPath(m_hNPFetcher, epsgCode, out ptrData, ref length))
                {
                    byte[] netData = new byte[length];
                    Marshal.Copy(ptrData, netData, 0, length);
                    VarStruct newData = new VarStruct();
                    newData.FromBlob(netData);
                    VarValue value = newData["geo"];
                    if (value.GetDataType() == VarDataType.Polyline)
                        returnValue = value.GetPolyline();
                    Utility.FreeMem(ptrData);
                }
                return returnValue;
            }

            /// <summary>
            /// 取得路徑分析的路徑總長度
            /// </summary>
            /// <returns>回傳的路徑總長度</returns>
            public double GetTotalCast()
            {
                // Passed straight through from the native object with no check; nothing is cached,
                // so each call goes into the DLL.
                return NPFetcher_GetTotalCast(m_hNPFetcher);
            }

            /// <summary>
            /// 取得路徑分析的路徑個數
            /// </summary>
            /// <returns>回傳的路徑個數</returns>
            public int GetCount()
            {
                // Count reported by the engine; GetGeo and GetAttr take an index and report
                // failure only through their bool result.
                return NPFetcher_GetCount(m_hNPFetcher);
            }


            /// <summary>
            /// 取得路徑分析的路段幾何
            /// </summary>
            /// <param name="epsgCode">epsg</param>
            /// <param name="index">索引值</param>
            /// <param name="polyline">幾何圖</param>
            /// <returns>是否成功</returns>
            public bool GetGeo(int epsgCode, int index, ref GeoPolyline polyline)
            {
                // Unlike GetPath, the geometry goes to a ref parameter and success goes to the
                // return value; on failure polyline keeps whatever the caller passed in.
                bool returnValue = false;
                IntPtr ptrData;
                int length = 0;
                if (NPFetcher_GetGeo(m_hNPFetcher, epsgCode, index, out ptrData, ref length))
                {
                    byte[] netData = new byte[length];
                    Marshal.Copy(ptrData, netData, 0, length);
                    VarStruct newData = new VarStruct();
                    newData.FromBlob(netData);
                    // This blob is read with the upper-case key "GEO", not the "geo" used for the
                    // begin, end and path results, so each reader must keep its own spelling.
                    VarValue value = newData["GEO"];
                    if (value.GetDataType() == VarDataType.Polyline)
                    {
                        polyline = value.GetPolyline();
                        returnValue = true;
                    }
                    Utility.FreeMem(ptrData);
                }
                return returnValue;
            }

            /// <summary>
            /// 取得屬性
            /// </summary>
            /// <param name="index">索引值</param>
            /// <param name="attr">屬性</param>
            /// <returns>是否成功</returns>
            public bool GetAttr(int index, out string[] attr)
            {
                // attr is an out parameter, so both branches assign it: the attribute strings on
                // success, an empty array otherwise.
                bool returnValue = false;
                IntPtr ptrData;
                int length = 0;
                // Although the import is declared with CharSet.Ansi, the attribute text does not
                // come back as a marshalled string; it arrives inside the VarStruct blob and is
                // read through GetString.
                if (NPFetcher_GetAttr(m_hNPFetcher, index, out ptrData, ref length))
                {
                    byte[] netData = new byte[length];
                    Marshal.Copy(ptrData, netData, 0, length);
                    VarStruct newData = new VarStruct();
                    newData.FromBlob(netData);
                    // ATTR is read as a VarArray and each element is turned into a string, so attr
                    // has exactly the native array's size; for example, a size of 3 fills attr[0]
                    // to attr[2].
                    VarArray value = newData["ATTR"].GetArray();
                    attr = new string[value.GetSize()];
                    for (int i = 0; i < value.GetSize(); i++)
                    {
                        attr[i] = value[i].GetString();
                    }
                    Utility.FreeMem(ptrData);
                    returnValue = true;
                }
                else
                    attr = new string[0];
                return returnValue;
            }
            #endregion
        }

        /// <summary>
        /// Layer基底類型
        /// </summary>
        public abstract class CLayer
        {
            /// <summary>
            /// Owning database: it turns native handles back into CLayer objects, clears the cache
            /// by layer name, and provides the session ID and the lock used for draw data.
            /// </summary>
            protected CGeoDatabase m_DB;
            /// <summary>
            /// Native layer handle, kept internal so other classes in the assembly can read it;
            /// every Layer_ call receives it.
            /// </summary>
            internal ulong m_hLayer = 0;

            #region DllImport
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetBoundary", CharSet = CharSet.Ansi)]
            private static extern bool Layer_GetBoundary(ulong hLayer, int epsgCode, double[] boundary);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetEPSG", CharSet = CharSet.Ansi)]
            private static extern int Layer_GetEPSG(ulong hLayer);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetType", CharSet = CharSet.Ansi)]
            internal static extern int Layer_GetType(ulong hLayer);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetName", CharSet = CharSet.Ansi)]
            private static extern bool Layer_GetName(ulong hLayer, out IntPtr retData, ref int retLength);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetParent", CharSet = CharSet.Ansi)]
            internal static extern ulong Layer_GetParent(ulong hLayer);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_IsConnectable", CharSet = CharSet.Ansi)]
            internal static extern bool Layer_IsConnectable(ulong hLayer);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetSetting", CharSet = CharSet.Ansi)]
            private static extern bool Layer_GetSetting(ulong hLayer, out IntPtr setting, ref int length);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_SetSetting", CharSet = CharSet.Ansi)]
            private static extern bool Layer_SetSetting(ulong hLayer, IntPtr setting, int length);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_GetDrawData", CharSet = CharSet.Ansi)]
            private static extern bool Layer_GetDrawData(ulong hLayer, string sessionID, out IntPtr drawData, ref int length);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_SetDrawData", CharSet = CharSet.Ansi)]
            private static extern bool Layer_SetDrawData(ulong hLayer, string sessionID, IntPtr drawData, int length);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_ClearDrawData", CharSet = CharSet.Ansi)]
            private static extern bool Layer_ClearDrawData(ulong hLayer, string sessionID);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "Layer_IsStoreCache", CharSet = CharSet.Ansi)]
            private static extern bool Layer_IsStoreCache(ulong hLayer);
            #endregion

            #region Constructor
            /// <summary>
            /// Layers are only built inside the assembly, by a database that passes in both itself
            /// and the handle.
            /// </summary>
            internal CLayer(CGeoDatabase db, ulong hLayer)
            {
                m_DB = db;
                m_hLayer = hLayer;
            }
            #endregion

            #region Property
            /// <summary>
            /// 物件
            /// </summary>
            public object Object { get { return m_hLayer; } }

            /// <summary>
            /// 圖層型態
            /// </summary>
            public LAYER_TYPE Type { get { return (LAYER_TYPE)Layer_GetType(m_hLayer); } }

            /// <summary>
            /// epsg
            /// </summary>
            public int EPSG { get { return Layer_GetEPSG(m_hLayer); } }

            /// <summary>
            /// 範圍
            /// </summary>
            public GeoBoundary Boundary
            {
                // Queries the extent with EPSG code 0 rather than a caller's code and, unlike
                // GetBoundary, returns a default GeoBoundary instead of null on failure.
                get
                {
                    // Four slots are passed in and then read in the order 0, 3, 2, 1 into
                    // GeoBoundary; Export fills its own array as west, north, east, south in slots
                    // 0 to 3.
                    double[] data = new double[4];
                    if (Layer_GetBoundary(m_hLayer, 0, data))
                        return new GeoBoundary(data[0], data[3], data[2], data[1]);
                    return new GeoBoundary();
                }
            }

            /// <summary>
            /// 指定epsg 取得範圍
            /// </summary>
            /// <param name="epsgCode">epsg</param>
            /// <returns>範圍資料</returns>
            public GeoBoundary GetBoundary(int epsgCode)
            {
                // Returns null when the native call fails, so callers must handle null, unlike the
                // Boundary property.
                GeoBoundary returnValue = null;
                double[] data = new double[4];
                if (Layer_GetBoundary(m_hLayer, epsgCode, data))
                    returnValue = new GeoBoundary(data[0], data[3], data[2], data[1]);
                return returnValue;
            }

            /// <summary>
            /// 取得父層
            /// </summary>
            /// <returns>父層</returns>
            public CLayerSet GetParent()
            {
                // The parent handle is resolved through the database; the as cast yields null when
                // the resolved layer is not a CLayerSet, or when GetLayer returns null.
                return (m_DB.GetLayer(Layer_GetParent(m_hLayer)) as CLayerSet);
            }

            /// <summary>
            /// 名稱
            /// </summary>
            public string Name
            {
                // Fetched from the engine on every access, not cached; both SetSetting overloads
                // use it to name the cache to clear.
                get
                {
                    IntPtr ptrNameBuffer = new IntPtr();
                    int length = 0;
                    if (Layer_GetName(m_hLayer, out ptrNameBuffer, ref length))
                    {
                        byte[] buffer = new byte[length];
                        Marshal.Copy(ptrNameBuffer, buffer, 0, length);
                        Utility.FreeMem(ptrNameBuffer);
                        // Decodes exactly length bytes with Encoding.Default; a failed native call
                        // gives an empty string rather than null.
                        return Encoding.Default.GetString(buffer, 0, length);
                    }
                    return "";
                }
            }


            #endregion

            #region Member Function
            /// <summary>
            /// 取得VarStruct格式的setting
            /// </summary>
            /// <returns></returns>
            public VarStruct GetSetting()
            {
                // Any exception during the copy or the parse is swallowed and null is returned,
                // the same result as a failed native call.
                VarStruct setting = null;
                try
                {
                    IntPtr ptrData;
                    int length = 0;
                    if (Layer_GetSetting(m_hLayer, out ptrData, ref length))
                    {
                        byte[] buffer = new byte[length];
                        Marshal.Copy(ptrData, buffer, 0, length);
                        setting = new VarStruct();
                        setting.FromBlob(buffer);
                        Utility.FreeMem(ptrData);
                    }
                }
                catch (Exception) { }
                return setting;
            }


            /// <summary>
            /// 取得layer的設定
            /// </summary>
            /// <returns></returns>
            public CLayerSetting GetLayerSetting()
            {
                // Picks the setting subclass from the layer's native type; a null setting, or a
                // type not listed in the switch, leaves the result null.
                CLayerSetting layerSetting = null;
                VarStruct setting = GetSetting();
                if (setting == null)
                    return layerSetting;
                // Each case group maps engine types to one managed setting class: the five vector
                // kinds share CVectorLayerSetting and the four raster kinds share
                // CRasterLayerSetting.
                switch (Type)
                {
                    case LAYER_TYPE.VECTOR_BASE:
                    case LAYER_TYPE.VECTOR_ORACLE:
                    case LAYER_TYPE.VECTOR_SQLSERVER:
                    case LAYER_TYPE.VECTOR_POSTGRESQL:
                    case LAYER_TYPE.VECTOR_MYSQL:
                        layerSetting = new CVectorLayerSetting();
                        break;
                    case LAYER_TYPE.RASTER_BASE:
                    case LAYER_TYPE.RASTER_WMS:
                    case LAYER_TYPE.RASTER_WMTS:
                    case LAYER_TYPE.RASTER_DWG:
                        layerSetting = new CRasterLayerSetting();
                        break;
                    case LAYER_TYPE.CUSTOM:
                        layerSetting = new CCustomLayerSetting();
                        break;
                    case LAYER_TYPE.SET:
                        layerSetting = new CLayerSetSetting();
                        break;
                }
                if (layerSetting != null)
                {
                    // FromStruct fills the chosen object from the same VarStruct that GetSetting
                    // parsed.
                    layerSetting.FromStruct(setting);

                }
                return layerSetting;
            }

            /// <summary>
            /// 設定圖層設定
            /// </summary>
            /// <param name="setting">設定</param>
            /// <returns>是否成功</returns>
            public bool SetSetting(CLayerSetting setting)
            {
                // Converts the setting to a VarStruct and delegates to the other overload; the
                // cache for this layer's name is cleared here before the native update and again
                // inside the overload after it.
                VarStruct varSetting = setting.ToStruct();
                m_DB.ClearCache(this.Name);
                return SetSetting(varSetting);
            }

            /// <summary>
            /// 設定圖層設定
            /// </summary>
            /// <param name="setting">VarStruct格式設定</param>
            /// <returns>是否成功</returns>
            public bool SetSetting(VarStruct setting)
            {
                // Returns false when the native call fails or anything throws; exceptions are
                // swallowed here.
                bool ret = false;
                try
                {
                    // The blob is copied into an unmanaged HGlobal buffer of exactly its length,
                    // because the native side takes a pointer and a byte count.
                    byte[] buffer = setting.ToBlob();
                    int length = buffer.Length;
                    IntPtr ptrData = Marshal.AllocHGlobal(length);
                    Marshal.Copy(buffer, 0, ptrData, length);
                    ret = Layer_SetSetting(m_hLayer, ptrData, length);
                    //清空Cache
                    m_DB.ClearCache(this.Name);
                    // The buffer is freed only after the native call has returned.
                    Marshal.FreeHGlobal(ptrData);
                }
                catch (Exception) { }
                return ret;

            }



            /// <summary>
            /// 取得圖層DrawData
            /// </summary>
            /// <returns></returns>
            public VarStruct GetDrawData()
            {

                // Draw data is kept per session, so it is read under the database's
                // SessionDataCriticalSection and needs a non-empty session ID; with no ID, or on
                // any exception, the result is null.
                VarStruct drawData = null;
                lock (m_DB.SessionDataCriticalSection)
                {
                    try
                    {
                        String sessionID;

                        // The session ID lookup and the native call happen under the same lock
                        // that SetDrawData and ClearDrawData take; an empty ID skips the native
                        // call.
                        if (m_DB.GetSessionID(out sessionID) && sessionID != "")
                        {
                            IntPtr ptrData;
                            int length = 0;
                            if (Layer_GetDrawData(m_hLayer, sessionID, out ptrData, ref length))
                            {
                                byte[] buffer = new byte[length];
                                Marshal.Copy(ptrData, buffer, 0, length);
                                drawData = new VarStruct();
                                drawData.FromBlob(buffer);
                                Utility.FreeMem(ptrData);
                            }
                        }


                    }
                    catch (Exception) { }
                }
                return drawData;
            }

            /// <summary>
            /// 取得圖層DrawDataParam
            /// </summary>
            /// <returns></returns>
            public DrawDataParam GetDrawDataParam()
            {
                // Wraps GetDrawData and returns null when there is no session or no draw data;
                // otherwise it returns a DrawDataParam in which keys missing from the struct keep
                // their field defaults.
                VarStruct drawData = GetDrawData();
                if (drawData != null)
                {
                    DrawDataParam ddp = new DrawDataParam();
                    ddp.FromStruct(drawData);
                    return ddp;
                }
                return null;
            }

            /// <summary>
            /// 設定圖層DrawData
            /// </summary>
            /// <param name="drawData">設定</param>
            /// <returns>是否成功</returns>
            public bool SetDrawData(DrawDataParam drawData)
            {
                // Serializes through DrawDataParam.ToStruct, so every field is written, not only
                // the ones the caller changed.
                return SetDrawData(drawData.ToStruct());
            }

            /// <summary>
            /// 設定圖層DrawData
            /// </summary>
            /// <param name="drawData">VarStruct格式設定</param>
            /// <returns>是否成功</returns>
            public bool SetDrawData(VarStruct drawData)
            {
                // Same locking and session rule as GetDrawData: without a non-empty session ID
                // nothing is sent and false is returned.
                bool ret = false;
                lock (m_DB.SessionDataCriticalSection)
                {
                    try
                    {
                        String sessionID = "";
                        if (m_DB.GetSessionID(out sessionID) && sessionID != "")
                        {
                            // The blob goes into an HGlobal buffer that is freed right after the
                            // native call, while the lock is still held.
                            byte[] buffer = drawData.ToBlob();
                            int length = buffer.Length;
                            IntPtr ptrData = Marshal.AllocHGlobal(length);
                            Marshal.Copy(buffer, 0, ptrData, length);
                            ret = Layer_SetDrawData(m_hLayer, sessionID, ptrData, length);
                            Marshal.FreeHGlobal(ptrData);
                        }


                    }
                    catch (Exception) { }
                }
                return ret;

            }

            /// <summary>
            /// 清除圖層DrawData
            /// </summary>
            /// <returns>是否成功</returns>
            public bool ClearDrawData()
            {
                // Removes this session's draw data for the layer; the result is false when no
                // session ID is available, the native call fails, or an exception is swallowed.
                bool ret = false;

                lock (m_DB.SessionDataCriticalSection)
                {
                    try
                    {

                        String sessionID = "";
                        if (m_DB.GetSessionID(out sessionID) && sessionID != "")
                        {
                            ret = Layer_ClearDrawData(m_hLayer, sessionID);
                        }

                    }
                    catch (Exception) { }
                }
                return ret;
            }

            /// <summary>
            /// 是否有設定儲存快取
            /// </summary>
            /// <returns></returns>
            public bool IsStoreCache()
            {
                // Asks the engine on each call; nothing is cached on the managed side.
                return Layer_IsStoreCache(m_hLayer);
            }

            /// <summary>
            /// Reports the engine's connectable flag for this layer; the import itself is internal,
            /// so other classes in the assembly can call it with a bare handle.
            /// </summary>
            public bool IsConnectable()
            {
                return Layer_IsConnectable(m_hLayer);
            }

            #endregion

            /// <summary>
            /// 圖層繪製參數
            /// </summary>
            public class DrawDataParam
            {
                /// <summary>
                /// 是否顯示
                /// </summary>
                public bool Show = true;
                /// <summary>
                /// 是否顯示幾何
                /// </summary>
                public bool ShowGeo = true;
                /// <summary>
                /// 是否顯示標註
                /// </summary>
                public bool ShowTag = true;
                /// <summary>
                /// Has no initializer, so a new object starts at 0; it is written and read like the
                /// other doubles.
                /// </summary>
                public double ScaleDenominator;
                /// <summary>
                /// 透明度(0.0f ~ 1.0f)
                /// </summary>
                public double Alpha = 1.0;
                /// <summary>
                /// 線寬
                /// </summary>
                public float LineWidth = 2;
                /// <summary>
                /// 繪製顏色(含線)
                /// </summary>
                public Color DrawColor = Color.FromArgb(0xFF0000);
                /// <summary>
                /// 填滿顏色
                /// </summary>
                public Color FillColor = Color.FromArgb(0xFFFF00);
                /// <summary>
                /// 線的樣式
                /// </summary>
                public CVectorLayerSetting.PEN_STYLE PenStyle = CVectorLayerSetting.PEN_STYLE.PS_SOLID;
                /// <summary>
                /// Resolution最小值
                /// </summary>
                public double Resolution_Min;
                /// <summary>
                /// Resolution最大值
                /// </summary>
                public double Resolution_Max;
                /// <summary>
                /// X軸偏移
                /// </summary>
                public double OffsetX;
                /// <summary>
                /// Y軸偏移
                /// </summary>
                public double OffsetY;
                /// <summary>
                /// 格線類型
                /// </summary>
                public CVectorLayerSetting.HATCH_STYLE HatchStyle;
                /// <summary>
                /// 格線Alpha
                /// </summary>
                public int HatchAlpha = 50;
                /// <summary>
                /// 格線背景顏色
                /// </summary>
                public Color HatchBackgroundColor = Color.White;
                /// <summary>
                /// 挖空
                /// </summary>
                public bool NullInside = true;
                /// <summary>
                /// 僅在polygon內部繪製線段
                /// </summary>
                public bool DrawLineOnlyInsidePolygon = false;

                #region Internal function
                /// <summary>
                /// Writes every field as a string: booleans as "1" or "0", numbers through ToString
                /// in the current culture, colors through Utility.FromColor and enums by name;
                /// FromStruct reads back the same keys.
                /// </summary>
                internal virtual VarStruct ToStruct()
                {
                    VarStruct vs = new VarStruct();
                    vs["Show"].Set(this.Show ? "1" : "0");
                    vs["ShowGeo"].Set(this.ShowGeo ? "1" : "0");
                    vs["ShowTag"].Set(this.ShowTag ? "1" : "0");
                    // Numbers use the current culture in both directions, so under a culture with
                    // a comma separator 0.5 is stored as "0,5", and double.Parse reads it back as
                    // 0.5 only under a culture with that same separator.
                    vs["Alpha"].Set(this.Alpha.ToString());
                    vs["ScaleDenominator"].Set(this.ScaleDenominator.ToString());
                    vs["Resolution_Min"].Set(this.Resolution_Min.ToString());
                    vs["Resolution_Max"].Set(this.Resolution_Max.ToString());
                    vs["OffsetX"].Set(this.OffsetX.ToString());
                    vs["OffsetY"].Set(this.OffsetY.ToString());
                    vs["LineWidth"].Set(this.LineWidth.ToString());
                    vs["DrawColor"].Set(Utility.FromColor(this.DrawColor));
                    vs["FillColor"].Set(Utility.FromColor(this.FillColor));
                    // Enum members are stored by name, for example PS_SOLID, so that Enum.Parse in
                    // FromStruct can restore them; a name not in the enum makes Enum.Parse throw.
                    vs["PenStyle"].Set(this.PenStyle.ToString());
                    vs["HatchStyle"].Set(this.HatchStyle.ToString());
                    vs["HatchAlpha"].Set(this.HatchAlpha.ToString());
                    vs["HatchBackgroundColor"].Set(Utility.FromColor(this.HatchBackgroundColor));
                    vs["NullInside"].Set(this.NullInside ? "1" : "0");
                    vs["DrawLineOnlyInsidePolygon"].Set(this.DrawLineOnlyInsidePolygon ? "1" : "0");

                    return vs;
                }

                /// <summary>
                /// Only keys present in the struct overwrite fields, and missing keys leave the
                /// current values, so a fresh object keeps its declared defaults; s is reused
                /// across lookups but only read after a successful TryGet.
                /// </summary>
                internal virtual void FromStruct(VarStruct drawData)
                {
                    string s = "";
                    if (drawData.TryGet("Show", ref s))
                    {
                        // Only the exact text "1" reads as true; anything else, including "true",
                        // reads as false.
                        this.Show = s == "1"; ;
                    }
                    if (drawData.TryGet("ShowGeo", ref s))
                    {
                        this.ShowGeo = s == "1"; ;
                    }
                    if (drawData.TryGet("ShowTag", ref s))
                    {
                        this.ShowTag = s == "1"; ;
                    }
                    if (drawData.TryGet("Alpha", ref s))
                    {
                        // double.Parse throws on malformed text and nothing here catches it, so
                        // the exception reaches whoever called GetDrawDataParam, which calls
                        // FromStruct outside any try.
                        this.Alpha = double.Parse(s);
                    }
                    if (drawData.TryGet("ScaleDenominator", ref s))
                    {
                        this.ScaleDenominator = double.Parse(s);
                    }
                    if (drawData.TryGet("Resolution_Min", ref s))
                    {
                        this.Resolution_Min = double.Parse(s);
                    }
                    if (drawData.TryGet("Resolution_Max", ref s))
                    {
                        this.Resolution_Max = double.Parse(s);
                    }
                    if (drawData.TryGet("OffsetX", ref s))
                    {
                        this.OffsetX = double.Parse(s);
                    }
                    if (drawData.TryGet("OffsetY", ref s))
                    {
                        this.OffsetY = double.Parse(s);
                    }
                    if (drawData.TryGet("LineWidth", ref s))
                    {
                        this.LineWidth = float.Parse(s);
                    }
                    if (drawData.TryGet("DrawColor", ref s))
                    {
                        this.DrawColor = Utility.ToColor(s);
                    }
                    if (drawData.TryGet("FillColor", ref s))
                    {
                        this.FillColor = Utility.ToColor(s);
                    }
                    if (drawData.TryGet("PenStyle", ref s))
                    {
                        this.PenStyle = (CVectorLayerSetting.PEN_STYLE)(Enum.Parse(typeof(CVectorLayerSetting.PEN_STYLE), s));
                    }
                    if (drawData.TryGet("HatchStyle", ref s))
                    {
                        this.HatchStyle = (CVectorLayerSetting.HATCH_STYLE)(Enum.Parse(typeof(CVectorLayerSetting.HATCH_STYLE), s));
                    }
                    if (drawData.TryGet("HatchAlpha", ref s))
                    {
                        // HatchAlpha must be integer text; no range check is made, so any integer
                        // that parses is stored as it is.
                        this.HatchAlpha = int.Parse(s);
                    }
                    if (drawData.TryGet("HatchBackgroundColor", ref s))
                    {
                        this.HatchBackgroundColor = Utility.ToColor(s);
                    }
                    if (drawData.TryGet("NullInside", ref s))
                    {
                        // NullInside and DrawLineOnlyInsidePolygon go through int.Parse, so "1"
                        // gives true, "0" or "2" give false, and non-numeric text throws instead
                        // of reading as false.
                        this.NullInside = (int.Parse(s) == 1);
                    }
                    if (drawData.TryGet("DrawLineOnlyInsidePolygon", ref s))
                    {
                        this.DrawLineOnlyInsidePolygon = (int.Parse(s) == 1);
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Layer項目包含其他Layer, 資料夾類型
        /// </summary>
        public class CLayerSet : CLayer
        {
            /// <summary>
            /// Direct children of this folder layer, filled once by GetLayers.
            /// </summary>
            private CLayerCollection m_Layers;
            /// <summary>
            /// All descendants at any depth, filled once by RecusiveGetLayers.
            /// </summary>
            private CLayerCollection m_RecusiveLayers;

            #region DllImport
            /// <summary>
            /// LayerSet_GetLayers
            /// </summary>
            /// <param name="hLayer">索引</param>
            /// <param name="data">回傳的資料內容</param>
            /// <param name="dataLength">回傳資料長度</param>
            [DllImport("TileMapEngine_64.dll", EntryPoint = "LayerSet_GetLayers", CharSet = CharSet.Ansi)]
            private static extern void LayerSet_GetLayers(ulong hLayer, out IntPtr data, ref int dataLength);
            [DllImport("TileMapEngine_64.dll", EntryPoint = "LayerSet_RecursiveGetLayers", CharSet = CharSet.Ansi)]
            private static extern void LayerSet_RecursiveGetLayers(ulong hLayer, out IntPtr data, ref int dataLength);
            #endregion
            #region Constructor
            /// <summary>
            /// Both collections are loaded at construction, so Layers and RecusiveLayers are set
            /// from then on; later calls to either loader return early because of their null
            /// checks.
            /// </summary>
            internal CLayerSet(CGeoDatabase db, ulong hLayer)
                : base(db, hLayer)
            {
                GetLayers();
                RecusiveGetLayers();
            }

            #endregion

            /// <summary>
            /// The null check makes repeat calls do nothing. Here length is a count of 64-bit
            /// handles, not bytes, because Marshal.Copy into a long[] treats it as an element
            /// count.
            /// </summary>
            internal void GetLayers()
            {
                if (m_Layers != null)
                    return;
                IntPtr ptrData;
                int length = 0;
                LayerSet_GetLayers(m_hLayer, out ptrData, ref length);
                // Handles arrive as signed longs and are cast to ulong for GetLayer, which keeps
                // the same bits; for example, a count of 3 copies 24 bytes into three slots.
                long[] resLayers = new long[length];
                Marshal.Copy(ptrData, resLayers, 0, length);
                List<CLayer> layers = new List<CLayer>();
                for (int i = 0; i < length; i++)
                    layers.Add(m_DB.GetLayer((ulong)resLayers[i]));
                m_Layers = new CLayerCollection(layers);
                Utility.FreeMem(ptrData);
            }

            /// <summary>
            /// Same pattern as GetLayers, using the engine's recursive query, and the descendants
            /// keep the order the engine returns them in.
            /// </summary>
            internal void RecusiveGetLayers()
            {
                if (m_RecusiveLayers != null)
                    return;
                IntPtr ptrData;
                int count = 0;
                LayerSet_RecursiveGetLayers(m_hLayer, out ptrData, ref count);
                long[] handles = new long[count];
                Marshal.Copy(ptrData, handles, 0, count);
                List<CLayer> allLayers = new List<CLayer>();
                for (int n = 0; n < count; n++)
                    allLayers.Add(m_DB.GetLayer((ulong)handles[n]));
                m_RecusiveLayers = new CLayerCollection(allLayers);
                Utility.FreeMem(ptrData);
            }

            #region Property

            /// <summary>
            /// 取得所有子Layer
            /// </summary>
            public CLayerCollection Layers
            {
                get
                {
                    // Returns the collection captured at construction; it is never reloaded by
                    // anything in this class.
                    return m_Layers;
                }
            }

            /// <summary>
            /// 取得所有子Layer (包含子子...)
            /// </summary>
            public CLayerCollection RecusiveLayers
            {
                get
                {
                    return m_RecusiveLayers;
                }
            }
            #endregion
        }

        /// <summary>
        /// Raster Base
        /// </summary>
        public abstract class CRasterLayer : CLayer
        {
            #region DllImport
            [DllImport("TileMapEngine_64.dll", EntryPoint = "RasterLayer_Export", CharSet = CharSet.Ansi)]
            private static extern bool RasterLayer_Export(ulong hLayer, String filePath, int height, int width, bool useRatio, int exportEPSGCode = 0, int boundaryEPSGCode = 0, double[] boundary = null);
            #endregion

            #region Constructor

            /// <summary>
            /// Raster layers are only built inside the assembly, through the concrete subclasses
            /// below.
            /// </summary>
            internal CRasterLayer(CGeoDatabase db, ulong hLayer)
                : base(db, hLayer)
            {
            }

            #endregion

            #region Member function

            /// <summary>
            /// 輸出影像
            /// </summary>
            /// <param name="filePath">存檔路徑</param>
            /// <param name="height">高(pixel)</param>
            /// <param name="width">寬(pixel)</param>
            /// <param name="useRatio">use img height as filter</param>
            /// <param name="exportEPSGCode">Export epsg (0時為當地投影)</param>
            /// <param name="boundaryEPSGCode">boundaryEPSGCode (0時為當地投影)</param>
            /// <param name="boundary">輸出範圍</param>
            /// <returns></returns>
            public bool Export(String filePath, int height, int width, bool useRatio, int exportEPSGCode = 0, int boundaryEPSGCode = 0, GeoBoundary boundary = null)
            {
                // With no boundary, a null array is passed so that no extent is sent; otherwise
                // the four slots are west, north, east, south.
                double[] data = null;
                if (boundary != null)
                {
                    data = new double[4];
                    data[0] = boundary.west;
                    data[1] = boundary.north;
                    data[2] = boundary.east;
                    data[3] = boundary.south;
                }
                return RasterLayer_Export(m_hLayer, filePath, height, width, useRatio, exportEPSGCode, boundaryEPSGCode, data);
            }

            /// <summary>
            /// 為影像製作Geo reference檔
            /// </summary>
            /// <param name="filePath">影像檔路徑</param>
            /// <param name="boundary">範圍</param>
            /// <returns></returns>
            public static bool MakeGeoReference(String filePath, GeoBoundary boundary)
            {
                // Writes a six-line world file beside the image; it returns false for an
                // unsupported extension, an image with zero width or height, or any exception,
                // which is swallowed.
                bool ret = false;
                try
                {
                    // The image is opened only to read its pixel size; FromFile throws for a
                    // missing or unreadable file, and the catch turns that into false.
                    using (System.Drawing.Image img = System.Drawing.Image.FromFile(filePath))
                    {
                        string extName = System.IO.Path.GetExtension(filePath);
                        // Only four extensions map to a world-file extension, compared
                        // case-insensitively; anything else, such as .jpeg or .tiff, empties
                        // extName and nothing is written.
                        if (extName.Equals(".jpg", StringComparison.CurrentCultureIgnoreCase))
                            extName = ".jgw";
                        else if (extName.Equals(".jp2", StringComparison.CurrentCultureIgnoreCase))
                            extName = ".j2w";
                        else if (extName.Equals(".tif", StringComparison.CurrentCultureIgnoreCase))
                            extName = ".tfw";
                        else if (extName.Equals(".png", StringComparison.CurrentCultureIgnoreCase))
                            extName = ".pgw";
                        else
                            extName = "";
                        if (extName != "" && img.Width > 0 && img.Height > 0)
                        {
                            // The world file shares the image's folder and base name, so a.png
                            // gives a.pgw, and an existing file is overwritten because append is
                            // false.
                            System.IO.StreamWriter sw = new System.IO.StreamWriter(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(filePath), System.IO.Path.GetFileNameWithoutExtension(filePath) + extName), false, Encoding.Default);
                            // The first value is the pixel width in map units: a boundary 1000
                            // wide over a 500-pixel-wide image gives 2.
                            sw.WriteLine((boundary.Width / Convert.ToDouble(img.Width)).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            // The two zero values are the rotation terms, so the image is written
                            // as north-up with no skew.
                            sw.WriteLine("0");
                            sw.WriteLine("0");
                            // The pixel height is negated because image rows run downward; a
                            // boundary 800 high over 400 pixels gives -2.
                            sw.WriteLine((boundary.Height / Convert.ToDouble(img.Height) * -1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                            // The last two values place the top-left pixel at the boundary's west
                            // and north edges; InvariantCulture keeps a dot as the decimal
                            // separator whatever the system culture is.
                            sw.WriteLine(boundary.west.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            sw.WriteLine(boundary.north.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            sw.Close();
                            ret = true;
                        }

                    }
                }
                catch (Exception) { }
                return ret;
            }

            #endregion

        }

        /// <summary>
        /// 自定義圖層
        /// </summary>
        public class CRasterLayer_Base : CRasterLayer
        {
            /// <summary>
            /// Adds no members of its own; export, georeferencing and all layer queries come from
            /// CRasterLayer and CLayer.
            /// </summary>
            internal CRasterLayer_Base(CGeoDatabase db, ulong hLayer)
                : base(db, hLayer)
            {

            }
        }

        /// <summary>
        /// Adds no members; all its behavior comes from CRasterLayer and CLayer acting on the
        /// handle it is given.
        /// </summary>
        public class CRasterLayer_WMS : CRasterLayer
        {
            internal CRasterLayer_WMS(CGeoDatabase db, ulong hLayer)
                : base(db, hLayer)
            {

            }
        }

        /// <summary>
        /// Adds no members; all its behavior comes from CRasterLayer and CLayer acting on the
        /// handle it is given.
        /// </summary>
        public class CRasterLayer_WMTS : CRasterLayer
        {
            internal CRasterLayer_WMTS(CGeoDatabase db, ulong hLayer)
                : base(db, hLayer)
            {

            }
        }

        /// <summary>
        /// Adds no members; all its behavior comes from CRasterLayer and CLayer acting on the
        /// handle it is given.
        /// </summary>
        public class CRasterLayer_DWG : CRasterLayer
        {
            internal CRasterLayer_DWG(CGeoDatabase db, ulong hLayer)
                : base(db, hLayer)
            {

            }
        }
    }
}
