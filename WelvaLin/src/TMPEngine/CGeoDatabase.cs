/*
 * Wraps one native project handle from TileMapEngine_64.dll and presents it as managed objects.
 * The constructor loads the top-level layers, the flat layer list and the Oview layers once,
 * wrapping each native handle in a typed class. Later create and delete calls change the native
 * side first, then update those cached collections and clear the cache stored under the layer's
 * name. Structured arguments travel as VarStruct blobs copied into HGlobal buffers. Results come
 * back as a pointer and byte length, are copied into managed arrays, and the pointer is then
 * passed to Utility.FreeMem. A lock-guarded map from thread to session ID lets session-scoped
 * calls act for the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// 每個專案最多只能開啟一個 GeoDatabase，而一個 GeoDatabase 會含有該專案的所有資訊，也是使用者和專案接觸的窗口。
    /// 客戶端可透過 LoadProject 讀取專案檔，伺服器端則可透過傳遞過來的 hGeoDatabase 相應取得。
    /// 當完成資料讀取後，務必要呼叫類別解構函式以釋放記憶體。
    /// 物件以樹狀結構解析取出、儲存，如 GeoDatabase -> Layers -> Terrain Layer / Vector Layer / Raster Layer / Set Layer。
    /// 最後由 Set Layer 指向子物件，並擁有自己的階層。
    /// </summary>
    public class CGeoDatabase
    {
        /// <summary>
        /// Native project handle. Every extern call passes it as hDB, and only the constructor
        /// assigns it.
        /// </summary>
        internal UInt64 m_hDB;
        /// <summary>
        /// Cached top-level layers. GetLayers fills it once; after that NewLayer,
        /// NewConditionOverlayLayer and DeleteLayer insert into or remove from it directly.
        /// </summary>
        internal CLayerCollection m_Layers;
        /// <summary>
        /// Cached flat list from the native recursive query, built once by RecursiveGetLayers. No
        /// method here inserts into or removes from it afterwards, so it lists the layers present
        /// when it was built.
        /// </summary>
        internal CLayerCollection m_RecursiveLayers;
        /// <summary>
        /// Cached Oview layers, built once by GetOviewLayers and updated in place by NewOviewLayer
        /// and DeleteOviewLayer.
        /// </summary>
        internal COviewLayerCollection m_OviewLayers;
        /// <summary>
        /// 構造函式。
        /// </summary>
        internal CGeoDatabase(UInt64 hDB)
        {
            // The handle must be set before the three loaders run, because each one passes it to
            // the native side. The fields start null, so each loader builds its collection here
            // exactly once; later calls to a loader return at once.
            this.m_hDB = hDB;
            this.GetLayers();
            this.RecursiveGetLayers();
            this.GetOviewLayers();
        }
        /// <summary>
        /// 解構函式。
        /// </summary>
        ~CGeoDatabase()
        {
        }

        /// <summary>
        /// DLL function to save this geodatabase to FilePath or a new file.
        /// </summary>
        /// <param name="name">if the name is not empty, it will save to the new file. Or it will save to the original FilePath.</param>
        /// <returns>return True if success or false if it fails.</returns>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_Save(UInt64 hDB, string name);
        /// <summary>
        /// Sends a parameter blob and receives an encoded image buffer through retData and
        /// retLength. Only GetMap uses it.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_GetMap(UInt64 hDB, IntPtr paramData, Int32 paramLength, out IntPtr retData, ref Int32 retLength);
        /// <summary>
        /// These three loaders return an array of 64-bit layer handles. retLength is an element
        /// count, not a byte count, because the callers copy that many longs.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_GetLayers(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_RecursiveGetLayers(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_GetOviewLayers(UInt64 hDB, out IntPtr retData, ref Int32 retLength);

        /// <summary>
        /// A 0 result from these lookups is turned into null by GetLayer and GetOviewLayer.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_FindLayer(UInt64 hDB, string name);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_FindOviewLayer(UInt64 hDB, string name);
        /// <summary>
        /// Session layer lookup is keyed by both the session ID and the layer name.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_FindSessionLayer(UInt64 hDB, string sessionID, string layerName);

        /// <summary>
        /// Handle 0 is what ClearCache(CLayer) sends when no layer is given.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_ClearCache(UInt64 hDB, UInt64 hLayer);
        /// <summary>
        /// EntryPoint binds this second overload to a differently named export. That lets both C#
        /// declarations share one name and differ only in parameter type.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GeoDatabase_ClearCacheByName", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_ClearCache(UInt64 hDB, string layerName);

        /// <summary>
        /// GetGroup() passes the calling thread's session ID as this name argument.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_GetGroup(UInt64 hDB, string name);
        /// <summary>
        /// Like the layer loaders, this returns a count of 64-bit handles rather than a byte
        /// length.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_GetGroups(UInt64 hDB, out IntPtr retData, ref Int32 dataLength);

        /// <summary>
        /// Session layer calls take the layer setting as a blob pointer and byte length, together
        /// with the session ID that scopes the change.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_NewSessionLayer(UInt64 hDB, string sessionID, IntPtr layerData, Int32 length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_SetSessionLayerSetting(UInt64 hDB, string sessionID, string layerName, IntPtr layerData, Int32 length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_RemoveSessionLayer(UInt64 hDB, string sessionID, string layerNames);

        /// <summary>
        /// 回傳 GeoDatabase 目前的檔案路徑，若此專案尚未命名，則回傳空字串。
        /// </summary>
        public string FilePath
        {
            // A false native result yields an empty string. Otherwise ptrLength holds the byte
            // count: the bytes are copied out, the native buffer is freed, and the managed copy is
            // decoded with Encoding.Default. CachePath and WebRootPath repeat this pattern.
            get
            {
                IntPtr ptr;
                Int32 ptrLength = 0;
                if (GeoDatabase_GetFilePath(this.m_hDB, out ptr, ref ptrLength))
                {
                    byte[] data = new byte[ptrLength];
                    Marshal.Copy(ptr, data, 0, ptrLength);
                    Utility.FreeMem(ptr);
                    return Encoding.Default.GetString(data, 0, ptrLength);
                }
                else
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// The getter and setter only forward to the native handle; no managed field holds the
        /// flag.
        /// </summary>
        public Boolean EnableWFST
        {
            get
            {
                return GeoDatabase_GetWFST(this.m_hDB);
            }
            set
            {
                GeoDatabase_SetWFST(this.m_hDB, value);
            }
        }
        /// <summary>
        /// 回傳或指定快取路徑。
        /// </summary>
        public string CachePath
        {
            get
            {
                IntPtr ptr;
                Int32 ptrLength = 0;
                if (GeoDatabase_GetCachePath(this.m_hDB, out ptr, ref ptrLength))
                {
                    byte[] data = new byte[ptrLength];
                    Marshal.Copy(ptr, data, 0, ptrLength);
                    Utility.FreeMem(ptr);
                    return Encoding.Default.GetString(data, 0, ptrLength);
                }
                else
                {
                    return "";
                }
            }
            // The native setter's Boolean result is not passed back from this setter. Read
            // CachePath again to see the value the handle now holds.
            set
            {
                GeoDatabase_SetCachePath(this.m_hDB, value);
            }
        }
        /// <summary>
        /// 回傳或指定網路伺服器的根目錄路徑。
        /// </summary>
        public string WebRootPath
        {
            get
            {
                IntPtr ptr;
                Int32 ptrLength = 0;
                if (GeoDatabase_GetWebRootPath(this.m_hDB, out ptr, ref ptrLength))
                {
                    byte[] data = new byte[ptrLength];
                    Marshal.Copy(ptr, data, 0, ptrLength);
                    Utility.FreeMem(ptr);
                    return Encoding.Default.GetString(data, 0, ptrLength);
                }
                else
                {
                    return "";
                }
            }
            // As with CachePath, the setter drops the native Boolean result.
            set
            {
                GeoDatabase_SetWebRootPath(this.m_hDB, value);
            }
        }

        /// <summary>
        /// 存檔。(不傳入檔名即為存到原本路徑。內容並不會更動，若要存到其他檔名，那麼原檔名的內容也將會一起改變。可用另存新檔功能來避免此情況。)
        /// </summary>
        /// <param name="filePath">若檔名不為空字串，則會把這個專案存到新檔去。</param>
        /// <returns>回傳存檔是否成功。</returns>
        public Boolean Save(string filePath = "")
        {
            // filePath defaults to an empty string rather than null and is marshaled as an ANSI
            // string.
            return GeoDatabase_Save(this.m_hDB, filePath);
        }
        /// <summary>
        /// 從縣成共用的 Session Data 中，取出一份相對應的資料。
        /// </summary>
        internal object GetSessionData(string sessionID)
        {
            // Looks up data by an explicit session ID instead of the calling thread's. TryGetValue
            // leaves ret null when the ID is absent. A null ID makes the dictionary throw
            // ArgumentNullException, which is not caught here.
            object ret = null;

            lock (this.SessionDataCriticalSection)
            {
                this.SessionData.TryGetValue(sessionID, out ret);
            }

            return ret;
        }
        /// <summary>
        /// 新建或取代線程共用的 Session Data 的內容。
        /// </summary>
        internal Boolean SetSessionData(string sessionID, object data)
        {
            // Works as insert-or-replace. Add throws ArgumentException on a duplicate key, and the
            // catch then removes the old entry and adds the new one. For example, storing A under
            // "s1" and then B under "s1" leaves B. It returns false only when the retry also
            // throws, as with a null ID.
            Boolean ret = false;
            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    this.SessionData.Add(sessionID, data);
                    ret = true;
                }
                catch
                {
                    try
                    {
                        //Session ID 重複時覆蓋原來的物件
                        this.SessionData.Remove(sessionID);
                        this.SessionData.Add(sessionID, data);
                        ret = true;
                    }
                    catch
                    { }
                }
            }
            return ret;
        }

        /// <summary>
        /// Binds the calling managed thread to sessionID; GetSessionID, and every method that calls
        /// it, reads this map. An existing binding is overwritten through the indexer. The catch
        /// retries as remove-then-add and reports false only if that also throws. A binding stays
        /// until RemoveNowThreadSessionId runs, so later work on the same managed thread, such as a
        /// reused pool thread, still finds it.
        /// </summary>
        internal Boolean SetNowThreadSessionId(string sessionID)
        {
            Boolean ret = true;
            lock (this.SessionDataCriticalSection)
            {
                int id = Thread.CurrentThread.ManagedThreadId;

                try
                {
                    if (this.ThreadId_SessionId_Map.ContainsKey(id))
                    {
                        this.ThreadId_SessionId_Map[id] = sessionID;
                    }
                    else
                    {
                        this.ThreadId_SessionId_Map.Add(id, sessionID);
                    }
                }
                catch
                {
                    try
                    {
                        //If sessionID is already exist
                        this.ThreadId_SessionId_Map.Remove(id);
                        this.ThreadId_SessionId_Map.Add(id, sessionID);
                    }
                    catch
                    {
                        ret = false;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Removing a thread that has no binding is not an error: Dictionary.Remove returns false
        /// and nothing changes.
        /// </summary>
        internal void RemoveNowThreadSessionId()
        {
            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    this.ThreadId_SessionId_Map.Remove(Thread.CurrentThread.ManagedThreadId);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when the native call fails or any step throws, so
        /// callers must check for null. On success the blob holds a string array under "data",
        /// which is copied element by element.
        /// </summary>
        public string[] GetAllImageFormat()
        {
            string[] result = null;

            try
            {
                IntPtr ptr;
                Int32 length = 0;
                if (GeoDatabase_GetAllImageFormat(this.m_hDB, out ptr, ref length))
                {
                    byte[] data = new byte[length];
                    Marshal.Copy(ptr, data, 0, length);

                    // Parsing works on the managed copy of the bytes, so the native buffer can be
                    // freed right after FromBlob.
                    VarStruct output = new VarStruct();
                    output.FromBlob(data);
                    Utility.FreeMem(ptr);

                    VarArray arr = output["data"].GetArray();
                    result = new string[arr.GetSize()];
                    for (int i = 0; i < arr.GetSize(); i++)
                    {
                        result[i] = arr[i].GetString();
                    }
                }
            }
            catch (Exception)
            { }

            return result;
        }
        /// <summary>
        /// Same protocol as GetAllImageFormat, with tile matrix set keys under "data"; it also
        /// returns null on failure.
        /// </summary>
        public string[] GetAllTileMatrixSet()
        {
            string[] result = null;

            try
            {
                IntPtr ptr;
                Int32 length = 0;
                if (GeoDatabase_GetAllTileMatrixSet(this.m_hDB, out ptr, ref length))
                {
                    byte[] data = new byte[length];
                    Marshal.Copy(ptr, data, 0, length);

                    VarStruct output = new VarStruct();
                    output.FromBlob(data);
                    Utility.FreeMem(ptr);

                    VarArray arr = output["data"].GetArray();
                    result = new string[arr.GetSize()];
                    for (int i = 0; i < arr.GetSize(); i++)
                    {
                        result[i] = arr[i].GetString();
                    }
                }
            }
            catch (Exception)
            { }

            return result;
        }
        /// <summary>
        /// These four methods only forward the key and flag to the native handle; no managed state
        /// records them.
        /// </summary>
        public Boolean IsImageFormatOK(string key)
        {
            return GeoDatabase_IsImageFormatOK(this.m_hDB, key);
        }
        public Boolean IsTileMatrixSetOK(string key)
        {
            return GeoDatabase_IsTileMatrixSetOK(this.m_hDB, key);
        }
        public Boolean SetImageFormatOK(string key, Boolean bOK)
        {
            return GeoDatabase_SetImageFormatOK(this.m_hDB, key, bOK);
        }
        public Boolean SetTileMatrixSetOK(string key, Boolean bOK)
        {
            return GeoDatabase_SetTileMatrixSetOK(this.m_hDB, key, bOK);
        }
        /// <summary>
        /// A null layer returns false without a native call, and a null parent sends handle 0. Only
        /// the native tree changes: m_Layers and m_RecursiveLayers keep the order they were built
        /// or last edited with.
        /// </summary>
        public Boolean MoveLayer(CLayer layer, CLayer parentLayer, Int32 index)
        {
            Boolean ret = false;
            if (layer != null)
            {
                ret = GeoDatabase_MoveLayer(this.m_hDB, layer.m_hLayer, parentLayer == null ? 0 : parentLayer.m_hLayer, index);
            }
            return ret;
        }
        /// <summary>
        /// Identifies the layer by LayerID rather than m_hLayer. As with MoveLayer, the cached
        /// m_OviewLayers order is not changed.
        /// </summary>
        public Boolean MoveOviewLayer(COviewLayer layer, Int32 index)
        {
            Boolean ret = false;
            if (layer != null)
            {
                ret = GeoDatabase_MoveOviewLayer(this.m_hDB, layer.LayerID, index);
            }
            return ret;
        }
        /// <summary>
        /// The cache is cleared only after a successful native rename, using whatever name
        /// layer.Name reports at that point.
        /// </summary>
        public Boolean RenameLayer(CLayer layer, string name)
        {
            Boolean ret = false;
            if (layer != null)
            {
                ret = GeoDatabase_RenameLayer(this.m_hDB, layer.m_hLayer, name);
                if (ret)
                {
                    this.ClearCache(layer.Name);
                }
            }
            return ret;
        }
        /// <summary>
        /// After clearing the cache, CreateCacheCheckInfo runs. NewOviewLayer runs the same pair in
        /// the same order for a new layer.
        /// </summary>
        public Boolean RenameOviewLayer(COviewLayer layer, string name)
        {
            Boolean ret = false;
            if (layer != null)
            {
                ret = GeoDatabase_RenameOviewLayer(this.m_hDB, layer.LayerID, name);
                if (ret)
                {
                    this.ClearCache(layer.Name);
                    layer.CreateCacheCheckInfo();
                }
            }
            return ret;
        }
        /// <summary>
        /// StartExportProject, ExportLayer, ExportOviewLayer and EndExportProject each forward
        /// straight to the native handle. The managed side keeps no export state, so any ordering
        /// among them, if enforced, is enforced natively.
        /// </summary>
        public Boolean StartExportProject(String exportProjectDircetoryPath)
        {
            return GeoDatabase_StartExportProject(this.m_hDB, exportProjectDircetoryPath);
        }

        /// <summary>
        /// A null layer returns false with no native call; a null parent exports under handle 0.
        /// </summary>
        public Boolean ExportLayer(CLayer layer, CLayerSet parentLayer)
        {
            Boolean ret = false;
            if (layer != null)
            {
                ret = GeoDatabase_ExportLayerToProject(this.m_hDB, layer.m_hLayer, parentLayer == null ? 0 : parentLayer.m_hLayer);
            }
            return ret;
        }
        /// <summary>
        /// Unlike ExportLayer, this passes LayerID, the identifier the Oview wrappers expose, and
        /// returns false for a null layer.
        /// </summary>
        public Boolean ExportOviewLayer(COviewLayer ovLayer)
        {
            return ovLayer == null ? false : GeoDatabase_ExportOviewLayerToProject(this.m_hDB, ovLayer.LayerID);
        }

        public void EndExportProject()
        {
            GeoDatabase_EndExportProject(this.m_hDB);
        }
        /// <summary>
        /// 判斷此專案是否已被修改
        /// </summary>
        public Boolean IsModified()
        {
            // Modification state is kept on the native handle; Save and the layer edit methods in
            // this class do not track it.
            return GeoDatabase_IsModified(this.m_hDB);
        }
        /// <summary>
        /// 建立 nofity message，當 GeoDatabase 開啟時會檢查是否有 notify message，有的話就會自動顯示
        /// </summary>
        public void CreateNotifyMessage(string msg, string createTimeInMilliSecond)
        {
            // The creation time is passed as a string, unconverted.
            GeoDatabase_CreateNotifyMessage(this.m_hDB, msg, createTimeInMilliSecond);
        }
        /// <summary>
        /// 清除 notify message，若 GeoDatabase 有 notify 訊息需先清除才能存檔
        /// </summary>
        public void ClearNotifyMessage()
        {
            GeoDatabase_ClearNotifyMessage(this.m_hDB);
        }
        /// <summary>
        /// 取得一個新的 session id
        /// </summary>
        public void AllocNewSessionID(ref string sessionID)
        {
            // The ID comes back as a byte buffer that is copied, freed and decoded with
            // Encoding.Default. Unlike the path getters, there is no success flag, so the copy is
            // always attempted. The new ID is only returned: the thread-based methods see it only
            // after SetNowThreadSessionId binds it to a thread.
            IntPtr ptr;
            Int32 ptrLength = 0;
            GeoDatabase_AllocNewSessionID(this.m_hDB, out ptr, ref ptrLength);
            byte[] data = new byte[ptrLength];
            Marshal.Copy(ptr, data, 0, ptrLength);
            Utility.FreeMem(ptr);
            sessionID = Encoding.Default.GetString(data, 0, ptrLength);
        }

        /// <summary>
        /// 從縣成共用的 Session Data 中，取出一份相對應的資料。
        /// </summary>
        public object GetSessionData()
        {
            // Resolves the calling thread's session ID and reads SessionData under it. A thread
            // with no binding, or an ID with no stored data, yields null.
            object result = null;
            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID))
                    {
                        this.SessionData.TryGetValue(sessionID, out result);
                    }
                }
                catch
                { }
            }
            return result;
        }
        /// <summary>
        /// 新建或取代線程共用的 Session Data 的內容。
        /// </summary>
        public Boolean SetSessionData(object data)
        {
            // The result starts as true, so a thread with no session binding gets true even though
            // nothing is stored. With a binding, it behaves like the internal overload: insert, or
            // remove and reinsert on a duplicate key.
            Boolean ret = true;
            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID))
                    {
                        try
                        {
                            this.SessionData.Add(sessionID, data);
                        }
                        catch
                        {
                            try
                            {
                                //Session ID 重複時覆蓋原來的物件
                                this.SessionData.Remove(sessionID);
                                this.SessionData.Add(sessionID, data);
                            }
                            catch
                            {
                                ret = false;
                            }
                        }
                    }
                }
                catch
                {
                    ret = false;
                }
            }
            return ret;
        }
        /// <summary>
        /// 取得線程內容有帶的 session id 所對應的 CGroup
        /// </summary>
        public CGroup GetGroup()
        {
            // The thread's session ID is passed as the group name. A thread without a session or a
            // 0 handle gives null. The CGroup wrapper is built while the lock is held.
            CGroup grp = null;
            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID))
                    {
                        UInt64 hGroup = GeoDatabase_GetGroup(this.m_hDB, sessionID);
                        if (hGroup != 0)
                        {
                            grp = new CGroup(this, hGroup);
                        }
                    }
                }
                catch
                {
                }
            }
            return grp;
        }
        /// <summary>
        /// 建立向量檔類別。
        /// </summary>
        /// <returns>向量檔類別</returns>
        public CVectorFile CreateVectorFile()
        {
            // Each factory passes this database to the new file wrapper, except CreateImageFile,
            // whose constructor takes no arguments.
            return new CVectorFile(this);
        }
        /// <summary>
        /// 開啟指定型態的向量檔。
        /// </summary>
        /// <param name="type">欲開啟的向量檔之型態。</param>
        /// <returns>向量檔類別</returns>
        public CVectorFile CreateVectorFileWithType(SDEType type)
        {
            return new CVectorFile(this, type);
        }
        /// <summary>
        /// All three arguments have defaults, so a bare call gives empty paths and
        /// ditchPreprocessing false.
        /// </summary>
        public CSceneFile CreateSceneFile(string assetPath = "", string dbPath = "", bool ditchPreprocessing = false)
        {
            return new CSceneFile(this, assetPath, dbPath, ditchPreprocessing);
        }

        /// <summary>
        /// 新增 DWG 檔類別
        /// </summary>
        public CDWGFile CreateDWGFile()
        {
            return new CDWGFile(this);
        }
        /// <summary>
        /// 新增 SHP 檔類別
        /// </summary>
        public CSHPFile CreateSHPFile()
        {
            return new CSHPFile(this);
        }
        /// <summary>
        /// 新增 GDB 檔類別
        /// </summary>
        public CGDBFile CreateGDBFile()
        {
            return new CGDBFile(this);
        }
        /// <summary>
        /// 新增 KML 檔類別
        /// </summary>
        public CKMLFile CreateKMLFile()
        {
            return new CKMLFile(this);
        }
        /// <summary>
        /// 新增 GML 檔類別
        /// </summary>
        public CPipelineGMLFile CreateGMLFile()
        {
            return new CPipelineGMLFile(this);
        }
        /// <summary>
        /// 新增 MB TILES 檔類別
        /// </summary>
        public CMBTilesFile CreateMBTilesFile()
        {
            return new CMBTilesFile(this);
        }
        /// <summary>
        /// 新增 Image 檔類別
        /// </summary>
        public CImageFile CreateImageFile()
        {
            return new CImageFile();
        }

        /// <summary>
        /// 取得目前專案的群組圖層。
        /// </summary>
        public CGroupCollection GetGroups()
        {
            // length counts 64-bit handles: with length 3, Marshal.Copy reads 3 longs (24 bytes)
            // and three CGroup wrappers are made. The native buffer is freed only after the
            // collection is built from the managed copy. Nothing is cached, so each call makes new
            // wrappers.
            IntPtr ptr;
            Int32 length = 0;
            GeoDatabase_GetGroups(this.m_hDB, out ptr, ref length);
            long[] lptrBytes = new long[length];
            Marshal.Copy(ptr, lptrBytes, 0, length);
            List<CGroup> groups = new List<CGroup>();
            for (int i = 0; i < length; i++)
            {
                groups.Add(new CGroup(this, (UInt64)lptrBytes[i]));
            }
            CGroupCollection ret = new CGroupCollection(groups);
            Utility.FreeMem(ptr);
            return ret;
        }

        /// <summary>
        /// Handle 0 yields null without asking the native side for a type. Otherwise the native
        /// type code picks the wrapper subclass. A code that matches no case also gives null; the
        /// OV_ types are among these, since GetOviewLayer handles them. The loaders add such a null
        /// to their lists as it is.
        /// </summary>
        internal CLayer GetLayer(UInt64 hLayer)
        {
            CLayer ret = null;
            if (hLayer != 0)
            {
                LAYER_TYPE t = (LAYER_TYPE)CLayer.Layer_GetType(hLayer);
                switch (t)
                {
                    case LAYER_TYPE.SET:
                        ret = new CLayerSet(this, hLayer);
                        break;
                    case LAYER_TYPE.VECTOR_BASE:
                        ret = new CVectorLayer_Base(this, hLayer);
                        break;
                    case LAYER_TYPE.VECTOR_ORACLE:
                        ret = new CVectorLayer_Oracle(this, hLayer);
                        break;
                    case LAYER_TYPE.VECTOR_SQLSERVER:
                        ret = new CVectorLayer_SQLServer(this, hLayer);
                        break;
                    case LAYER_TYPE.VECTOR_MYSQL:
                        ret = new CVectorLayer_MySQL(this, hLayer);
                        break;
                    case LAYER_TYPE.VECTOR_POSTGRESQL:
                        ret = new CVectorLayer_PostgreSQL(this, hLayer);
                        break;

                    case LAYER_TYPE.RASTER_BASE:
                        ret = new CRasterLayer_Base(this, hLayer);
                        break;
                    case LAYER_TYPE.RASTER_WMS:
                        ret = new CRasterLayer_WMS(this, hLayer);
                        break;
                    case LAYER_TYPE.RASTER_WMTS:
                        ret = new CRasterLayer_WMTS(this, hLayer);
                        break;
                    case LAYER_TYPE.RASTER_DWG:
                        ret = new CRasterLayer_DWG(this, hLayer);
                        break;
                    case LAYER_TYPE.CUSTOM:
                        ret = new CCustomLayer(this, hLayer);
                        break;
                    default:
                        break;
                }
            }
            return ret;
        }
        /// <summary>
        /// Mirrors GetLayer for Oview handles, reading the type through
        /// COviewLayer.OVLayer_GetType. Handle 0 or a type without a case gives null.
        /// </summary>
        internal COviewLayer GetOviewLayer(UInt64 hLayer)
        {
            COviewLayer ret = null;
            if (hLayer != 0)
            {
                LAYER_TYPE t = (LAYER_TYPE)COviewLayer.OVLayer_GetType(hLayer);
                switch (t)
                {
                    case LAYER_TYPE.OV_TERRAIN:
                        ret = new COviewLayer_Terrain(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_PIPELINE:
                        ret = new COviewLayer_Pipeline(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_PHOTOGRAMMETRYMODEL:
                        ret = new COviewLayer_PhotogrammetryModel(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_POINTCLOUD:
                        ret = new COviewLayer_PointCloud(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_VECTOR:
                        ret = new COviewLayer_Vector(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_MODEL:
                        ret = new COviewLayer_Model(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_MODELSET:
                        ret = new COviewLayer_ModelSet(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_OGCI3S:
                        ret = new COviewLayer_OGCI3S(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_STREETVIEW:
                        ret = new COviewLayer_StreetViewLayer(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_SCENE:
                        ret = new COviewLayer_SceneLayer(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_PROJECTOR:
                        ret = new COviewLayer_ProjectorLayer(this, hLayer);
                        break;
                    case LAYER_TYPE.OV_DITCH:
                        ret = new COviewLayer_DitchLayer(this, hLayer);
                        break;
                    default:
                        break;
                }
            }
            return ret;
        }
        /// <summary>
        /// 尋找指定名稱的圖層。
        /// </summary>
        /// <param name="name">指定之圖層名稱</param>
        /// <returns>存在則回傳圖層類別，否則回傳 null。</returns>
        public CLayer FindLayer(string name)
        {
            // Each call wraps the found handle in a new object. Two lookups of one layer therefore
            // give two distinct wrappers, both separate from the instance held in Layers.
            UInt64 hLayer = GeoDatabase_FindLayer(this.m_hDB, name);
            return this.GetLayer(hLayer);
        }
        /// <summary>
        /// 尋找指定名稱的Oview圖層。
        /// </summary>
        /// <param name="name">指定之圖層名稱</param>
        /// <returns>存在則回傳圖層類別，否則回傳 null。</returns>
        public COviewLayer FindOviewLayer(string name)
        {
            UInt64 hLayer = GeoDatabase_FindOviewLayer(this.m_hDB, name);
            return this.GetOviewLayer(hLayer);
        }
        /// <summary>
        /// 取得線程內容有帶的 session id 資訊的 session layer
        /// </summary>
        public CLayer FindSessionLayer(string layerName)
        {
            // hLayer stays 0 when the thread has no session or the lookup throws, and GetLayer(0)
            // then returns null. The wrapper is built after the lock is released, once the handle
            // is known.
            UInt64 hLayer = 0;
            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID))
                    {
                        hLayer = GeoDatabase_FindSessionLayer(this.m_hDB, sessionID, layerName);
                    }
                }
                catch
                {
                }
            }
            return this.GetLayer(hLayer);
        }
        /// <summary>
        /// Returns at once if m_Layers already exists, so calling it after the constructor never
        /// refreshes the list. The native call gives a count of handles; each is wrapped through
        /// GetLayer before the native array is freed.
        /// </summary>
        internal void GetLayers()
        {
            if (this.m_Layers != null)
            {
                return;
            }

            Int32 length = 0;
            IntPtr ptr;
            GeoDatabase_GetLayers(this.m_hDB, out ptr, ref length);
            long[] lptrBytes = new long[length];
            Marshal.Copy(ptr, lptrBytes, 0, length);
            List<CLayer> list = new List<CLayer>();
            for (int i = 0; i < length; i++)
            {
                list.Add(this.GetLayer((UInt64)lptrBytes[i]));
            }
            this.m_Layers = new CLayerCollection(list);
            Utility.FreeMem(ptr);
        }
        /// <summary>
        /// Same build-once pattern as GetLayers, over the native recursive listing of every layer
        /// in the tree.
        /// </summary>
        internal void RecursiveGetLayers()
        {
            if (this.m_RecursiveLayers != null)
            {
                return;
            }

            Int32 length = 0;
            IntPtr ptr;
            GeoDatabase_RecursiveGetLayers(this.m_hDB, out ptr, ref length);
            long[] lptrBytes = new long[length];
            Marshal.Copy(ptr, lptrBytes, 0, length);
            List<CLayer> list = new List<CLayer>();
            for (int i = 0; i < length; i++)
            {
                list.Add(this.GetLayer((UInt64)lptrBytes[i]));
            }
            this.m_RecursiveLayers = new CLayerCollection(list);
            Utility.FreeMem(ptr);
        }
        /// <summary>
        /// Same build-once pattern, using GetOviewLayer to pick each wrapper type.
        /// </summary>
        internal void GetOviewLayers()
        {
            if (this.m_OviewLayers != null)
            {
                return;
            }

            Int32 length = 0;
            IntPtr ptr;
            GeoDatabase_GetOviewLayers(this.m_hDB, out ptr, ref length);
            long[] lptrBytes = new long[length];
            Marshal.Copy(ptr, lptrBytes, 0, length);
            List<COviewLayer> list = new List<COviewLayer>();
            for (int i = 0; i < length; i++)
            {
                list.Add(this.GetOviewLayer((UInt64)lptrBytes[i]));
            }
            this.m_OviewLayers = new COviewLayerCollection(list);
            Utility.FreeMem(ptr);
        }

        /// <summary>
        /// 取得目前專案的第一層圖層陣列。
        /// </summary>
        public CLayerCollection Layers
        {
            get
            {
                // These getters return the cached collections themselves, so edits made through
                // them change what the rest of this class sees.
                return this.m_Layers;
            }
        }
        /// <summary>
        /// 取得目前專案的所有圖層陣列。
        /// </summary>
        public CLayerCollection RecursiveLayers
        {
            get
            {
                return this.m_RecursiveLayers;
            }
        }
        /// <summary>
        /// 取得目前專案的Oview圖層。
        /// </summary>
        public COviewLayerCollection OviewLayers
        {
            get
            {
                return this.m_OviewLayers;
            }
        }

        /// <summary>
        /// 清除指定圖層之快取。
        /// </summary>
        /// <param name="layer">指定之圖層，若為空，則為此專案最上層之圖層。</param>
        public Boolean ClearCache(CLayer layer = null)
        {
            UInt64 hLayer = 0;
            if (layer != null)
            {
                hLayer = layer.m_hLayer;
            }
            return GeoDatabase_ClearCache(this.m_hDB, hLayer);
        }
        /// <summary>
        /// 根據圖層名稱清除快取, 這個方法執行動作比較快，會直接寺圖層名稱對應快取名稱直接執行刪除動作(不確定刪除後是否重建快取)
        /// </summary>
        /// <param name="layerName">要清除快取的圖層名稱</param>
        public Boolean ClearCache(string layerName)
        {
            // Every rename, create, delete and cleanup path in this class clears cache through
            // this name-based overload.
            return GeoDatabase_ClearCache(this.m_hDB, layerName);
        }

        /// <summary>
        /// Walks set layers depth first, adding each child's name before descending into it. A
        /// non-set layer adds nothing, so the caller must add the root's own name. For a set with
        /// children A and B, where A is a set holding C, the names added are A, C, B.
        /// </summary>
        void RecursiveGetLayerNames(CLayer layer, List<string> names)
        {
            if (layer is CLayerSet)
            {
                CLayerSet set = (CLayerSet)layer;
                for (int i = 0; i < set.Layers.Count; i++)
                {
                    CLayer subLayer = set.Layers[i];
                    names.Add(subLayer.Name);
                    this.RecursiveGetLayerNames(subLayer, names);
                }
            }
        }

        /// <summary>
        /// 清除不再被使用的快取。
        /// </summary>
        public void ClearUnnecessaryCache()
        {
            // Collects every layer name still in use, then clears by name each direct subfolder of
            // CachePath that is not in that list. For layers Roads (a set holding Bridges) and
            // Oview layer Terrain, with subfolders Roads, Bridges and Old, only Old is cleared.
            // Matching is exact and case-sensitive, because List.Contains uses the default string
            // comparer.
            List<string> occupiedNames = new List<string>();

            for (int i = 0; i < this.m_Layers.Count; i++)
            {
                occupiedNames.Add(this.m_Layers[i].Name);
                this.RecursiveGetLayerNames(this.m_Layers[i], occupiedNames);
            }
            // Oview layers are not walked for children, so only their own names are added.
            for (int i = 0; i < this.m_OviewLayers.Count; i++)
            {
                occupiedNames.Add(this.m_OviewLayers[i].Name);
            }

            // Needs a non-empty CachePath, because the DirectoryInfo constructor throws
            // ArgumentException on an empty string. A folder that does not exist simply skips the
            // cleanup.
            DirectoryInfo cacheDir = new DirectoryInfo(this.CachePath);
            if (cacheDir.Exists)
            {
                string[] existNames = cacheDir.GetDirectories().Select(f => f.Name).ToArray();
                for (int i = 0; i < existNames.Count(); i++)
                {
                    if (!occupiedNames.Contains(existNames[i]))
                    {
                        this.ClearCache(existNames[i]);
                    }
                }
            }
        }

        /// <summary>
        /// 新建或取代線程共用的圖層設定。對該執行緒來說，圖層有兩份。一份是此專案本來的所有圖層，另一份則是此執行緒共用的圖層。若此執行緒有對此圖層進行操作，那麼他的讀取將會取得這份被取代的圖層資料，而不是原本的圖層資料。
        /// setting 的 ID 和 name 設定尤為重要，配合 layerName 能成功地找到此筆圖層
        /// </summary>
        /// <param name="layerData">此原型在轉到 C++ 底層時，會轉成 VarStruct 型態的資料。</param>
        public Boolean NewSessionLayer(CLayerSetting layerData)
        {
            // Converts the setting to a VarStruct and hands it to the blob overload, where all
            // session checks happen.
            VarStruct layerdata = layerData.ToStruct();
            return this.NewSessionLayer(layerdata);
        }
        /// <summary>
        /// 於專案最上層新增一個圖層。
        /// </summary>
        /// <param name="layerData">此原型在轉到 C++ 底層時，會轉成 VarStruct 型態的資料。</param>
        public Boolean NewConditionOverlayLayer(VarStruct layerData)
        {
            // Creates the layer with parent handle 0, so it lands at the top level, then appends
            // the wrapper to m_Layers at index -1, the same position NewLayer uses. The two load
            // calls return at once once the collections exist. Returns the insertion result, or
            // false when GetLayer cannot wrap the returned handle.
            CLayer layer = null;
            byte[] data = layerData.ToBlob();
            // The HGlobal buffer is released right after the native call returns, so the native
            // side has only the duration of the call to read the blob.
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            UInt64 hLayer = GeoDatabase_NewLayer(this.m_hDB, ptr, data.Length, 0);
            Marshal.FreeHGlobal(ptr);
            layer = this.GetLayer(hLayer);
            if (layer != null)
            {
                this.GetLayers();
                this.RecursiveGetLayers();
                return this.m_Layers.Insert(layer, -1);
            }
            return false;
        }
        /// <summary>
        /// 新建或取代線程共用的圖層設定。對該執行緒來說，圖層有兩份。一份是此專案本來的所有圖層，另一份則是此執行緒共用的圖層。若此執行緒有對此圖層進行操作，那麼他的讀取將會取得這份被取代的圖層資料，而不是原本的圖層資料。
        /// setting 的 ID 和 name 設定尤為重要，配合 layerName 能成功地找到此筆圖層
        /// </summary>
        /// <param name="layerData">此原型在轉到 C++ 底層時，會轉成 VarStruct 型態的資料。</param>
        public Boolean NewSessionLayer(VarStruct layerData)
        {
            // Requires a thread binding with a non-empty session ID; otherwise it returns false
            // with no native call. The native call runs while SessionDataCriticalSection is held,
            // so session-layer changes from different threads are serialized on this database. An
            // exception before the native result is assigned leaves the result false.
            Boolean ret = false;

            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID) && sessionID != "")
                    {
                        byte[] data = layerData.ToBlob();
                        Int32 length = data.Length;
                        IntPtr ptr = Marshal.AllocHGlobal(length);
                        Marshal.Copy(data, 0, ptr, length);
                        ret = GeoDatabase_NewSessionLayer(this.m_hDB, sessionID, ptr, length);
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }
        /// <summary>
        /// 更改線程共用的圖層設定。對該執行緒來說，圖層有兩份。一份是此專案本來的所有圖層，另一份則是此執行緒共用的圖層。若此執行緒有對此圖層進行操作，那麼他的讀取將會取得這份被取代的圖層資料，而不是原本的圖層資料。
        /// </summary>
        /// <param name="layerData">此原型在轉到 C++ 底層時，會轉成 VarStruct 型態的資料。</param>
        public Boolean SetSessionLayerSetting(CLayerSetting layerData)
        {
            // The setting's own Name selects which session layer is replaced.
            VarStruct layerdata = layerData.ToStruct();
            return this.SetSessionLayerSetting(layerData.Name, layerdata);
        }
        /// <summary>
        /// 更改線程共用的圖層設定。對該執行緒來說，圖層有兩份。一份是此專案本來的所有圖層，另一份則是此執行緒共用的圖層。若此執行緒有對此圖層進行操作，那麼他的讀取將會取得這份被取代的圖層資料，而不是原本的圖層資料。
        /// </summary>
        /// <param name="layerData">此原型在轉到 C++ 底層時，會轉成 VarStruct 型態的資料。</param>
        /// <param name="layerName">要取代的圖層名稱</param>
        public Boolean SetSessionLayerSetting(string layerName, VarStruct layerData)
        {
            // Same session guard and locking as NewSessionLayer. layerName selects the layer, and
            // the blob carries its new setting.
            Boolean ret = false;

            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID) && sessionID != "")
                    {
                        byte[] data = layerData.ToBlob();
                        Int32 length = data.Length;
                        IntPtr ptr = Marshal.AllocHGlobal(length);
                        Marshal.Copy(data, 0, ptr, length);
                        ret = GeoDatabase_SetSessionLayerSetting(this.m_hDB, sessionID, layerName, ptr, length);
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }
        /// <summary>
        /// 移除線程內容有帶的 session id 資訊的 session layer 指定之圖層設定。
        /// </summary>
        /// <param name="layerNames">圖層名稱，以分號分隔不同圖層名稱。若此欄位為空，則移除全部圖層之線程設定。</param>
        public Boolean RemoveSessionLayer(string layerNames)
        {
            // Same session guard and locking as the other session-layer calls; the name string is
            // forwarded unchanged.
            Boolean ret = false;

            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    string sessionID;
                    if (this.GetSessionID(out sessionID) && sessionID != "")
                    {
                        ret = GeoDatabase_RemoveSessionLayer(this.m_hDB, sessionID, layerNames);
                    }
                }
                catch (Exception)
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// 新增圖層。
        /// </summary>
        /// <param name="setting">欲建立之圖層設定（建立後該設定無法再修改）。</param>
        /// <param name="parentLayer">欲加入之父層級圖層，若為空則為最上層。</param>
        /// <returns>新創出來的圖層。</returns>
        public CLayer NewLayer(CLayerSetting setting, CLayerSet parentLayer)
        {
            // Serializes the setting and hands it to the VarStruct overload.
            VarStruct data = setting.ToStruct();
            return this.NewLayer(data, parentLayer);
        }
        /// <summary>
        /// 新增圖層。
        /// </summary>
        /// <param name="setting">欲建立之圖層設定（建立後該設定無法再修改）。</param>
        /// <param name="parentLayer">欲加入之父層級圖層，若為空則為最上層。</param>
        /// <returns>新創出來的圖層。</returns>
        public CLayer NewLayer(VarStruct setting, CLayerSet parentLayer)
        {
            // Native creation comes first, and only a handle that GetLayer can wrap touches the
            // cached collections. The wrapper is appended to parentLayer.Layers when a parent is
            // given, otherwise to m_Layers; this method does not change m_RecursiveLayers. Any
            // cache already stored under the new layer's name is then cleared, so earlier cache
            // under that name does not carry over. A failed creation returns null.
            CLayer layer = null;
            byte[] data = setting.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            UInt64 hLayer = GeoDatabase_NewLayer(this.m_hDB, ptr, data.Length, parentLayer == null ? 0 : parentLayer.m_hLayer);
            Marshal.FreeHGlobal(ptr);
            layer = this.GetLayer(hLayer);
            if (layer != null)
            {
                this.GetLayers();
                this.RecursiveGetLayers();
                if (parentLayer != null)
                {
                    parentLayer.Layers.Insert(layer, -1);
                }
                else
                {
                    this.m_Layers.Insert(layer, -1);
                }
                if (layer != null)
                {
                    this.ClearCache(layer.Name);
                }
            }
            return layer;
        }
        /// <summary>
        /// 建立一個 OView 圖層。
        /// </summary>
        /// <param name="setting">圖層設定。</param>
        /// <returns>建立 OView 圖層成功時回傳該 OView 圖層指標。</returns>
        public COviewLayer NewOviewLayer(COViewLayerSetting setting)
        {
            // Copies four fields into a VarStruct: Name, the Type enum's name as text, Url, and
            // DBLayerName stored under the key ID.
            VarStruct data = new VarStruct();
            data["Name"].Set(setting.Name);
            data["Type"].Set(setting.Type.ToString());
            data["Url"].Set(setting.Url);
            data["ID"].Set(setting.DBLayerName);
            return this.NewOviewLayer(data);
        }
        /// <summary>
        /// 建立一個 OView 圖層。
        /// </summary>
        /// <param name="setting">圖層設定。</param>
        /// <returns>建立 OView 圖層成功時回傳該 OView 圖層指標。</returns>
        public COviewLayer NewOviewLayer(VarStruct setting)
        {
            // A zero handle returns null and builds no wrapper. On success the wrapper joins
            // m_OviewLayers, any cache under its name is cleared, and CreateCacheCheckInfo runs
            // after that clearing.
            COviewLayer layer = null;
            byte[] data = setting.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            UInt64 hLayer = GeoDatabase_NewOviewLayer(this.m_hDB, ptr, data.Length);
            Marshal.FreeHGlobal(ptr);
            if (hLayer > 0)
            {
                layer = this.GetOviewLayer(hLayer);
                if (layer != null)
                {
                    this.GetOviewLayers();
                    this.m_OviewLayers.Insert(layer, -1);
                    this.ClearCache(layer.Name);
                    layer.CreateCacheCheckInfo();
                }
            }
            return layer;
        }

        /// <summary>
        /// Returns the native Int64 result as is. No wrapper is made and m_OviewLayers is not
        /// changed.
        /// </summary>
        public Int64 NewStreetViewLayerFromFile(VarStruct setting)
        {
            byte[] data = setting.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            return GeoDatabase_NewStreetViewLayerFromFile(this.m_hDB, ptr, data.Length);
        }

        /// <summary>
        /// 刪除一指定圖層。
        /// </summary>
        /// <param name="layer">指定刪除圖層。</param>
        /// <returns>刪除是否成功。</returns>
        public Boolean DeleteLayer(CLayer layer)
        {
            // The parent and the name are read before the native delete, so neither lookup depends
            // on the layer's handle afterwards. On success the wrapper is removed from m_Layers
            // for a top-level layer, or from the parent's Layers otherwise, and the cache is
            // cleared under the saved name. m_RecursiveLayers is left as it was.
            Boolean ret = false;
            if (layer == null)
            {
                return ret;
            }
            CLayerSet parent = layer.GetParent();
            string layerName = layer.Name;
            ret = GeoDatabase_DeleteLayer(this.m_hDB, layer.m_hLayer);
            if (ret)
            {
                if (parent == null)
                {
                    this.m_Layers.Remove(layer);
                }
                else
                {
                    parent.Layers.Remove(layer);
                }
                this.ClearCache(layerName);
            }
            return ret;
        }
        /// <summary>
        /// 刪除一個 Oview 圖層。
        /// </summary>
        /// <param name="layer">Oview 圖層。</param>
        /// <returns>刪除是否成功。</returns>
        public Boolean DeleteOviewLayer(COviewLayer layer)
        {
            // Passes m_hLayer to the delete, where the move, rename and export calls pass LayerID.
            // The cached list and the cache are updated only when the native delete succeeds.
            Boolean ret = false;
            if (layer == null)
            {
                return ret;
            }
            string layerName = layer.Name;
            ret = GeoDatabase_DeleteOviewLayer(this.m_hDB, layer.m_hLayer);
            if (ret)
            {
                this.m_OviewLayers.Remove(layer);
                this.ClearCache(layerName);
            }
            return ret;
        }

        /// <summary>
        /// Packs the request into a VarStruct: name, EPSG code, pixel width and height, viewport,
        /// dpi and the calling thread's session ID. When the thread has none, GetSessionID sets the
        /// ID to null and an empty string is sent instead. Returns null when the native call fails.
        /// </summary>
        public Image GetMap(string name, int epsgCode, Size imageSize, GeoBoundary viewport, Int32 dpi = 96)
        {
            Image ret = null;

            VarStruct data = new VarStruct();
            string sessionID = "";
            this.GetSessionID(out sessionID);
            data["name"].Set(name);
            data["epsgcode"].Set(epsgCode);
            data["imagesizex"].Set(imageSize.Width);
            data["imagesizey"].Set(imageSize.Height);
            data["viewport"].Set(viewport);
            data["dpi"].Set(dpi);
            data["sessionid"].Set(sessionID == null ? "" : sessionID);

            byte[] param = data.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(param.Length);
            Marshal.Copy(param, 0, ptr, param.Length);

            IntPtr dataptr;
            Int32 dataLength = 0;
            if (GeoDatabase_GetMap(this.m_hDB, ptr, param.Length, out dataptr, ref dataLength))
            {
                byte[] retdata = new byte[dataLength];
                Marshal.Copy(dataptr, retdata, 0, dataLength);
                Utility.FreeMem(dataptr);
                // The MemoryStream is not disposed, because GDI+ needs the stream behind
                // Image.FromStream to stay open for the image's lifetime.
                ret = Image.FromStream(new MemoryStream(retdata));
            }
            // The parameter buffer is freed on both the success and failure paths, after the
            // native call has finished.
            Marshal.FreeHGlobal(ptr);

            return ret;
        }


        /// <summary>
        /// Each boundary goes into the "boundarys" array in order; the zoom range, recursion flag
        /// and thread count travel as plain values. boundarys is passed by ref but only read.
        /// WMTSProgress, WMTSClearName and WMTSIsNameAlive take the same name string.
        /// </summary>
        public Boolean GenerateWMTS(string name, string layerName, Int64 epsgCode, ref GeoBoundary[] boundarys, Int64 minZoom, Int64 maxZoom, Boolean recursiveSubLayers = false, Int64 threadCount = 0)
        {
            VarStruct data = new VarStruct();
            data["name"].Set(name);
            data["layername"].Set(layerName);
            data["epsgcode"].Set(epsgCode);
            VarArray arr = data["boundarys"].CreateArray(boundarys.Length);
            for (int i = 0; i < boundarys.Length; i++)
            {
                arr[i].Set(boundarys[i]);
            }
            data["minzoom"].Set(minZoom);
            data["maxzoom"].Set(maxZoom);
            data["bRecursiveSubLayers"].Set(recursiveSubLayers);
            data["threadcount"].Set(threadCount);

            byte[] param = data.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(param.Length);
            Marshal.Copy(param, 0, ptr, param.Length);

            return GeoDatabase_GenerateWMTS(this.m_hDB, ptr, param.Length);
        }

        public double WMTSProgress(string name, ref string msg)
        {
            // The StringBuilder gives the native side a 256-character buffer for the status text;
            // the returned double is passed through unchanged.
            StringBuilder sb = new StringBuilder("test", 256);
            double result = GeoDatabase_WMTSProgress(this.m_hDB, name, sb);
            msg = sb.ToString();
            return result;
        }

        /// <summary>
        /// Reads three parallel arrays, names, msgs and percents, from one blob. The size comes
        /// from names, so index i in each output array describes the same entry; with two entries,
        /// names[1], msgs[1] and percents[1] all come from position 1. The caller's arrays are
        /// replaced, not filled.
        /// </summary>
        public void WMTSProgressAll(ref string[] names, ref string[] msgs, ref double[] percents)
        {
            IntPtr ptr;
            Int32 length = 0;
            GeoDatabase_WMTSProgressAll(this.m_hDB, out ptr, ref length);
            byte[] data = new byte[length];
            Marshal.Copy(ptr, data, 0, length);
            VarStruct v = new VarStruct();
            v.FromBlob(data);
            VarArray narray = v["names"].GetArray();
            VarArray marray = v["msgs"].GetArray();
            VarArray garray = v["percents"].GetArray();
            var size = narray.GetSize();

            names = new string[size];
            msgs = new string[size];
            percents = new double[size];

            for (int i = 0; i < size; i++)
            {
                names[i] = narray[i].GetString();
                msgs[i] = marray[i].GetString();
                percents[i] = garray[i].GetDouble();
            }
        }

        /// <summary>
        /// Pause, resume and the two clear calls act on the native handle only; nothing on the
        /// managed side tracks which names exist.
        /// </summary>
        public void WMTSPause()
        {
            GeoDatabase_WMTSPause(this.m_hDB);
        }
        public void WMTSResume()
        {
            GeoDatabase_WMTSResume(this.m_hDB);
        }
        public void WMTSClearName(string name)
        {
            GeoDatabase_WMTSClearName(this.m_hDB, name);
        }
        public void WMTSClearAllNames()
        {
            GeoDatabase_WMTSClearAllNames(this.m_hDB);
        }
        public Boolean WMTSIsNameAlive(string name)
        {
            return GeoDatabase_WMTSIsNameAlive(this.m_hDB, name);
        }


        /// <summary>
        /// 轉換幾何體的座標系統。
        /// </summary>
        /// <param name="geo">參照的幾何體。</param>
        /// <param name="fromEPSG">目前坐標系統 (若無法確定原始坐標系統，可填入 0，讓 PostGIS 自動判斷)。</param>
        /// <param name="toEPSG">欲轉換的坐標系統。</param>
        /// <returns>是否轉換成功。</returns>
        public Boolean TransferGeomety(ref GeoField geo, Int32 fromEPSG, int toEPSG)
        {
            // Sends the geometry under "Geo" with both EPSG codes. On success geo is replaced with
            // a new GeoField read from the result's "Geo", so the caller's variable then refers to
            // a new object. On failure geo is left unchanged and false is returned.
            Boolean ret = false;

            VarStruct param = new VarStruct();
            geo.SetStruct(param["Geo"]);
            param["FromEPSG"].Set(fromEPSG);
            param["ToEPSG"].Set(toEPSG);

            byte[] data = param.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);

            IntPtr resultPtr;
            Int32 resultLength = 0;
            if (GeoDatabase_TransferGeometry(this.m_hDB, ptr, data.Length, out resultPtr, ref resultLength))
            {
                byte[] resultData = new byte[resultLength];
                Marshal.Copy(resultPtr, resultData, 0, resultLength);
                Utility.FreeMem(resultPtr);
                VarStruct result = new VarStruct();
                result.FromBlob(resultData);
                geo = GeoField.FromStruct(result["Geo"]);
                ret = true;
            }
            Marshal.FreeHGlobal(ptr);

            return ret;
        }
        /// <summary>
        /// 轉換幾何體的座標系統。
        /// </summary>
        /// <param name="geo">參照的幾何體。</param>
        /// <param name="fromEPSG">目前坐標系統 (若無法確定原始坐標系統，可填入 0，讓 PostGIS 自動判斷)。</param>
        /// <param name="toEPSG">欲轉換的坐標系統。</param>
        /// <returns>是否轉換成功。</returns>
        public Boolean TransferGeomety(ref GeoPoint geo, Int32 fromEPSG, int toEPSG)
        {
            // Wraps the point, converts it through the GeoField overload, then copies the result
            // back into the caller's own GeoPoint with CopyFrom. Other references to that same
            // object therefore see the new coordinates.
            GeoField pt = GeoField.Wrap(geo);
            if(!this.TransferGeomety(ref pt, fromEPSG, toEPSG))
            {
                return false;
            }

            GeoField.GeoPoint result = pt as GeoField.GeoPoint;
            geo.CopyFrom(result.Unwrap());
            return true;
        }
        /// <summary>
        /// 列出指定連線 (虛擬) DBMS 中的所有圖層名稱。
        /// </summary>
        /// <param name="layers">回傳此 (虛擬) DBMS 中的所有圖層名稱。</param>
        /// <param name="setting">DBMS 連線設定。</param>
        /// <returns>是否執行成功。</returns>
        public Boolean GetVectorLayersFromDB(ref string[] layers, DBSetting setting)
        {
            // Copies the four connection fields into the keys DBType, Url, Username and Password.
            // GetFieldDefinesFromDB, GetGeoFieldsFromDB and CreateView use the same keys.
            VarStruct data = new VarStruct();
            data["DBType"].Set(setting.DBType);
            data["Url"].Set(setting.Url);
            data["Username"].Set(setting.Username);
            data["Password"].Set(setting.Password);
            return this.GetVectorLayersFromDB(ref layers, ref data);
        }
        /// <summary>
        /// 列出指定連線 (虛擬) DBMS 中的所有圖層名稱。
        /// </summary>
        /// <param name="layers">回傳此 (虛擬) DBMS 中的所有圖層名稱。</param>
        /// <param name="setting">DBMS 連線設定。</param>
        /// <returns>是否執行成功。</returns>
        public Boolean GetVectorLayersFromDB(ref string[] layers, ref VarStruct setting)
        {
            // layers is replaced only on success; after a failure it keeps whatever the caller
            // passed in. setting is passed by ref but only serialized.
            Boolean ret = false;

            byte[] data = setting.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);

            IntPtr result;
            Int32 resultLength = 0;
            ret = GeoDatabase_GetVectorLayersFromDB(this.m_hDB, ptr, data.Length, out result, ref resultLength);
            if (ret)
            {
                byte[] resultData = new byte[resultLength];
                VarStruct retdata = new VarStruct();
                Marshal.Copy(result, resultData, 0, resultLength);
                retdata.FromBlob(resultData);
                VarArray ary = retdata["Layers"].GetArray();
                layers = new string[ary.GetSize()];
                for (int i = 0; i < layers.Length; i++)
                {
                    layers[i] = ary[i].GetString();
                }
            }

            return ret;
        }
        /// <summary>
        /// 列出指定資料表中的所有屬性名稱。
        /// </summary>
        /// <param name="tableName">資料表名稱。</param>
        /// <param name="setting">DBMS 連線設定。</param>
        /// <param name="fieldNames">屬性名稱。</param>
        /// <param name="fieldTypes">屬性型態。</param>
        /// <returns>是否執行成功。</returns>
        public Int32 GetFieldDefinesFromDB(string tableName, DBSetting setting, ref List<string> fieldNames, ref List<FIELD_TYPE> fieldTypes)
        {
            // Both lists are cleared first, so afterwards they hold only this call's results. The
            // native Int32 is returned as is, but the result blob is read whatever its value.
            // Names and types are paired by index, each type read as an Int32 and cast to
            // FIELD_TYPE; for two fields, fieldNames[1] and fieldTypes[1] describe the second.
            Int32 ret = -1;

            fieldNames.Clear();
            fieldTypes.Clear();

            VarStruct param = new VarStruct();
            VarStruct result = new VarStruct();
            IntPtr ptr, resultptr;
            Int32 length, resultlength = 0;

            param["DBType"].Set(setting.DBType);
            param["Url"].Set(setting.Url);
            param["Username"].Set(setting.Username);
            param["Password"].Set(setting.Password);
            byte[] data = param.ToBlob();
            length = data.Length;
            ptr = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, ptr, length);

            ret = GeoDatabase_GetFieldDefinesFromDB(this.m_hDB, tableName, ptr, length, out resultptr, ref resultlength);

            data = new byte[resultlength];
            Marshal.Copy(resultptr, data, 0, resultlength);
            result.FromBlob(data);
            VarArray names = result["FieldNames"].GetArray();
            VarArray types = result["FieldTypes"].GetArray();
            for (int i = 0; i < names.GetSize(); i++)
            {
                fieldNames.Add(names[i].GetString());
                fieldTypes.Add((FIELD_TYPE)types[i].GetInt32());
            }

            Marshal.FreeHGlobal(ptr);

            return ret;
        }
        /// <summary>
        /// 列出指定資料表中的所有幾何體名稱。
        /// </summary>
        /// <param name="tableName">資料表名稱。</param>
        /// <param name="setting">DBMS 連線設定。</param>
        /// <param name="geoFieldNames">回傳所有幾何體名稱。</param>
        /// <returns>是否執行成功。</returns>
        public Int32 GetGeoFieldsFromDB(string tableName, DBSetting setting, ref List<string> geoFieldNames)
        {
            // Same flow as GetFieldDefinesFromDB, reading only the "GeoFieldNames" array into the
            // cleared list.
            Int32 ret = -1;

            geoFieldNames.Clear();

            VarStruct param = new VarStruct();
            VarStruct result = new VarStruct();
            IntPtr ptr, resultptr;
            Int32 length, resultlength = 0;

            param["DBType"].Set(setting.DBType);
            param["Url"].Set(setting.Url);
            param["Username"].Set(setting.Username);
            param["Password"].Set(setting.Password);
            byte[] data = param.ToBlob();
            length = data.Length;
            ptr = Marshal.AllocHGlobal(length);
            Marshal.Copy(data, 0, ptr, length);

            ret = GeoDatabase_GetGeoFieldsFromDB(this.m_hDB, tableName, ptr, length, out resultptr, ref resultlength);

            data = new byte[resultlength];
            Marshal.Copy(resultptr, data, 0, resultlength);
            result.FromBlob(data);
            VarArray names = result["GeoFieldNames"].GetArray();
            for (int i = 0; i < names.GetSize(); i++)
            {
                geoFieldNames.Add(names[i].GetString());
            }

            Marshal.FreeHGlobal(ptr);

            return ret;
        }
        /// <summary>
        /// 建立 oracle 的 view。
        /// </summary>
        /// <param name="setting">Oracle 連線設定。</param>
        /// <param name="viewName">欲建立的 View 名稱。</param>
        /// <param name="tableName">資料庫中實際存在的資料表名稱。若 View 名稱存在，此欄位可為空。</param>
        /// <param name="fieldNames">欲建立於檢視表內的欄位名稱。若 View 名稱存在，此欄位可為空。</param>
        /// <param name="whereClause">定義檢視表內欄位資料範圍。若 View 名稱存在，此欄位可為空。</param>
        public Boolean CreateView(DBSetting setting, string viewName, string tableName, List<string> fieldNames, string whereClause = "")
        {
            // Builds one VarStruct with the connection keys, view and table names, the where
            // clause and a FieldNames array in list order. An empty list is sent as an array of
            // size 0.
            VarStruct data = new VarStruct();
            data["DBType"].Set(setting.DBType);
            data["Url"].Set(setting.Url);
            data["Username"].Set(setting.Username);
            data["Password"].Set(setting.Password);
            data["ViewName"].Set(viewName);
            data["TableName"].Set(tableName);
            data["WhereClause"].Set(whereClause);
            VarArray arr = data["FieldNames"].CreateArray(fieldNames.Count);
            for (int i = 0; i < fieldNames.Count; i++)
            {
                arr[i].Set(fieldNames[i]);
            }

            byte[] param = data.ToBlob();
            Int32 length = param.Length;
            IntPtr ptr = Marshal.AllocHGlobal(length);
            Marshal.Copy(param, 0, ptr, length);
            Boolean ret = GeoDatabase_CreateView(this.m_hDB, ptr, length);
            Marshal.FreeHGlobal(ptr);
            return ret;
        }

        /// <summary>
        /// 轉換幾何體的座標系統。
        /// </summary>
        /// <param name="geo">參照的幾何體。</param>
        /// <param name="fromEPSG">目前坐標系統 (若無法確定原始坐標系統，可填入 0，讓 PostGIS 自動判斷)。</param>
        /// <param name="toEPSG">欲轉換的坐標系統。</param>
        /// <returns>是否轉換成功。</returns>
        public Boolean TransferGeomety(ref GeoPolyline geo, Int32 fromEPSG, int toEPSG)
        {
            GeoField l = GeoField.Wrap(geo);
            if (!this.TransferGeomety(ref l, fromEPSG, toEPSG))
            {
                return false;
            }

            GeoField.GeoPolyline result = l as GeoField.GeoPolyline;
            geo.CopyFrom(result.Unwrap());
            return true;
        }
        /// <summary>
        /// 轉換幾何體的座標系統。
        /// </summary>
        /// <param name="geo">參照的幾何體。</param>
        /// <param name="fromEPSG">目前坐標系統 (若無法確定原始坐標系統，可填入 0，讓 PostGIS 自動判斷)。</param>
        /// <param name="toEPSG">欲轉換的坐標系統。</param>
        /// <returns>是否轉換成功。</returns>
        public Boolean TransferGeomety(ref GeoPolygonSet geo, Int32 fromEPSG, int toEPSG)
        {
            GeoField pl = GeoField.Wrap(geo);
            if (!this.TransferGeomety(ref pl, fromEPSG, toEPSG))
            {
                return false;
            }

            GeoField.GeoPolygonSet result = pl as GeoField.GeoPolygonSet;
            geo.CopyFrom(result.Unwrap());
            return true;
        }

        /// <summary>
        /// Success here is a positive int rather than a Boolean. Otherwise it follows
        /// GetAllImageFormat and returns null on failure or exception.
        /// </summary>
        public string[] GetLayoutNames()
        {
            string[] result = null;

            try
            {
                IntPtr ptr;
                Int32 length = 0;
                if (GeoDatabase_GetLayoutNames(this.m_hDB, out ptr, ref length) > 0)
                {
                    byte[] data = new byte[length];
                    Marshal.Copy(ptr, data, 0, length);

                    VarStruct output = new VarStruct();
                    output.FromBlob(data);
                    Utility.FreeMem(ptr);

                    VarArray arr = output["data"].GetArray();
                    result = new string[arr.GetSize()];
                    for (int i = 0; i < arr.GetSize(); i++)
                    {
                        result[i] = arr[i].GetString();
                    }
                }
            }
            catch (Exception)
            { }

            return result;
        }
        /// <summary>
        /// Copies six keys from GetDefaultPrinterInfo; PAPER and DPI stay at their defaults.
        /// GetDefaultPrinterInfo swallows errors, so this still runs on an empty struct.
        /// </summary>
        public ServerPrintArgs.PRINTERINFO GetDefaultPrinterInfoParam()
        {
            ServerPrintArgs.PRINTERINFO pInfo = new ServerPrintArgs.PRINTERINFO();
            VarStruct result = this.GetDefaultPrinterInfo();
            pInfo.PRINTER_NAME = result["PRINTER_NAME"].GetString();
            pInfo.PAPER_HEIGHT = result["PAPER_HEIGHT"].GetInt32();
            pInfo.PAPER_WIDTH = result["PAPER_WIDTH"].GetInt32();
            pInfo.ORIENTATION = result["ORIENTATION"].GetString();
            pInfo.DPIX = result["DPIX"].GetInt32();
            pInfo.DPIY = result["DPIY"].GetInt32();
            return pInfo;
        }
        /// <returns>PRINTER_NAME
        /// PAPER（Custom）,A4, A3, A2, A1, A0, B4, B3, B2, B1, B0
        /// PAPER_HEIGHT
        /// PAPER_WIDTH
        /// ORIENTATION（Portrait, Landscape）
        /// DPIX（WIDTH: (int) PAPER_WIDTH*DPIX/25.4）
        /// DPIY（HEIGHT: (int) PAPER_HEIGHT*DPIY/25.4）</returns>
        public VarStruct GetDefaultPrinterInfo()
        {
            // Any exception yields an empty VarStruct, not null. The summary's formulas convert
            // millimetres to pixels: a width of 210 at 300 DPIX gives (int)(210*300/25.4) = 2480.
            VarStruct rtn = new VarStruct();
            try
            {
                IntPtr ptr;
                Int32 length = 0;
                GeoDatabase_GetDefaultPrinterInfo(this.m_hDB, out ptr, ref length);
                byte[] data = new byte[length];
                Marshal.Copy(ptr, data, 0, length);

                rtn.FromBlob(data);
                Utility.FreeMem(ptr);
            }
            catch (Exception)
            { }

            return rtn;
        }
        /// <summary>
        /// Round-trips through JSON: ToJson builds the text, and FromJson parses it into the
        /// VarStruct that the other overload sends.
        /// </summary>
        public Boolean Print(ServerPrintArgs param)
        {
            VarStruct data = new VarStruct();
            data.FromJson(param.ToJson());
            return this.Print(data);
        }
        public Boolean Print(VarStruct param)
        {
            // A thread without a session sends an empty string, so the native call gets a non-null
            // session ID in that case. Only the lookup is locked; unlike the session-layer calls,
            // the print itself runs outside SessionDataCriticalSection.
            string sessionID = null;

            lock (this.SessionDataCriticalSection)
            {
                try
                {
                    if(!this.GetSessionID(out sessionID))
                    {
                        sessionID = "";
                    }
                }
                catch (Exception)
                {
                }
            }

            byte[] data = param.ToBlob();
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);

            Boolean ret = GeoDatabase_Print(this.m_hDB, ptr, data.Length, sessionID);
            Marshal.FreeHGlobal(ptr);

            return ret;
        }
        /// <summary>
        /// When the thread has no binding, TryGetValue sets sessionID to null and false is
        /// returned. A binding to an empty ID still returns true, which is why the session-layer
        /// methods also test for an empty ID.
        /// </summary>
        public Boolean GetSessionID(out string sessionID)
        {
            Boolean ret = false;

            lock (this.SessionDataCriticalSection)
            {
                // The lock is reentrant, so callers in this class that already hold
                // SessionDataCriticalSection around this call are unaffected.
                if (this.ThreadId_SessionId_Map.TryGetValue(Thread.CurrentThread.ManagedThreadId, out sessionID))
                {
                    ret = true;
                }
            }

            return ret;
        }
        #region 以下部分只可在產生的 DLL 檔才能使用
        /// <summary>
        /// 計算快取大小上限，快取分頁形式時計算到單一圖層即可。
        /// </summary>
        public void CalculateTotalCacheSize()
        {
            GeoDatabase_CalculateTotalCacheSize(this.m_hDB);
        }
        /// <summary>
        /// 回傳或指定目前的快取是否為刪舊存新模式。
        /// </summary>
        public Boolean IsCacheReplacement
        {
            // The getter and setter go straight to native calls; no value is cached on the managed
            // side.
            get
            {
                return GeoDatabase_IsCacheReplacement(this.m_hDB);
            }
            set
            {
                GeoDatabase_SetCacheReplacement(this.m_hDB, value);
            }
        }

        /// <summary>
        /// 回傳或指定每個 DLL 目前所能使用的快取資料量上限。
        /// </summary>
        public UInt64 CacheCapacityLimit
        {
            // The value is a byte count (the native parameter is named limitBytes), and the setter
            // drops the native Int32 result.
            get
            {
                return GeoDatabase_GetCacheCapacityLimit(this.m_hDB);
            }
            set
            {
                GeoDatabase_SetCacheCapacityLimit(this.m_hDB, value);
            }
        }
        /// <summary>
        /// 回傳或指定目前的 sqlite db 的 retry 設定。
        /// </summary>
        public Boolean SetSQLiteRetrySetting(Int32 retryMilliseconds, Int32 retryTimes)
        {
            // The retry interval and count are passed unchanged, and the native Boolean is
            // returned.
            return GeoDatabase_SetSQLiteRetrySetting(this.m_hDB, retryMilliseconds, retryTimes);
        }
        /// <summary>
        /// 清除能力書快取檔
        /// </summary>
        public void ClearCapabilitiesCache()
        {
            GeoDatabase_ClearCapabilitiesCache(this.m_hDB);
        }
        public String CapabilitiesGeneratorState()
        {
            // A 256-character buffer is supplied with 256 as the maximum length, and the state
            // text is whatever the native side wrote into it.
            StringBuilder sb = new StringBuilder(256);
            GeoDatabase_GetCapabilitiesGeneratorState(this.m_hDB, sb, 256);
            return sb.ToString();
        }
        public void LoadCapabilityCache(Boolean clearCache = false)
        {
            GeoDatabase_LoadCapabilityCache(this.m_hDB, clearCache);
        }
        /// <summary>
        /// 回傳或指定目前的 sqlite db 的 retry 設定。
        /// </summary>
        public Boolean GetSQLiteRetrySetting(ref Int32 retryMilliseconds, ref Int32 retryTimes)
        {
            // Both values are in-out refs that the native call fills.
            return GeoDatabase_GetSQLiteRetrySetting(this.m_hDB, ref retryMilliseconds, ref retryTimes);
        }
        #endregion

        #region VR Functions

        /// <summary>
        /// The return value is the byte length of the mesh buffer placed in retData; callers treat
        /// 0 as failure.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 LocalModelEngine_GetMesh(string filePath, string fileFormat, string targetFileName, out IntPtr retData);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 DefaultPhotogrammetryModelMaker_ExportMeshToGlb(IntPtr pVertices, Int32 vertexCount, IntPtr pIndex, Int32 indexCount, string textureParameter, out IntPtr retData);

        /// <summary>
        /// 從檔案讀取 Mesh
        /// </summary>
        private Boolean GetMeshFromFileImplement(string filePath, string fileFormat, string targetFileName, out byte[] meshData)
        {
            // A zero length from the native call is treated as failure and leaves meshData null.
            // Otherwise the mesh bytes are copied into a new array before the native buffer is
            // freed. The zip wrapper passes "zip" and an entry name; the plain-file wrapper passes
            // two empty strings.
            meshData = null;
            IntPtr meshDataPointer;
            Int32 meshDataLength = LocalModelEngine_GetMesh(filePath, fileFormat, targetFileName, out meshDataPointer);
            if (meshDataLength == 0)
            {
                return false;
            }
            meshData = new byte[meshDataLength];
            Marshal.Copy(meshDataPointer, meshData, 0, meshDataLength);
            Utility.FreeMem(meshDataPointer);
            return true;
        }
        /// <summary>
        /// 建構優化 Glb 模型
        /// </summary>
        public Boolean ExportPhotogrammetryModelMeshToGlb(Byte[] pVertices, Byte[] pIndex, VarStruct param, out byte[] glbData)
        {
            // Both input arrays are copied into HGlobal buffers, which are freed right after the
            // native call whatever its outcome. The lengths passed are the byte counts of those
            // arrays. param is sent as JSON text, not as a blob. A zero result size means failure
            // and leaves glbData null.
            glbData = null;
            IntPtr glbPtr, verticesPtr, IndexPtr;

            Int32 verticesLength = pVertices.Length;
            verticesPtr = Marshal.AllocHGlobal(verticesLength);
            Marshal.Copy(pVertices, 0, verticesPtr, verticesLength);
            Int32 indexLength = pIndex.Length;
            IndexPtr = Marshal.AllocHGlobal(indexLength);
            Marshal.Copy(pIndex, 0, IndexPtr, indexLength);

            int retdataSize = DefaultPhotogrammetryModelMaker_ExportMeshToGlb(verticesPtr, verticesLength, IndexPtr, indexLength, param.ToJson(), out glbPtr);
            Marshal.FreeHGlobal(verticesPtr);
            Marshal.FreeHGlobal(IndexPtr);
            if (retdataSize == 0)
            {
                return false;
            }
            glbData = new byte[retdataSize];
            Marshal.Copy(glbPtr, glbData, 0, retdataSize);
            Utility.FreeMem(glbPtr);
            return true;
        }

        /// <summary>
        /// Takes no database handle; the cost callback is marshaled to the native side as a
        /// function pointer.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool PathFinding_VRP(CostFunc a_CostFunc, IntPtr InputData, Int32 InputDataLength, out IntPtr ResponseData, ref Int32 ResponseDataLength);

        /// <summary>
        /// 取得路徑規劃結果
        /// </summary>
        /// <param name="a_CostFunc">代價計算函式</param>
        /// <param name="param">角色的基本參數</param>
        /// <param name="result">最終得到的結果，內容包含內插過的完整路徑</param>
        /// <returns>是否有考慮內插得到足夠厚度的路徑。若否，則可能有部分路線緊鄰障礙物</returns>
        public Boolean VRPPathFinding(CostFunc a_CostFunc, VarStruct param, out VarStruct result)
        {
            // An empty parameter blob returns false without calling the native side, and result
            // stays null. Marshal.SizeOf of a byte is 1, so length equals the blob size: 120 bytes
            // give 1 * 120 = 120. result is filled whenever the native side returns data,
            // independent of the Boolean, so a false return can still carry a result.
            bool ret = false;
            IntPtr ptr, retPtr;
            Int32 length = 0, retLength = 0;
            result = null;
            byte[] keydata = param.ToBlob();
            if (keydata.Length != 0)
            {
                length = Marshal.SizeOf(keydata[0]) * keydata.Length;
                ptr = Marshal.AllocHGlobal(length);
                Marshal.Copy(keydata, 0, ptr, keydata.Length);
                // The delegate passed here is kept alive by the marshaler only until this call
                // returns; the native side calls back with pairs of IDs and a relation type to get
                // a cost.
                ret = PathFinding_VRP(a_CostFunc, ptr, length, out retPtr, ref retLength);
                Marshal.FreeHGlobal(ptr);
                if (retLength > 0)
                {
                    byte[] dataread = new byte[retLength];
                    Marshal.Copy(retPtr, dataread, 0, retLength);
                    result = new VarStruct();
                    result.FromBlob(dataread);
                }
            }
            return ret;
        }

        /// <summary>
        /// EntryPoint binds this local name to the native export OviewHelper_FunctionSetRequest.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OviewHelper_FunctionSetRequest", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_FunctionSetRequest(ulong hDB, IntPtr InputData, Int32 InputDataLength, IntPtr PostData, Int32 PostDataLength, out IntPtr ResponseData, ref Int32 ResponseDataLength, out IntPtr retData, ref Int32 retDataLength);

        /// <summary>
        /// Null or empty inputs are sent as IntPtr.Zero with length 0.
        /// Marshal.FreeHGlobal(IntPtr.Zero) does nothing, so both frees at the end run
        /// unconditionally. Two results come back: raw bytes, which are returned (null when empty
        /// or on failure), and a blob parsed into reponse. The caller must supply a non-null
        /// reponse, since FromBlob is called on it.
        /// </summary>
        public byte[] FunctionSetRequest(VarStruct param, byte[] postData, ref VarStruct reponse)
        {
            byte[] retData = null;
            byte[] keydata = param.ToBlob();
            IntPtr InputData = IntPtr.Zero, PostData = IntPtr.Zero;
            Int32 InputDataLength = 0, PostDataLength = 0;
            if (keydata != null && keydata.Length > 0)
            {
                InputDataLength = keydata.Length;
                InputData = Marshal.AllocHGlobal(InputDataLength);
                Marshal.Copy(keydata, 0, InputData, InputDataLength);
            }
            if (postData != null && postData.Length > 0)
            {
                PostDataLength = postData.Length;
                PostData = Marshal.AllocHGlobal(PostDataLength);
                Marshal.Copy(postData, 0, PostData, PostDataLength);
            }
            IntPtr ret, retPtr;
            Int32 retSize = 0, retDataSize = 0;
            if (GeoDatabase_FunctionSetRequest(this.m_hDB, InputData, InputDataLength, PostData, PostDataLength, out retPtr, ref retDataSize, out ret, ref retSize))
            {
                if (retSize > 0)
                {
                    retData = new byte[retSize];
                    Marshal.Copy(ret, retData, 0, retSize);
                }
                // After a successful call, both native buffers are freed even when their sizes are
                // zero.
                Utility.FreeMem(ret);
                if (retDataSize > 0)
                {
                    byte[] dataread = new byte[retDataSize];
                    Marshal.Copy(retPtr, dataread, 0, retDataSize);
                    reponse.FromBlob(dataread);
                }
                Utility.FreeMem(retPtr);
            }

            Marshal.FreeHGlobal(InputData);
            Marshal.FreeHGlobal(PostData);

            return retData;
        }

        /// <summary>
        /// 從壓縮檔讀取Mesh
        /// </summary>
        /// <param name="zipPath">壓縮檔完整路徑</param>
        /// <param name="fileName">從壓縮檔讀取的檔名</param>
        /// <param name="meshData">i3dm緩存,可以為null</param>
        public Boolean GetMeshFromZip(string zipPath, string fileName, out byte[] meshData)
        {
            // The two wrappers differ only in the format and target arguments they pass to
            // GetMeshFromFileImplement.
            return GetMeshFromFileImplement(zipPath, "zip", fileName, out meshData);
        }
        /// <summary>
        /// 從路徑讀取Mesh
        /// </summary>
        /// <param name="filePath">壓縮檔完整路徑</param>
        /// <param name="meshData">i3dm緩存,可以為null</param>
        public Boolean GetMeshFromFile(string filePath, out byte[] meshData)
        {
            return GetMeshFromFileImplement(filePath, "", "", out meshData);
        }
        /// <summary>
        /// 已棄用！Utility取Mesh
        /// </summary>
        /// <param name="filePath">支援壓縮檔和資料夾</param>
        /// <param name="fileFormat">"zip"</param>
        /// <param name="targetFileName">資料夾不用輸入</param>
        /// <param name="meshData">mesh byte data</param>
        [Obsolete("改用GetMeshFromFile(string filePath, out byte[] meshData)或是GetMeshFromZip。")]
        public Int32 GetMeshFromFile(string filePath, string fileFormat, string targetFileName, out byte[] meshData)
        {

            // Maps the old signature onto the two newer methods. "zip" in any letter case,
            // compared with the current culture, goes to GetMeshFromZip; any other format ignores
            // targetFileName. The result is the mesh length, or 0 on failure, instead of a
            // Boolean.
            Int32 meshSize = 0;
            meshData = null;
            if (fileFormat.Equals("zip", StringComparison.CurrentCultureIgnoreCase))
            {
                if (this.GetMeshFromZip(filePath, targetFileName, out meshData))
                {
                    meshSize = meshData.Length;
                }
            }
            else
            {
                if (this.GetMeshFromFile(filePath, out meshData))
                {
                    meshSize = meshData.Length;
                }
            }

            return meshSize;
        }
        /// <summary>
        /// 代價計算函式
        /// </summary>
        /// <param name="first">第一點圖資ID</param>
        /// <param name="second">第二點圖資ID</param>
        /// <param name="type">判斷屬於兩個點位的哪種兩兩關係</param>
        /// <param name="cost">兩點之間的代價</param>
        /// <returns>長度不可向負</returns>
        public delegate Boolean CostFunc(Int32 first, Int32 second, int type, ref Double cost);
        #endregion
        /// <summary>
        /// Plain holder for the four connection values. Each starts as an empty string, so an unset
        /// field is serialized as an empty string rather than null.
        /// </summary>
        public class DBSetting
        {
            public String DBType = "";
            public String Url = "";
            public String Username = "";
            public String Password = "";

            public DBSetting()
            {
            }
        }

        /// <summary>
        /// These path getters return a Boolean success flag with a pointer and byte length,
        /// matching the pattern in FilePath, CachePath and WebRootPath.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_GetFilePath(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_GetCachePath(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_GetWebRootPath(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_SetCachePath(UInt64 hDB, string path);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_SetWebRootPath(UInt64 hDB, string path);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_GetAllImageFormat(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_GetAllTileMatrixSet(UInt64 hDB, out IntPtr retData, ref Int32 retLengthh);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_IsImageFormatOK(UInt64 hDB, string key);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_IsTileMatrixSetOK(UInt64 hDB, string key);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_SetImageFormatOK(UInt64 hDB, string key, bool bOK);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern bool GeoDatabase_SetTileMatrixSetOK(UInt64 hDB, string key, bool bOK);

        /// <summary>
        /// hParentLayer 0 is what the callers send for a top-level layer.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_NewLayer(UInt64 hDB, IntPtr paramData, Int32 paramLength, UInt64 hParentLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_NewOviewLayer(UInt64 hDB, IntPtr paramData, Int32 paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int64 GeoDatabase_NewStreetViewLayerFromFile(UInt64 hDB, IntPtr paramData, Int32 paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_DeleteLayer(UInt64 hDB, UInt64 hLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_DeleteOviewLayer(UInt64 hDB, UInt64 hLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_MoveLayer(UInt64 hDB, UInt64 hLayer, UInt64 hParentLayer, Int32 index);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_MoveOviewLayer(UInt64 hDB, UInt64 hLayer, Int32 index);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_RenameLayer(UInt64 hDB, UInt64 hLayer, string name);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_RenameOviewLayer(UInt64 hDB, UInt64 hLayer, string name);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_TransferGeometry(UInt64 hDB, IntPtr paramData, Int32 paramLength, out IntPtr retData, ref Int32 retLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_GetVectorLayersFromDB(UInt64 hDB, IntPtr param, Int32 paramLength, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_SetWFST(UInt64 hDB, Boolean bEnabled);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_GetWFST(UInt64 hDB);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_GenerateWMTS(UInt64 hDB, IntPtr paramData, Int32 paramLength);
        /// <summary>
        /// msg is marshaled as a writable ANSI buffer sized by the StringBuilder's capacity.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern double GeoDatabase_WMTSProgress(UInt64 hDB, string name, StringBuilder msg);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_WMTSProgressAll(UInt64 hDB, out IntPtr paramData, ref Int32 paramLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_WMTSResume(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_WMTSPause(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_WMTSClearName(UInt64 hDB, string name);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_WMTSClearAllNames(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_WMTSIsNameAlive(UInt64 hDB, string name);

        /// <summary>
        /// Returns int, not Boolean; GetLayoutNames treats values above 0 as success.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int GeoDatabase_GetLayoutNames(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_GetDefaultPrinterInfo(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_Print(UInt64 hDB, IntPtr paramData, Int32 paramLength, string sessionID);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_IsModified(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_CreateNotifyMessage(UInt64 hDB, string msg, string createTimeInMilliSecond);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_ClearNotifyMessage(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_AllocNewSessionID(UInt64 hDB, out IntPtr data, ref Int32 dataLength);
        /// <summary>
        /// These two return a native Int32 status that the wrappers pass back unchanged.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 GeoDatabase_GetFieldDefinesFromDB(UInt64 hDB, string name, IntPtr input, Int32 length, out IntPtr data, ref Int32 dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 GeoDatabase_GetGeoFieldsFromDB(UInt64 hDB, string name, IntPtr input, Int32 length, out IntPtr data, ref Int32 dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_CreateView(UInt64 hDB, IntPtr data, Int32 dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_StartExportProject(UInt64 hDB, string exportProjectDirectoryPath);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_ExportLayerToProject(UInt64 hDB, UInt64 hLayer, UInt64 hParentLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_ExportOviewLayerToProject(UInt64 hDB, UInt64 hLayer);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_EndExportProject(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_CalculateTotalCacheSize(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_IsCacheReplacement(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_SetCacheReplacement(UInt64 hDB, Boolean enable);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GeoDatabase_GetCacheCapacityLimit(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Int32 GeoDatabase_SetCacheCapacityLimit(UInt64 hDB, UInt64 limitBytes);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_GetSQLiteRetrySetting(UInt64 hDB, ref Int32 retryMilliseconds, ref Int32 retryTimes);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern Boolean GeoDatabase_SetSQLiteRetrySetting(UInt64 hDB, Int32 retryMilliseconds, Int32 retryTimes);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_ClearCapabilitiesCache(UInt64 hDB);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_GetCapabilitiesGeneratorState(UInt64 hDB, StringBuilder builder, Int32 maxlength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern void GeoDatabase_LoadCapabilityCache(UInt64 hDB, Boolean cleanCache);
        /// <summary>
        /// Per-session objects keyed by session ID; read and written only while
        /// SessionDataCriticalSection is held.
        /// </summary>
        internal Dictionary<string, object> SessionData = new Dictionary<string, object>();
        /// <summary>
        /// Maps a managed thread ID to the session ID that thread currently works for.
        /// SetNowThreadSessionId and RemoveNowThreadSessionId write it; GetSessionID reads it.
        /// </summary>
        internal Dictionary<int, string> ThreadId_SessionId_Map = new Dictionary<int, string>();
        /// <summary>
        /// One lock object guarding both dictionaries. The session-layer, group and session-layer
        /// lookup calls also hold it across their native calls.
        /// </summary>
        internal Object SessionDataCriticalSection = new Object();
        /// <summary>
        /// Print request model. ToJson turns it into the JSON that Print(ServerPrintArgs) parses
        /// into a VarStruct.
        /// </summary>
        public class ServerPrintArgs
        {
            public ServerPrintArgs(PRINTINFO printInfo, PRINTERINFO printerInfo = null)
            {
                // Field initializers run before this body, so the value passed here, null
                // included, replaces the default PRINTINFO set on the field.
                this.PrintInfo = printInfo;
                this.PrinterInfo = printerInfo;
            }
            public ServerPrintArgs() : this(null, null)
            {

            }
            public PRINTERINFO PrinterInfo;
            public PRINTINFO PrintInfo = new PRINTINFO();
            /// <summary>
            /// Each print object becomes a sub-struct of PrintInfo keyed by its own ID, next to
            /// DocName and LayoutName, so the IDs share one key space with those two. Type picks
            /// which fields are written, and a Type outside the four cases writes nothing for that
            /// object. For a MAP with ID "map1", the output gets PrintInfo.map1 with EPSG, Viewport
            /// and LayerName.
            /// </summary>
            public String ToJson()
            {
                VarStruct data = new VarStruct();

                VarStruct printInfo = data["PrintInfo"].CreateStruct();
                printInfo["DocName"].Set(this.PrintInfo.DocName);
                printInfo["LayoutName"].Set(this.PrintInfo.LayoutName);

                foreach (var item in this.PrintInfo.PrintObjs)
                {
                    switch (item.Type)
                    {
                        case "MAP":
                            var map = item as PRINTINFO.MAP;
                            VarStruct mapContent = printInfo[map.ID].CreateStruct();
                            mapContent["EPSG"].Set(map.EPSG);
                            mapContent["Viewport"].Set(map.Viewport);
                            mapContent["LayerName"].Set(map.LayerName);
                            break;
                        case "TEXT":
                            var text = item as PRINTINFO.TEXT;
                            VarStruct textContent = printInfo[text.ID].CreateStruct();
                            textContent["Text"].Set(text.Text);
                            break;
                        case "SCALEBAR":
                            var scalebar = item as PRINTINFO.SCALEBAR;
                            VarStruct scalebarContent = printInfo[scalebar.ID].CreateStruct();
                            scalebarContent["Map"].Set(scalebar.Map);
                            scalebarContent["Spacing"].Set(scalebar.Spacing);
                            break;
                        case "SCALETEXT":
                            var scaletext = item as PRINTINFO.SCALETEXT;
                            VarStruct scaletextContent = printInfo[scaletext.ID].CreateStruct();
                            scaletextContent["Map"].Set(scaletext.Map);
                            break;
                        default:
                            break;
                    }
                }
                // PrinterInfo is optional, and only three of its fields are written: PAPER, DPI
                // and ORIENTATION. The printer name, paper size and per-axis DPI values are not
                // sent.
                if (this.PrinterInfo != null)
                {
                    VarStruct printInfo2 = data["PrinterInfo"].CreateStruct();
                    printInfo2["Paper"].Set(this.PrinterInfo.PAPER);
                    printInfo2["DPI"].Set(this.PrinterInfo.DPI);
                    printInfo2["Orientation"].Set(this.PrinterInfo.ORIENTATION);
                }

                return data.ToJson();
            }
            /// <summary>
            /// Document name, layout name and the ordered list of objects to place on the layout.
            /// The shorter constructors fill in empty names and a new empty list.
            /// </summary>
            public class PRINTINFO
            {
                public PRINTINFO(string docName, string layoutName, List<PRINTOBJ> printObjs)
                {
                    this.DocName = docName;
                    this.LayoutName = layoutName;
                    this.PrintObjs = printObjs;
                }
                public PRINTINFO(string docName, string layoutName) : this(docName, layoutName, new List<PRINTOBJ>())
                {

                }
                public PRINTINFO() : this("", "", new List<PRINTOBJ>())
                {

                }
                public String DocName;
                public String LayoutName;
                public List<PRINTOBJ> PrintObjs;

                /// <summary>
                /// Base for the printable items. ID becomes the item's key in ToJson, and Type,
                /// fixed by each subclass's constructor, selects how ToJson serializes it.
                /// </summary>
                public abstract class PRINTOBJ
                {
                    public PRINTOBJ(string id, string type)
                    {
                        this.ID = id;
                        this.Type = type;
                    }
                    public string ID = "";
                    public string Type = "";
                }
                /// <summary>
                /// Map frame data; the parameterless constructor gives EPSG 0 and a default
                /// GeoBoundary.
                /// </summary>
                public class MAP : PRINTOBJ
                {
                    public MAP(string id, string layerName, int epsg, GeoBoundary viewport)
                        : base(id, "MAP")
                    {
                        this.LayerName = layerName;
                        this.EPSG = epsg;
                        this.Viewport = viewport;
                    }
                    public MAP() : this("", "", 0, new GeoBoundary())
                    {
                    }
                    public int EPSG;
                    public string LayerName;
                    public GeoBoundary Viewport;
                }
                public class TEXT : PRINTOBJ
                {
                    public TEXT(string id, string text)
                        : base(id, "TEXT")
                    {
                        this.Text = text;
                    }
                    public TEXT() : this("", "")
                    {
                    }
                    public string Text;
                }
                /// <summary>
                /// Map is serialized as a string under "Map" and Spacing as an int. The
                /// parameterless constructor uses empty text and spacing 0.
                /// </summary>
                public class SCALEBAR : PRINTOBJ
                {
                    public SCALEBAR(string id, string map, int spacing)
                        : base(id, "SCALEBAR")
                    {
                        this.Map = map;
                        this.Spacing = spacing;
                    }
                    public SCALEBAR() : this("", "", 0)
                    {
                    }
                    public string Map;
                    public int Spacing;
                }
                /// <summary>
                /// Serialized with only its Map string, under "Map".
                /// </summary>
                public class SCALETEXT : PRINTOBJ
                {
                    public SCALETEXT(string id, string map)
                        : base(id, "SCALETEXT")
                    {
                        this.Map = map;
                    }
                    public SCALETEXT() : this("", "")
                    {
                    }
                    public string Map;
                }
            }
            /// <summary>
            /// Holds both what GetDefaultPrinterInfoParam reads back (name, paper width and height,
            /// orientation, DPIX, DPIY) and what ToJson sends (PAPER, DPI, ORIENTATION).
            /// ORIENTATION is the only field used by both.
            /// </summary>
            public class PRINTERINFO
            {
                public String PRINTER_NAME = "";
                public String PAPER = "";
                public int PAPER_WIDTH;
                public int PAPER_HEIGHT;
                public String ORIENTATION = "";
                public int DPIX;
                public int DPIY;
                public int DPI;

                public PRINTERINFO()
                { }
            }
        }
    }
}
