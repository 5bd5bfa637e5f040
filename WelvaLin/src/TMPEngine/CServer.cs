#region Using directives

using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

#endregion

namespace WelvaLin.TMPEngine
{
    public class CServer
    {
        protected UInt64 hServer;
        protected UInt64 hDB;
        internal delegate void CmdArrivedCallback(Int32 Type, Int32 Id);
        CmdArrivedCallback m_CmdArrivedCallback;
        AccountBaseClass AccountPlugin = null;
        SnapBaseClass SnapPlugin = null;
        FeatureInfoBaseClass FeatureInfoPlugin = null;
        protected CGeoDatabase m_GeoDB;
        #region DLL import
        [DllImport("TileMapEngine_64.dll", EntryPoint = "WelvaLin_Cleanup", CharSet = CharSet.Ansi)]
        public static extern void WelvaLin_Cleanup();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "NewServer", CharSet = CharSet.Ansi)]
        static extern UInt64 NewServer(Int32 port, String projectFileName);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FreeServer")]
        static extern bool FreeServer(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "StartServer")]
        static extern bool StartServer(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "StopServer")]
        static extern void StopServer(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "IsServerStart")]
        static extern bool IsServerStart(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetServerLastError")]
        private static extern void GetServerLastError(UInt64 hServer, /* char*& data = array<Byte>^&data */out IntPtr retData,
                                                                         ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetPort")]
        static extern Int32 GetPort(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetPort")]
        static extern bool SetPort(UInt64 hServer, Int32 port);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetUseHttps")]
        static extern bool GetUseHttps(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetUseHttps")]
        static extern bool SetUseHttps(UInt64 hServer, bool useHttps);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetCertificateFilePath")]
        static extern bool SetCertificateFilePath(UInt64 hServer, String cert);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetPrivateKeyFilePath")]
        static extern bool SetPrivateKeyFilePath(UInt64 hServer, String priv);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetCertificateFilePath", CharSet = CharSet.Ansi)]
        static extern bool GetCertificateFilePath(UInt64 hServer, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetPrivateKeyFilePath", CharSet = CharSet.Ansi)]
        static extern bool GetPrivateKeyFilePath(UInt64 hServer, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetLogMode")]
        static extern bool GetLogMode(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetLogMode")]
        static extern void SetLogMode(UInt64 hServer, bool bLodMode);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetUrl", CharSet = CharSet.Ansi)]
        static extern bool GetUrl(UInt64 hServer, out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetUrl", CharSet = CharSet.Ansi)]
        static extern bool SetUrl(UInt64 hServer, String path);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetCmdMsg")]
        static extern bool GetCmdMsg(UInt64 hServer, ref Int32 type, ref Int32 id);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_Draw")]
        static extern bool _FetchCmd_Draw(UInt64 hServer, Int32 id, Byte[] drawCmd, ref Int32 drawCmdLength, Byte[] sessionID, ref Int32 sessionIDLength, Byte[] layerName, ref Int32 layerNameLength, ref UInt64 hdc, Double[] viewport, Double[] window, ref Int32 epsgNum, out IntPtr inputData, ref Int32 inputDataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "SetUsingCache")]
        static extern void SetUsingCache(UInt64 hServer, bool enable);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetMajorVersion")]
        static extern Int32 GetMajorVersion();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetMinorVersion")]
        static extern Int32 GetMinorVersion();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetBuildVersion")]
        static extern Int32 GetBuildVersion();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetRevisionVersion")]
        static extern Int32 GetRevisionVersion();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetFullVersion", CharSet = CharSet.Ansi)]
        static extern bool GetFullVersion(out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetCloudUrl", CharSet = CharSet.Ansi)]
        private static extern Boolean GetCloudUrl(out IntPtr retData, ref Int32 retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "CloudLogin", CharSet = CharSet.Ansi)]
        private static extern Int32 _CloudLogin(String account, String password);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "CloudAuthorize", CharSet = CharSet.Ansi)]
        private static extern Int32 _CloudAuthorize();
        [DllImport("TileMapEngine_64.dll", EntryPoint = "ClearKey", CharSet = CharSet.Ansi)]
        private static extern Boolean _ClearKey();

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GeoDatabase_SetCmdArrivedCallback")]
        static extern void _SetCmdArrivedCallback(UInt64 hDB, CmdArrivedCallback callback);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_Draw_GetLayerSetting")]
        private static extern bool _FetchCmd_Draw_GetLayerSetting(UInt64 hGDB, Int32 id, Byte[] drawCmd, ref Int32 drawCmdLength, Byte[] layerName, ref Int32 layerNameLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_Draw_GetLayerBoundary")]
        private static extern bool _FetchCmd_Draw_GetLayerBoundary(UInt64 hGDB, Int32 id, Byte[] drawCmd, ref Int32 drawCmdLength, Byte[] layerName, ref Int32 layerNameLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_Do")]
        private static extern bool _FetchCmd_Do(UInt64 hGDB, Int32 id, Byte[] cmd, ref Int32 cmdLength, Byte[] sessionID, ref Int32 sessionIDLength, out IntPtr inputData, ref Int32 inputDataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_Account")]
        private static extern Boolean _FetchCmd_Account(UInt64 hGDB, Int32 id,
                                                        Byte[] layerName, ref Int32 layerNameLength,
                                                        Byte[] username, ref Int32 usernameLength,
                                                        Byte[] password, ref Int32 passwordLength,
                                                        Byte[] ip, ref Int32 ipLength,
                                                        Byte[] sessionID, ref Int32 sessionIDLength,
                                                        ref Int32 serviceType);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_Snap")]
        private static extern Boolean _FetchCmd_Snap(UInt64 hGDB, Int32 id,
                                                        Byte[] layername, ref Int32 layerNameLength,
                                                        ref Double x, ref Double y, ref Double z,
                                                        ref Double distance, ref Int32 epsgCode);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "FetchCmd_FeatureInfo")]
        private static extern Boolean _FetchCmd_FeatureInfo(UInt64 hGDB, Int32 id,
                                                        Byte[] sessionID, ref Int32 sessionIDLength,
                                                        Byte[] layername, ref Int32 layerNameLength,
                                                        ref Int32 epsg,
                                                        ref Double x, ref Double y, ref Double z,
                                                        ref Double distance);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetUserInfo", CharSet = CharSet.Ansi)]
        static extern bool _GetUserInfo(UInt64 hGDB, out IntPtr info, ref Int32 length);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "EndCmd")]
        private static extern bool EndCmd(UInt64 hGDB, Int32 id, bool ok, Byte[] retData, Int32 retDataLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetGeoDB")]
        private static extern UInt64 GetGeoDB(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "LogInfo", CharSet = CharSet.Ansi)]
        private static extern void LogInfo(String message);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "LogWarn", CharSet = CharSet.Ansi)]
        private static extern void LogWarn(String message);

        #endregion
        /// <summary>
        /// The native libraries are loaded before calling into them; static members below do the
        /// same because they can run without a CServer instance.
        /// </summary>
        static public void Cleanup()
        {
            Utility.LoadProductLibraryDlls();
            WelvaLin_Cleanup();
        }
        /// <summary>
        /// Native code fills fixed 256-byte buffers and reports the used lengths, so longer strings
        /// are bounded by that size. Bytes are decoded with the system ANSI code page. On failure,
        /// sessionID is left as passed and the outputs keep their reset values.
        /// </summary>
        static public bool FetchCmd_Draw(UInt64 hGDB, Int32 id, ref String drawCmd, ref String sessionID, ref String layerName,
                                ref UInt64 hdc, ref RealTransferEngine rte, ref Int32 epsgNum, out Byte[] inputData, ref Int32 inputDataLength)
        {
            drawCmd = ""; layerName = ""; hdc = 0; epsgNum = 0;
            Int32 drawCmdLength = 0, sessionIDLength = 0, layerNameLength = 0;
            inputData = null; inputDataLength = 0;
            Byte[] drawCmdArray = new Byte[256], sessionIDArray = new Byte[256], layerNameArray = new Byte[256];
            Double[] viewport = new Double[4], window = new Double[4];
            IntPtr pInputData;
            bool ret = _FetchCmd_Draw(hGDB, id, drawCmdArray, ref drawCmdLength, sessionIDArray, ref sessionIDLength, layerNameArray, ref layerNameLength,
                                            ref hdc, viewport, window, ref epsgNum, out pInputData, ref inputDataLength);
            if (ret == true) //success
            {
                // The native input block is copied into managed memory and then released with
                // Utility.FreeMem; it is only freed when the length is positive.
                if (inputDataLength > 0)
                {
                    inputData = new Byte[inputDataLength];
                    Marshal.Copy(pInputData, inputData, 0, inputDataLength);
                    Utility.FreeMem(pInputData);
                }
                drawCmd = System.Text.Encoding.Default.GetString(drawCmdArray, 0, drawCmdLength);
                sessionID = System.Text.Encoding.Default.GetString(sessionIDArray, 0, sessionIDLength);
                layerName = System.Text.Encoding.Default.GetString(layerNameArray, 0, layerNameLength);
                // Native arrays are ordered so that indices 0,3,2,1 map to the GeoBoundary
                // constructor's argument order. The viewport is passed twice, as both the first
                // and second boundary.
                rte.SetWindow(new GeoBoundary(window[0], window[3], window[2], window[1]));
                rte.SetViewport(new GeoBoundary(viewport[0], viewport[3], viewport[2], viewport[1]),
                                new GeoBoundary(viewport[0], viewport[3], viewport[2], viewport[1]));
            }
            return ret;
        }
        static public bool FetchCmd_Draw_GetLayerSetting(UInt64 hGDB, Int32 id, ref String drawCmd, ref String layerName)
        {
            drawCmd = ""; layerName = "";
            Int32 drawCmdLength = 0, layerNameLength = 0;
            Byte[] drawCmdArray = new Byte[256], layerNameArray = new Byte[256];
            bool ret = _FetchCmd_Draw_GetLayerSetting(hGDB, id, drawCmdArray, ref drawCmdLength, layerNameArray, ref layerNameLength);
            if (ret == true) //success
            {
                drawCmd = System.Text.Encoding.Default.GetString(drawCmdArray, 0, drawCmdLength);
                layerName = System.Text.Encoding.Default.GetString(layerNameArray, 0, layerNameLength);
            }
            return ret;
        }
        static public bool FetchCmd_Draw_GetLayerBoundary(UInt64 hGDB, Int32 id, ref String drawCmd, ref String layerName)
        {
            drawCmd = ""; layerName = "";
            Int32 drawCmdLength = 0, layerNameLength = 0;
            Byte[] drawCmdArray = new Byte[256], layerNameArray = new Byte[256];
            bool ret = _FetchCmd_Draw_GetLayerBoundary(hGDB, id, drawCmdArray, ref drawCmdLength, layerNameArray, ref layerNameLength);
            if (ret == true) //success
            {
                drawCmd = System.Text.Encoding.Default.GetString(drawCmdArray, 0, drawCmdLength);
                layerName = System.Text.Encoding.Default.GetString(layerNameArray, 0, layerNameLength);
            }
            return ret;
        }
        static private bool FetchCmd_Do(UInt64 hGDB, Int32 id, ref String cmd, ref String sessionID, out Byte[] inputData, ref Int32 inputDataLength)
        {
            cmd = ""; inputData = null; inputDataLength = 0;
            Byte[] cmdArray = new Byte[256], sessionIDArray = new Byte[256];
            Int32 cmdLength = 0, sessionIDLength = 0;
            IntPtr pInputData;
            bool ret = _FetchCmd_Do(hGDB, id, cmdArray, ref cmdLength, sessionIDArray, ref sessionIDLength, out pInputData, ref inputDataLength);
            if (ret == true)
            {
                if (inputDataLength > 0)
                {
                    inputData = new Byte[inputDataLength];
                    Marshal.Copy(pInputData, inputData, 0, inputDataLength);
                    Utility.FreeMem(pInputData);
                }
                cmd = System.Text.Encoding.Default.GetString(cmdArray, 0, cmdLength);
                sessionID = System.Text.Encoding.Default.GetString(sessionIDArray, 0, sessionIDLength);
            }
            return ret;
        }

        private static bool FetchCmd_Account(UInt64 hGDB, Int32 id, ref String layerName, ref String username, ref String password, ref String ip, ref String sessionID, ref SERVICE_TYPE serviceType)
        {
            username = "";
            password = "";
            ip = "";
            Byte[] layernameArray = new Byte[256], usernameArray = new Byte[256], passwordArray = new Byte[256], ipArray = new Byte[256], sessionIDArray = new Byte[256];
            Int32 servicetype = 0;
            Int32 layerNameLength = 0, usernameLength = 0, passwordLength = 0, ipLength = 0, sessionIDLength = 0;
            bool ret = _FetchCmd_Account(hGDB, id, layernameArray, ref layerNameLength, usernameArray, ref usernameLength,
                                            passwordArray, ref passwordLength, ipArray, ref ipLength, sessionIDArray, ref sessionIDLength, ref servicetype);
            if (ret == true)
            {
                layerName = System.Text.Encoding.Default.GetString(layernameArray, 0, layerNameLength);
                username = System.Text.Encoding.Default.GetString(usernameArray, 0, usernameLength);
                password = System.Text.Encoding.Default.GetString(passwordArray, 0, passwordLength);
                ip = System.Text.Encoding.Default.GetString(ipArray, 0, ipLength);
                sessionID = System.Text.Encoding.Default.GetString(sessionIDArray, 0, sessionIDLength);
                serviceType = (SERVICE_TYPE)servicetype;
            }
            return ret;
        }

        private static bool FetchCmd_Snap(UInt64 hGDB, Int32 id, ref String layername, out GeoPoint p, ref double distance, ref int epsgCode)
        {
            p = null;
            layername = "";
            Byte[] layernameArray = new Byte[256];
            Int32 layerNameLength = 0;
            Double x = 0, y = 0, z = 0;
            bool ret = _FetchCmd_Snap(hGDB, id, layernameArray, ref layerNameLength, ref x, ref y, ref z, ref distance, ref epsgCode);
            if (ret == true)
            {
                layername = System.Text.Encoding.Default.GetString(layernameArray, 0, layerNameLength);
                p = new GeoPoint(x, y, z);
            }
            return ret;
        }
        private static bool FetchCmd_FeatureInfo(UInt64 hGDB, Int32 id, ref String sessionID, ref String layername, ref Int32 epsg, out GeoPoint p, ref double distance)
        {
            p = null;
            layername = "";
            Byte[] layernameArray = new Byte[256];
            Byte[] sessionIDArray = new Byte[256];
            Int32 layerNameLength = 0;
            Int32 sessionIDLength = 0;
            Double x = 0, y = 0, z = 0;
            bool ret = _FetchCmd_FeatureInfo(hGDB, id, sessionIDArray, ref sessionIDLength, layernameArray, ref layerNameLength, ref epsg, ref x, ref y, ref z, ref distance);
            if (ret == true)
            {
                sessionID = System.Text.Encoding.Default.GetString(sessionIDArray, 0, sessionIDLength);
                layername = System.Text.Encoding.Default.GetString(layernameArray, 0, layerNameLength);
                p = new GeoPoint(x, y, z);
            }
            return ret;
        }
        public static string ProductDirectory { get; set; }
        public CServer()
        {
            Utility.LoadProductLibraryDlls();
        }
        /// <summary>
        /// The finalizer runs on the finalizer thread and can block there for up to the 10 s wait
        /// in WaitProcessingThreadMap.
        /// </summary>
        ~CServer()
        {
            DeInit();
        }
        private Object ProcessingThreadMapCriticalSection = new Object();
        System.Collections.Hashtable ProcessingThreadMap = new System.Collections.Hashtable();
        private Dictionary<Int32, CommandStatus> AsyncMap = new Dictionary<int, CommandStatus>();
        private List<DrawBaseClass> DrawPlugins = new List<DrawBaseClass>();
        private List<DoCmdBaseClass> DoCmdPlugins = new List<DoCmdBaseClass>();
        private Dictionary<String, DrawBaseClass> DrawPluginsMap = new Dictionary<String, DrawBaseClass>();
        private Dictionary<String, DoCmdBaseClass> DoCmdPluginsMap = new Dictionary<String, DoCmdBaseClass>();
        protected String m_PluginsPath = "";
        private String m_LastErrorMessage = "";
        /// <summary>
        /// Rescans the folder, top level only. Draw and DoCmd plugins are collected; for each
        /// command name the last plugin loaded wins. Account, Snap and FeatureInfo plugins are
        /// single slots: a later type de-initialises and replaces the earlier one even if its own
        /// Init then fails. Existing draw and DoCmd plugins are cleared without DeInit being
        /// called.
        /// </summary>
        public virtual void SetupPlugin(String pathName)
        {
            if (String.IsNullOrWhiteSpace(pathName))
                return;
            // CreateDirectory does nothing if the folder already exists, so GetFiles below never
            // fails on a missing path.
            System.IO.Directory.CreateDirectory(pathName);
            DrawPlugins.Clear();
            DoCmdPlugins.Clear();
            DrawPluginsMap.Clear();
            DoCmdPluginsMap.Clear();
            m_PluginsPath = pathName;
            string[] dllFileNames = Directory.GetFiles(pathName, "*.dll", SearchOption.TopDirectoryOnly);
            foreach (string dllFile in dllFileNames)
            {
                Type[] types;
                try
                {
                    // LoadFrom is used, so dependencies are resolved from the plugin's folder; an
                    // assembly with a type that cannot load is skipped whole because GetTypes
                    // throws.
                    Assembly asm = Assembly.LoadFrom(dllFile);
                    types = asm.GetTypes();
                }
                catch (Exception e)
                {
                    LogWarn("Failed to load plugin \"" + dllFile + "\": " + e.Message);
                    continue;
                }
                int i = 0;
                var singular = new HashSet<Type>();
                foreach (Type type in types)
                {
                    if (type.IsAbstract)
                        continue;
                    try
                    {
                        if (type.IsSubclassOf(typeof(DrawBaseClass)))
                        {
                            DrawBaseClass db = Activator.CreateInstance(type) as DrawBaseClass;
                            if (db != null)
                            {
                                if (db.Init())
                                {
                                    DrawPlugins.Add(db);
                                    foreach (String cmd in db.GetSupportDrawCmds())
                                        DrawPluginsMap[cmd] = db;
                                    i += 1;
                                }
                            }
                        }
                        else if (type.IsSubclassOf(typeof(DoCmdBaseClass)))
                        {
                            DoCmdBaseClass db = Activator.CreateInstance(type) as DoCmdBaseClass;
                            if (db != null)
                            {
                                if (db.Init())
                                {
                                    DoCmdPlugins.Add(db);
                                    foreach (String cmd in db.GetSupportCmds())
                                        DoCmdPluginsMap[cmd] = db;
                                    i += 1;
                                }
                            }
                        }
                        else if (type.IsSubclassOf(typeof(AccountBaseClass)))
                        {
                            AccountBaseClass plugin = Activator.CreateInstance(type) as AccountBaseClass;
                            if (plugin != null)
                            {
                                if (AccountPlugin != null)
                                {
                                    AccountPlugin.DeInit();
                                    AccountPlugin = null;
                                }
                                if (plugin.Init())
                                {
                                    AccountPlugin = plugin;
                                    singular.Add(typeof(AccountBaseClass));
                                }
                            }

                        }
                        else if (type.IsSubclassOf(typeof(SnapBaseClass)))
                        {
                            SnapBaseClass plugin = Activator.CreateInstance(type) as SnapBaseClass;
                            if (plugin != null)
                            {
                                if (SnapPlugin != null)
                                {
                                    SnapPlugin.DeInit();
                                    SnapPlugin = null;
                                }
                                if (plugin.Init())
                                {
                                    SnapPlugin = plugin;
                                    singular.Add(typeof(SnapBaseClass));
                                }
                            }
                        }
                        else if (type.IsSubclassOf(typeof(FeatureInfoBaseClass)))
                        {
                            FeatureInfoBaseClass plugin = Activator.CreateInstance(type) as FeatureInfoBaseClass;
                            if (plugin != null)
                            {
                                if (FeatureInfoPlugin != null)
                                {
                                    FeatureInfoPlugin.DeInit();
                                    FeatureInfoPlugin = null;
                                }
                                if (plugin.Init())
                                {
                                    FeatureInfoPlugin = plugin;
                                    singular.Add(typeof(FeatureInfoBaseClass));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogWarn("Failed to load \"" + type.FullName + "\" from plugin \"" + dllFile + "\": " + e.Message);
                        continue;
                    }
                }
                // singular is a set of base types, so each of the three single-slot kinds adds at
                // most 1 to the count. Example: two draw classes plus one Snap class logs 3.
                i += singular.Count;
                LogInfo(String.Format("Number of class loaded for plugin \"{0}\": {1}", dllFile, i));
            }//foreach (String dllFile in dllFileNames)
            LogInfo("Plugin directory \"" + pathName + "\" has been loaded");
        }
        /// <summary>
        /// Any previous server and its plugins are torn down first, so calling Init again replaces
        /// the whole state. Returns false without throwing when the native server or its GeoDB
        /// handle comes back as 0.
        /// </summary>
        public bool Init(Int32 port, String projectFileName, String pluginPathName)
        {
            DeInit();

            bool ret = false;
            // Paths containing "//" or ".." are rejected, and the message is kept so GetLastError
            // can return it while no server exists. A null argument fails here with
            // NullReferenceException.
            if (projectFileName.Contains("//") || projectFileName.Contains("..") ||
                pluginPathName.Contains("//") || pluginPathName.Contains("..")) // 絕對路徑
            {
                m_LastErrorMessage = "不支援相對路徑(請使用絕對路徑)";
                throw new System.ArgumentException("不支援相對路徑(請使用絕對路徑)");
            }
            try
            {
                this.hServer = NewServer(port, projectFileName);
                if (this.hServer != 0)
                {
                    hDB = GetGeoDB(hServer);
                    if (hDB != 0)
                    {
                        // Plugins are loaded before the GeoDB wrapper and callback exist, so
                        // plugin Init cannot rely on GeoDB.
                        SetupPlugin(pluginPathName);
                        InitGeoDatabase(hDB);
                        InitCmdHandler();
                        ret = true;
                    }
                }
            }
            catch (DllNotFoundException e)
            {
                m_LastErrorMessage = "找不到DLL(可能原因為缺少第三方DLL)";
                throw new System.DllNotFoundException("找不到DLL(可能原因為缺少第三方DLL)");
            }
            catch (EntryPointNotFoundException)
            {
                m_LastErrorMessage = "找不到DLL進入點";
                throw new System.EntryPointNotFoundException("找不到DLL進入點");
            }
            catch (BadImageFormatException)
            {
                m_LastErrorMessage = "DLL格式無效";
                throw new System.DllNotFoundException("DLL格式無效");
            }

            return ret;
        }

        internal void InitGeoDatabase(UInt64 hGDB)
        {
            hDB = hGDB;
            m_GeoDB = new CGeoDatabase(hGDB);
        }
        internal void InitCmdHandler()
        {
            // The delegate is stored in a field rather than passed inline so the garbage collector
            // cannot reclaim it while native code still holds the callback pointer; it is created
            // once and reused on every ReloadDB.
            if (m_CmdArrivedCallback == null)
                m_CmdArrivedCallback = (Type, Id) =>
                {
                    CmdArrived(Type, Id);
                }; ;
            // Registration must come after InitGeoDatabase, because CmdArrived dispatches straight
            // into handlers that read m_GeoDB and hDB.
            _SetCmdArrivedCallback(hDB, m_CmdArrivedCallback);
        }
        public void DeInit()
        {
            // Teardown order: in-flight asynchronous threads are given up to 10 s, then the
            // native server is freed, and only after that are plugins de-initialised. Each
            // DeInit is isolated so one failing plugin does not stop the others.
            if (hServer != 0)
            {
                WaitProcessingThreadMap();
                DeinitDB();
                if (DrawPlugins.Count > 0)
                {
                    for (int i = 0; i < DrawPlugins.Count; i += 1)
                    {
                        try
                        {
                            DrawPlugins[i].DeInit();
                        }
                        catch (Exception e)
                        { }
                    }
                    DrawPlugins.Clear();
                }
                if (DoCmdPlugins.Count > 0)
                {
                    for (int i = 0; i < DoCmdPlugins.Count; i += 1)
                    {
                        try
                        {
                            DoCmdPlugins[i].DeInit();
                        }
                        catch (Exception e)
                        { }
                    }
                    DoCmdPlugins.Clear();
                }
                if (AccountPlugin != null)
                {
                    try
                    {
                        AccountPlugin.DeInit();
                    }
                    catch (Exception e)
                    { }
                    AccountPlugin = null;
                }
                if (SnapPlugin != null)
                {
                    try
                    {
                        SnapPlugin.DeInit();
                    }
                    catch (Exception e)
                    { }
                    SnapPlugin = null;
                }
                if (FeatureInfoPlugin != null)
                {
                    try
                    {
                        FeatureInfoPlugin.DeInit();
                    }
                    catch (Exception e)
                    { }
                    FeatureInfoPlugin = null;
                }
                m_PluginsPath = "";
            }
        }
        internal void DeinitDB()
        {
            FreeServer(hServer);
            hServer = 0;
            hDB = 0;
            m_GeoDB = null;
        }
        /// <summary>
        /// Replaces only the native server and database; loaded plugins are kept. The port is read
        /// before DeinitDB clears hServer, so the new server reuses the old port.
        /// </summary>
        public bool ReloadDB(String projectFileName)
        {
            bool ret = false;
            Int32 port = this.Port;
            DeinitDB();
            this.hServer = NewServer(port, projectFileName);
            if (this.hServer != 0)
            {
                hDB = GetGeoDB(hServer);
                if (hDB != 0)
                {
                    InitGeoDatabase(hDB);
                    InitCmdHandler();
                    ret = true;
                }
            }
            return ret;
        }
        public bool IsInit()
        {
            return hServer != 0;
        }
        public bool Start()
        {
            bool ret = false;
            if (IsInit())
            {
                ret = StartServer(hServer);
            }
            return ret;
        }
        public void Stop()
        {
            if (IsInit())
            {
                StopServer(hServer);
            }
        }
        public bool IsStart()
        {
            bool ret = false;
            if (IsInit())
            {
                ret = IsServerStart(hServer);
            }
            return ret;
        }
        public bool LogMode
        {
            get
            {
                bool ret = false;
                if (IsInit())
                {
                    ret = GetLogMode(hServer);
                }
                return ret;
            }
            set
            {
                if (IsInit())
                {
                    SetLogMode(hServer, value);
                }
            }
        }
        public String GetLastError()
        {
            String ret = "";
            if (IsInit())
            {
                IntPtr pData; Int32 length = 0;
                GetServerLastError(hServer, out pData, ref length);
                if (length > 0)
                {
                    Byte[] bytes = new Byte[length];
                    Marshal.Copy(pData, bytes, 0, length);
                    Utility.FreeMem(pData);
                    ret = System.Text.Encoding.Default.GetString(bytes, 0, length);
                }
            }
            else
                ret = m_LastErrorMessage;
            return ret;
        }
        /// <summary>
        /// Port and the accessors below pass hServer without checking IsInit, so a handle of 0
        /// reaches the native call.
        /// </summary>
        public Int32 Port
        {
            get
            {
                return GetPort(hServer);
            }
            set
            {
                SetPort(hServer, value);
            }
        }
        public bool UseHttps
        {
            get
            {
                return GetUseHttps(hServer);
            }
            set
            {
                SetUseHttps(hServer, value);
            }
        }
        public String CertificateFilePath
        {
            get
            {
                String ret = "";
                IntPtr pData; Int32 length = 0;
                if (GetCertificateFilePath(hServer, out pData, ref length))
                {
                    if (length > 0)
                    {
                        Byte[] bytes = new Byte[length];
                        Marshal.Copy(pData, bytes, 0, length);
                        Utility.FreeMem(pData);
                        ret = System.Text.Encoding.Default.GetString(bytes, 0, length);
                    }
                }
                return ret;
            }
            set
            {
                SetCertificateFilePath(hServer, value);
            }
        }
        public String PrivateKeyFilePath
        {
            get
            {
                String ret = "";
                IntPtr pData; Int32 length = 0;
                if (GetPrivateKeyFilePath(hServer, out pData, ref length))
                {
                    if (length > 0)
                    {
                        Byte[] bytes = new Byte[length];
                        Marshal.Copy(pData, bytes, 0, length);
                        Utility.FreeMem(pData);
                        ret = System.Text.Encoding.Default.GetString(bytes, 0, length);
                    }
                }
                return ret;
            }
            set
            {
                SetPrivateKeyFilePath(hServer, value);
            }
        }
        public String Url
        {
            get
            {
                String ret = "";
                IntPtr pData; Int32 length = 0;
                if (GetUrl(hServer, out pData, ref length))
                {
                    if (length > 0)
                    {
                        Byte[] bytes = new Byte[length];
                        Marshal.Copy(pData, bytes, 0, length);
                        Utility.FreeMem(pData);
                        ret = System.Text.Encoding.Default.GetString(bytes, 0, length);
                    }
                }
                return ret;
            }
            set
            {
                SetUrl(hServer, value);
            }
        }
        static public String CloudUrl
        {
            get
            {
                Utility.LoadProductLibraryDlls();
                String ret = "";
                IntPtr pData; Int32 length = 0;
                if (GetCloudUrl(out pData, ref length))
                {
                    if (length > 0)
                    {
                        Byte[] bytes = new Byte[length];
                        Marshal.Copy(pData, bytes, 0, length);
                        Utility.FreeMem(pData);
                        ret = System.Text.Encoding.Default.GetString(bytes, 0, length);
                    }
                }
                return ret;
            }
        }
        static public Int32 CloudLogin(string account, string password)
        {
            Utility.LoadProductLibraryDlls();
            return _CloudLogin(account, password);
        }
        static public Int32 CloudAuthorize()
        {
            Utility.LoadProductLibraryDlls();
            return _CloudAuthorize();
        }
        static public Boolean ClearKey()
        {
            Utility.LoadProductLibraryDlls();
            return _ClearKey();
        }
        static public Int32 MajorVersion
        {
            get
            {
                Utility.LoadProductLibraryDlls();
                return GetMajorVersion();
            }
        }
        static public Int32 MinorVersion
        {
            get
            {
                Utility.LoadProductLibraryDlls();
                return GetMinorVersion();
            }
        }
        static public Int32 BuildVersion
        {
            get
            {
                Utility.LoadProductLibraryDlls();
                return GetBuildVersion();
            }
        }
        /// <summary>
        /// Unlike the other string getters, the length is not checked, so a zero length yields an
        /// empty string after a FreeMem call.
        /// </summary>
        static public String FullVersion
        {
            get
            {
                Utility.LoadProductLibraryDlls();
                IntPtr pData; Int32 length = 0;
                if (GetFullVersion(out pData, ref length))
                {
                    {
                        Byte[] bytes = new Byte[length];
                        Marshal.Copy(pData, bytes, 0, length);
                        Utility.FreeMem(pData);
                        return System.Text.Encoding.Default.GetString(bytes, 0, length);
                    }
                }
                return "";
            }
        }
        static public Int32 RevisionVersion
        {
            get
            {
                Utility.LoadProductLibraryDlls();
                return GetRevisionVersion();
            }
        }
        public CGeoDatabase GeoDB { get { return m_GeoDB; } }
        public String[] GetSupportDrawCmds()
        {
            List<string> SupportCmds = new List<string>();
            for (int i = 0; i < DrawPlugins.Count; i += 1)
            {
                SupportCmds.AddRange(DrawPlugins[i].GetSupportDrawCmds());
            }
            return SupportCmds.ToArray();
        }
        public String[] GetSupportCmds()
        {
            List<string> SupportCmds = new List<string>();
            for (int i = 0; i < DoCmdPlugins.Count; i += 1)
            {
                SupportCmds.AddRange(DoCmdPlugins[i].GetSupportCmds());
            }
            return SupportCmds.ToArray();
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "IsTrial")]
        static extern bool CServer_IsTrial(UInt64 hServer);
        public bool IsTrial()
        {
            return CServer_IsTrial(hServer);
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "IsActive")]
        static extern bool CServer_IsActive(UInt64 hServer);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "IsSupport3D")]
        static extern bool CServer_IsSupport3D(UInt64 hServer);
        public bool IsSupport3D()
        {
            return CServer_IsSupport3D(hServer);
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetTier")]
        static extern bool CServer_GetTier(UInt64 hDB, out Int32 retLength);
        /// <summary>
        /// Returns 0 when the native call fails.
        /// </summary>
        public Int32 GetTier()
        {
            Int32 ret;
            if (!CServer_GetTier(hServer, out ret))
                ret = 0;
            return ret;
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetDeadline", CharSet = CharSet.Ansi)]
        static extern bool CServer_GetDeadline(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        public string GetDeadline()
        {
            IntPtr pData; Int32 length = 0;
            if (CServer_GetDeadline(hServer, out pData, ref length))
            {
                if (length > 0)
                {
                    Byte[] bytes = new Byte[length];
                    Marshal.Copy(pData, bytes, 0, length);
                    Utility.FreeMem(pData);
                    return System.Text.Encoding.Default.GetString(bytes, 0, length);
                }
            }
            return "";
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetLicenseUser", CharSet = CharSet.Ansi)]
        static extern bool CServer_GetLicenseUser(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        public string GetLicenseUser()
        {
            IntPtr pData; Int32 length = 0;
            if (CServer_GetLicenseUser(hServer, out pData, ref length))
            {
                if (length > 0)
                {
                    Byte[] bytes = new Byte[length];
                    Marshal.Copy(pData, bytes, 0, length);
                    Utility.FreeMem(pData);
                    return System.Text.Encoding.Default.GetString(bytes, 0, length);
                }
            }
            return "";
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetKeyMAC", CharSet = CharSet.Ansi)]
        static extern bool CServer_GetKeyMAC(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        public string GetKeyMAC()
        {
            IntPtr pData; Int32 length = 0;
            if (CServer_GetKeyMAC(hServer, out pData, ref length))
            {
                if (length > 0)
                {
                    Byte[] bytes = new Byte[length];
                    Marshal.Copy(pData, bytes, 0, length);
                    Utility.FreeMem(pData);
                    return System.Text.Encoding.Default.GetString(bytes, 0, length);
                }
            }
            return "";
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetLocalMAC", CharSet = CharSet.Ansi)]
        static extern bool CServer_GetLocalMAC(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        public string GetLocalMAC()
        {
            IntPtr pData; Int32 length = 0;
            if (CServer_GetLocalMAC(hServer, out pData, ref length))
            {
                if (length > 0)
                {
                    Byte[] bytes = new Byte[length];
                    Marshal.Copy(pData, bytes, 0, length);
                    Utility.FreeMem(pData);
                    return System.Text.Encoding.Default.GetString(bytes, 0, length);
                }
            }
            return "";
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "IsAllowMAC", CharSet = CharSet.Ansi)]
        static extern bool CServer_IsAllowMAC(UInt64 hDB);
        public bool IsAllowMAC()
        {
            return CServer_IsAllowMAC(hServer);
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetKeyVersionLimit", CharSet = CharSet.Ansi)]
        static extern Int32 CServer_GetKeyVersionLimit(UInt64 hDB);
        public Int32 GetKeyVersionLimit()
        {
            return CServer_GetKeyVersionLimit(hServer);
        }
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GetKeyStatus", CharSet = CharSet.Ansi)]
        static extern bool CServer_GetKeyStatus(UInt64 hDB, out IntPtr retData, ref Int32 retLength);
        public string GetKeyStatus()
        {
            IntPtr pData; Int32 length = 0;
            if (CServer_GetKeyStatus(hServer, out pData, ref length))
            {
                if (length > 0)
                {
                    Byte[] bytes = new Byte[length];
                    Marshal.Copy(pData, bytes, 0, length);
                    Utility.FreeMem(pData);
                    return System.Text.Encoding.Default.GetString(bytes, 0, length);
                }
            }
            return "";
        }
        public bool IsActive()
        {
            return CServer_IsActive(hServer);
        }
        public String PluginsPath { get { return m_PluginsPath; } }
        /// <summary>
        /// Runs on whatever thread the native engine raises the callback on. Only type 6 starts a
        /// new managed thread; every other type is handled synchronously before the callback
        /// returns. All exceptions are swallowed so none propagates back across the native
        /// boundary.
        /// </summary>
        private void CmdArrived(Int32 Type, Int32 Id)
        {
            try
            {
                switch (Type)
                {
                    case 0: //GIS2GO_DRAW
                        _DrawThread(Id);
                        break;
                    case 1://GIS2GO_DOCMD
                        _DoThread(Id);
                        break;
                    case 2://GIS2GO_ACCOUNT
                        _AccountThread(Id);
                        break;
                    case 3:
                        _Draw_GetLayerSettingThread(Id);
                        break;
                    case 4://GIS2GO_SNAP
                        _SnapThread(Id);
                        break;
                    case 5://GIS2GO_FEATUREINFO
                        _FeatureInfoThread(Id);
                        break;
                    // The status entry is added to AsyncMap before the thread starts, so _DoThread
                    // finds it and takes the asynchronous path. A duplicate Id makes Add throw,
                    // and the command is then dropped silently by the catch below.
                    case 6: //GIS2GO_ASYNCDOCMD
                        CommandStatus st = new CommandStatus();
                        lock (AsyncMap)
                            AsyncMap.Add(Id, st);
                        Thread AsyncDoThread = new Thread(_DoThread);
                        // The thread is registered before Start, so WaitProcessingThreadMap cannot
                        // see a count of zero while the worker is about to run; the worker removes
                        // itself through FreeProcessingThreadMap.
                        lock (ProcessingThreadMapCriticalSection)
                            ProcessingThreadMap.Add(AsyncDoThread, true);
                        AsyncDoThread.Start(Id);
                        break;
                    case 7:
                        _Draw_GetLayerBoundaryThread(Id);
                        break;
                }
            }
            catch (Exception e)
            { }

            return;
        }
        /// <summary>
        /// Removes the calling thread. Synchronous handlers also call this from the callback
        /// thread, which was never added, so for them the removal is a no-op.
        /// </summary>
        private void FreeProcessingThreadMap()
        {
            lock (ProcessingThreadMapCriticalSection) { ProcessingThreadMap.Remove(Thread.CurrentThread); }
        }

        /// <summary>
        /// Polls every 100 ms for at most 10000 ms. After the timeout it logs and returns even if
        /// asynchronous workers are still running.
        /// </summary>
        private void WaitProcessingThreadMap()
        {
            Int32 TIMEOUT = 10000;
            Stopwatch timer = new Stopwatch();
            timer.Restart();
            while (GetProcessingThreadMapCount() > 0)
            {
                if (timer.ElapsedMilliseconds > TIMEOUT)
                {
                    LogWarn("WaitProcessingThreadMap timeout");
                    break;
                }
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// The worker returns through EndCmd only when the fetch succeeds; if the fetch fails, no
        /// EndCmd is sent for this id.
        /// </summary>
        private void _DrawThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;
                String sessionID = "", drawCmd = "", layerName = "";
                UInt64 hDc = 0;
                RealTransferEngine rte = new RealTransferEngine();
                Int32 epsgNum = 0;
                Byte[] drawDataBinary;
                Int32 drawDataLength = 0;
                if (FetchCmd_Draw(hDB, id, ref drawCmd, ref sessionID, ref layerName, ref hDc, ref rte, ref epsgNum, out drawDataBinary, ref drawDataLength))
                {
                    VarStruct drawData = new VarStruct();
                    if (drawDataBinary != null && drawDataLength > 0)
                    {
                        drawData.FromBlob(drawDataBinary);
                        drawDataBinary = null;
                    }
                    //GIS2GO_DRAW
                    bool OK;
                    // The session id is attached to the current thread for the duration of the
                    // plugin call. A plugin that throws is answered as not ok.
                    m_GeoDB.SetNowThreadSessionId(sessionID);
                    try
                    {
                        OK = Cmd_Draw(drawCmd, sessionID, layerName, hDc, rte, epsgNum, drawData);
                    }
                    catch (Exception e)
                    {
                        OK = false;
                    }
                    m_GeoDB.RemoveNowThreadSessionId();
                    EndCmd(hDB, id, OK, null, 0);
                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }

        private void _Draw_GetLayerSettingThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;

                String drawCmd = "", layerName = "";
                if (FetchCmd_Draw_GetLayerSetting(hDB, id, ref drawCmd, ref layerName))
                {
                    //GIS2GO_DRAW
                    bool OK = false;
                    m_GeoDB.SetNowThreadSessionId("");
                    VarStruct retParm = null;
                    try
                    {
                        OK = Cmd_Draw_GetLayerSetting(drawCmd, layerName, out retParm);
                    }
                    catch (Exception e)
                    {
                        OK = false;
                    }
                    m_GeoDB.RemoveNowThreadSessionId();
                    Byte[] bytes = null;
                    if (retParm != null)
                        bytes = retParm.ToBlob();
                    EndCmd(hDB, id, OK, bytes, bytes == null ? 0 : bytes.Length);
                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }

        private void _Draw_GetLayerBoundaryThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;

                String drawCmd = "", layerName = "";
                if (FetchCmd_Draw_GetLayerBoundary(hDB, id, ref drawCmd, ref layerName))
                {
                    //GIS2GO_DRAW
                    bool OK = false;
                    m_GeoDB.SetNowThreadSessionId("");
                    VarStruct retParm = null;
                    try
                    {
                        OK = Cmd_Draw_GetLayerBoundary(drawCmd, layerName, out retParm);
                    }
                    catch (Exception e)
                    { 
                        OK = false;
                    }
                    m_GeoDB.RemoveNowThreadSessionId();
                    Byte[] bytes = null;
                    if (retParm != null)
                        bytes = retParm.ToBlob();
                    EndCmd(hDB, id, OK, bytes, bytes == null ? 0 : bytes.Length);
                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }

        /// <summary>
        /// Asynchronous mode is decided by whether CmdArrived put the id into AsyncMap. Synchronous
        /// calls reach here on the callback thread.
        /// </summary>
        private void _DoThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;
                String sessionID = "", cmd = "";
                Byte[] cmdData;
                Int32 cmdDataLength = 0;
                CommandStatus status = null;
                bool Async = false;
                lock (AsyncMap)
                    Async = AsyncMap.TryGetValue(id, out status);
                if (FetchCmd_Do(hDB, id, ref cmd, ref sessionID, out cmdData, ref cmdDataLength))
                {
                    VarStruct cmdDataVar = new VarStruct();
                    if (cmdData != null && cmdDataLength > 0)
                    {
                        cmdDataVar.FromBlob(cmdData);
                        cmdData = null;
                    }
                    //GIS2GO_DOCMD
                    bool OK = false;
                    VarStruct var = null;
                    m_GeoDB.SetNowThreadSessionId(sessionID);
                    if (Async)
                    {
                        try
                        {
                            OK = Cmd_DoAsync(cmd, sessionID, cmdDataVar, id, status);
                        }
                        catch (Exception e)
                        {
                            OK = false;
                            LogWarn("Cmd_DoAsync-" + e.ToString());
                        }
                            m_GeoDB.RemoveNowThreadSessionId();
                        // An asynchronous command answers immediately with a one-byte payload;
                        // results are collected later through Async_GetData.
                        EndCmd(hDB, id, OK, new Byte[] { 81 }, 1);
                    }
                    else
                    {
                        try
                        {
                            OK = Cmd_Do(cmd, sessionID, cmdDataVar, out var);
                        }
                        catch (Exception e)
                        {
                            OK = false;
                            LogWarn("Cmd_Do-" + e.ToString());
                        }
                            m_GeoDB.RemoveNowThreadSessionId();
                        if (var != null)
                            cmdData = var.ToBlob();
                        EndCmd(hDB, id, OK, cmdData, cmdData == null ? 0 : cmdData.Length);
                    }
                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }
        void GetAsyncInForm(String cmd, String sessionID, VarStruct parm, out VarStruct ret)
        {
            ret = null;
        }

        private void _AccountThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;
                String layerName = "", username = "", password = "", ip = "", sessionID = "";
                SERVICE_TYPE serviceType = SERVICE_TYPE.UNKNOWN;
                if (FetchCmd_Account(hDB, id, ref layerName, ref username, ref password, ref ip, ref sessionID, ref serviceType))
                {
                    VarStruct var = null;
                    m_GeoDB.SetNowThreadSessionId(sessionID);
                    bool OK;
                    try
                    {
                        OK = Cmd_Account(layerName, username, password, ip, sessionID, serviceType, out var);
                    }
                    catch (Exception e)
                    {
                        OK = false;
                    }
                    m_GeoDB.RemoveNowThreadSessionId();
                    Byte[] cmdData = null;
                    if (var != null)
                        cmdData = var.ToBlob();
                    EndCmd(hDB, id, OK, cmdData, cmdData == null ? 0 : cmdData.Length);
                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }
        /// <summary>
        /// The blob is built only when geometry is returned, so a failed snap sends no payload even
        /// though "Success" was set.
        /// </summary>
        private void _SnapThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;
                String layername = "";
                GeoPoint p;
                Double distance = 0;
                Int32 epsgCode = 0;
                if (FetchCmd_Snap(hDB, id, ref layername, out p, ref distance, ref epsgCode))
                {
                    VarStruct var = new VarStruct();
                    List<Geo> geos = null;
                    bool OK;
                    try
                    {
                        OK = Cmd_Snap(layername, p, distance, epsgCode, out geos);
                    }
                    catch (Exception e)
                    {
                        OK = false;
                    }
                    Byte[] cmdData = null;
                    var["Success"].Set(OK);
                    if (geos != null)
                    {
                        var arr = var["Geos"].CreateArray(geos.Count);
                        for (int i = 0; i < geos.Count; i += 1)
                        {
                            // Geometry types other than point, polyline and polygon set leave
                            // their array slot unset.
                            switch (geos[i].Type)
                            {
                                case GEO_TYPE.POINT:
                                    arr[i].Set(geos[i] as GeoPoint);
                                    break;
                                case GEO_TYPE.POLYLINE:
                                    arr[i].Set(geos[i] as GeoPolyline);
                                    break;
                                case GEO_TYPE.POLYGONSET:
                                    arr[i].Set(geos[i] as GeoPolygonSet);
                                    break;
                            }
                        }
                        cmdData = var.ToBlob();
                    }
                    EndCmd(hDB, id, OK, cmdData, cmdData == null ? 0 : cmdData.Length);

                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }
        private void _FeatureInfoThread(Object v)
        {
            try
            {
                Int32 id = (Int32)v;
                String sessionID = "";
                String layername = "";
                GeoPoint p;
                Double distance = 0;
                Int32 epsg = 0;
                // Receives hServer, whereas every other fetch uses hDB.
                if (FetchCmd_FeatureInfo(hServer, id, ref sessionID, ref layername, ref epsg, out p, ref distance))
                {
                    VarStruct outputDatas = new VarStruct();
                    bool OK;
                    try
                    {
                        OK = Cmd_FeatureInfo(sessionID, layername, epsg, p, distance, out outputDatas);
                    }
                    catch (Exception e)
                    {
                        OK = false;
                    }
                    Byte[] cmdData = null;
                    // A result with no keys is sent as no payload.
                    if (outputDatas != null && outputDatas.GetAllKeys().Length > 0)
                        cmdData = outputDatas.ToBlob();
                    EndCmd(hDB, id, OK, cmdData, cmdData == null ? 0 : cmdData.Length);
                }
            }
            catch (Exception e)
            { }
            FreeProcessingThreadMap();
        }

        public void SetUsingCache(bool enable)
        {
            if (IsInit())
            {
                SetUsingCache(hServer, enable);
            }
        }
        private int GetProcessingThreadMapCount()
        {
            Int32 result = 0;
            lock (ProcessingThreadMapCriticalSection)
            {
                result = ProcessingThreadMap.Count;
            }
            return result;
        }
        /// <summary>
        /// server use plugin to parser the cmd string and return draw data
        /// </summary>
        private bool Cmd_Draw(String drawCmd, String sessionID, String layerName, UInt64 hDc, RealTransferEngine rte, Int32 epsgNum, VarStruct drawData)
        {
            bool ret = false;
            if (DrawPlugins.Count > 0)
            {
                // Graphics wraps the native device context supplied by the engine and is disposed
                // here; the context itself belongs to the engine.
                System.Drawing.Graphics g = System.Drawing.Graphics.FromHdc((IntPtr)hDc);
                DrawBaseClass plugin;
                if (DrawPluginsMap.TryGetValue(drawCmd, out plugin))
                {
                    ret = plugin.Draw(m_GeoDB, drawCmd, sessionID, layerName, g, rte, epsgNum, drawData);
                }
                g.Dispose();
            }
            return ret;
        }
        private bool Cmd_Draw_GetLayerSetting(String drawCmd, String layerName, out VarStruct retParm)
        {
            bool ret = false;
            retParm = null;
            if (DrawPlugins.Count > 0)
            {
                DrawBaseClass plugin;
                if (DrawPluginsMap.TryGetValue(drawCmd, out plugin))
                {
                    ret = plugin.GetLayerSetting(m_GeoDB, drawCmd, layerName, out retParm);
                }
            }
            return ret;
        }
        /// <summary>
        /// retParm is always non-null, so the boundary thread always sends a blob, empty when no
        /// plugin matches. Coordinates are sent as strings in the current culture format.
        /// </summary>
        private bool Cmd_Draw_GetLayerBoundary(String drawCmd, String layerName, out VarStruct retParm)
        {
            bool ret = false;
            retParm = null;
            Int32 boundaryEPSG = 0;
            GeoBoundary boundary = new GeoBoundary();
            retParm = new VarStruct();
            if (DrawPlugins.Count > 0)
            {
                DrawBaseClass plugin;
                if (DrawPluginsMap.TryGetValue(drawCmd, out plugin))
                {
                    ret = plugin.GetLayerBoundary(m_GeoDB, drawCmd, layerName, out boundary, out boundaryEPSG);
                    retParm["WEST"].Set(boundary.west.ToString());
                    retParm["SOUTH"].Set(boundary.south.ToString());
                    retParm["EAST"].Set(boundary.east.ToString());
                    retParm["NORTH"].Set(boundary.north.ToString());
                    retParm["BOUNDARYEPSG"].Set(boundaryEPSG.ToString());
                }
            }
            return ret;
        }
        /// <summary>
        /// server use plugin to parser the cmd string and return save datas
        /// </summary>
        private bool Cmd_Do(String cmd, String sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            bool ret = false;
            retParm = null;
            if (DoCmdPlugins.Count > 0)
            {
                DoCmdBaseClass plugin;
                if (DoCmdPluginsMap.TryGetValue(cmd, out plugin))
                {
                    // The three Async_* commands look up progress by the "Id" in the input rather
                    // than by this command's id. The entry is removed only after GetData once
                    // progress reaches 100, so a command that is never polled stays in AsyncMap.
                    if (cmd.Equals("Async_GetProgress") || cmd.Equals("Async_Abort") || cmd.Equals("Async_GetData"))
                    {
                        int id = 0;
                        if (inputParm.TryGet("Id", ref id))
                        {
                            CommandStatus st = null;
                            bool found;
                            lock (AsyncMap)
                                found = AsyncMap.TryGetValue(id, out st);
                            if (found)
                            {
                                if (st != null)
                                {
                                    ret = plugin.DoCmdAsync_GetData(m_GeoDB, cmd, sessionID, id, inputParm["Message"].GetString(), st, out retParm);
                                    if (cmd.Equals("Async_GetData") && st.GetProgress_lf() >= 100)//async command has finished
                                    {
                                        lock (AsyncMap)
                                            AsyncMap.Remove(id);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        ret = plugin.DoCmd(m_GeoDB, cmd, sessionID, inputParm, out retParm);
                    }
                }
            }
            return ret;
        }

        private bool Cmd_DoAsync(String cmd, String sessionID, VarStruct inputParm, Int32 commandID, CommandStatus status)
        {
            bool ret = false;
            if (DoCmdPlugins.Count > 0)
            {
                DoCmdBaseClass plugin;
                if (DoCmdPluginsMap.TryGetValue(cmd, out plugin))
                {
                    ret = plugin.DoCmdAsync(m_GeoDB, cmd, sessionID, inputParm, commandID, status);
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns true only when the plugin accepted the call and produced output; the actual
        /// permission is carried in "CanLogin".
        /// </summary>
        private bool Cmd_Account(String layerName, String username, String password, String ip, String sessionID, SERVICE_TYPE serviceType, out VarStruct retParm)
        {
            retParm = null;
            bool bCanLogin = false;
            if (AccountPlugin != null)
            {
                LoginInputParameter inputParameter = new LoginInputParameter(m_GeoDB);
                inputParameter.LayerName = layerName;
                inputParameter.Username = username;
                inputParameter.Password = password;
                inputParameter.Ip = ip;
                inputParameter.SessionID = sessionID;
                inputParameter.ServiceType = serviceType;
                LoginOutputParameter loginOutputParameter = null;
                if (AccountPlugin.Login(inputParameter, out loginOutputParameter))
                {
                    if (loginOutputParameter != null)
                    {
                        retParm = new VarStruct();
                        retParm["CanLogin"].Set(loginOutputParameter.CanLogin);
                        retParm["GroupName"].Set(loginOutputParameter.GroupName);
                        retParm["Memo"].Set(loginOutputParameter.Memo);
                        bCanLogin = true;
                    }
                }
            }
            return bCanLogin;
        }
        private bool Cmd_Snap(String layerName, GeoPoint p, Double distance, Int32 epsgCode, out List<Geo> geos)
        {
            geos = null;
            bool ret = false;
            if (SnapPlugin != null)
            {
                if (SnapPlugin.GetSnapGeometry(m_GeoDB, layerName, p, distance, epsgCode, out geos))
                {
                    if (geos != null)
                    {
                        ret = true;
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Reports success whenever a plugin exists, whatever GetFeatureInfo returns.
        /// </summary>
        private bool Cmd_FeatureInfo(String sessionID, String layerName, Int32 epsg, GeoPoint p, Double distance, out VarStruct output)
        {
            bool ret = false;
            output = null;
            if (FeatureInfoPlugin != null)
            {
                FeatureInfoPlugin.GetFeatureInfo(m_GeoDB, sessionID, layerName, epsg, p, distance, out output);
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Both arrays are indexed by the IP count, so the Times array is expected to be at least
        /// as long. Returns 0 and leaves the arrays untouched when the native call fails.
        /// </summary>
        public Int32 GetUserInfo(ref String[] iPs, ref String[] times)
        {
            Int32 count = 0;
            IntPtr pData; Int32 length = 0;
            if (_GetUserInfo(hServer, out pData, ref length))
            {
                Byte[] bytes = new Byte[length];
                Marshal.Copy(pData, bytes, 0, length);
                Utility.FreeMem(pData);
                VarStruct varIn = new VarStruct();
                varIn.FromBlob(bytes);
                VarArray _iPs = varIn["IPs"].GetArray();
                VarArray ptimes = varIn["Times"].GetArray();

                iPs = new String[_iPs.GetSize()];
                times = new String[ptimes.GetSize()];
                for (int i = 0; i < _iPs.GetSize(); i += 1)
                {
                    iPs[i] = _iPs[i].GetString();
                    times[i] = ptimes[i].GetString();
                    count += 1;
                }
            }
            return count;
        }
    }
}
