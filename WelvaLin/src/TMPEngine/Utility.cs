/*
 * Static helpers in front of the native engine libraries. Each method that calls native code first
 * runs LoadProductLibraryDlls, so the product folder is on PATH and icuuc.dll is in memory. It
 * then packs its input into a VarStruct blob or plain strings, calls the export, copies the
 * returned buffer into managed memory and releases it with FreeMem. ToColor and FromColor convert
 * between Color and hex strings without native calls. GetProductLibraryFolder supplies the folder
 * the loader adds to the search path.
 */
using WelvaLin.Geometry;
using WelvaLin.Model;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;

namespace WelvaLin.TMPEngine
{
    public class Utility
    {
        #region Enumeration
        /// <summary>
        /// 管線關係類型
        /// </summary>
        public enum PipelineCrossingType
        {
            /// <summary>
            /// 管線關係無（分析的管線不在影響範圍內）
            /// </summary>
            NONE = -1,
            /// <summary>
            /// 管線接近
            /// </summary>
            NEAR,
            /// <summary>
            /// 管線交錯
            /// </summary>
            CROSS,
            /// <summary>
            /// 管線包覆
            /// </summary>
            INCLUDE,
        }

        #endregion


        #region 引用 dll import
        /// <summary>
        /// Used by LoadProductLibraryDlls to load icuuc.dll from the product folder into the
        /// process by explicit path.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllName);

        /// <summary>
        /// WMS匯入的圖層資訊
        /// </summary>
        /// <param name="host">host ip</param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="token"></param>
        /// <param name="data"></param>
        /// <param name="dataLength"></param>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern void WMSEngine_GetAllImportedLayerInfo(
            string host, string userName, string password, string token, out IntPtr data, ref int dataLength);

        /// <summary>
        /// 釋放DLL記憶體
        /// </summary>
        /// <param name="p"></param>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        internal static extern void FreeMem(IntPtr p);

        /// <summary>
        /// 判斷名稱是否為錯誤格式, 名稱包含符號 : > < / \ | * ? " 及跳脫字元為錯誤格式 (ex : \r \n \t)
        /// </summary>
        /// <param name="name">輸入名稱</param>
        /// <returns>錯誤格式回傳true, 否則false</returns>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool TMP_Utility_IsBadNameFormat(string name);

        /// <summary>
        /// The return value is the byte length of the GLB buffer written to pResult. The caller
        /// must release that buffer through FreeMem.
        /// </summary>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern Int32 Utility_ExportMeshToGlb(UInt64 hMesh, out IntPtr pResult, bool isDoubleSided, bool isReverseZ);

        /// <summary>
        /// Takes a VarStruct blob and returns another blob through pResult and resultLength;
        /// Tess3DPolygonSet parses that blob.
        /// </summary>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool Utility_Tess3DPolygonSet(IntPtr pParameter, int parameterLength, out IntPtr pResult, ref int resultLength);

        /// <summary>
        /// Returns the length of a VarStruct blob whose AttrFields entry holds the field names.
        /// </summary>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern Int32 Utility_GetPropertyBuildingAttributeFields(bool isMergeEntity, out IntPtr pData);

        /// <summary>
        /// These two exports come from the base library rather than the tile map engine.
        /// </summary>
        [DllImport(Define.Base, EntryPoint = "Utility_GetTempFolderPath", CharSet = CharSet.Ansi)]
        private static extern void Utility_GetTempFolderPath(out IntPtr pData, out int dataLength);

        [DllImport(Define.Base, EntryPoint = "Utility_SetTempFolderPath", CharSet = CharSet.Ansi)]
        private static extern bool Utility_SetTempFolderPath(string path);

        /// <summary>
        /// 本方法對兩條管線進行管管關係分析
        /// </summary>
        /// <param name="epsgCode">分析基準</param>
        /// <param name="polyline1">管線1的External Serialization 格式的管線，且包括位置、半徑等屬性</param>
        /// <param name="polylineLen1">管線1的Buffer長度，傳輸格式用</param>
        /// <param name="halfwidth1">管線1的半寛，用於分析影響範圍，根據表達線的型態有所不同
        /// <para>(1)表達管線影響範圍用的面，都沒有管線entity，只能透過傳入半寛來模擬影響區</para>
        /// <para>(2)表達管線影響範圍用的管線entity，都有寛度值，所以此處可設成0</para>
        /// <para>(3)如果是實體範圍線，看該範圍線是否有寬度值</para>
        /// </param>
        /// <param name="halfheight1">管線1的半高度，用來模擬管線半徑，若為0，對為2D分析，否則為半球模式分析</param>
        /// <param name="polyline2">管線2其他參數同管線1</param>
        /// <param name="polylineLen2">管線2其他參數同管線1</param>
        /// <param name="halfwidth2">管線2其他參數同管線1</param>
        /// <param name="halfheight2">管線2其他參數同管線1</param>
        /// <param name="point">傳回兩管線最近管管接近或交錯的點</param>
        /// <param name="pointLen">回傳交線點資料的長度</param>
        /// <param name="crossingType">管管關係 -1:無關係(分析的管線不在影響範圍內) 0:(管管接近) 1:(管管交錯) 2:(管管包覆)</param>
        /// <param name="distance">兩管接近或交錯的最近距離</param>
        [DllImport(Define.TileMapEngine, CharSet = CharSet.Ansi)]
        private static extern bool AnalysisPipelineAndPipelineCrossing(int epsgCode, byte[] polyline1, int polylineLen1, double halfwidth1, double halfheight1,
            byte[] polyline2, int polylineLen2, double halfwidth2, double halfheight2, double minDistance, out IntPtr point, ref int pointLen, ref int crossingType, ref double distance);
        #endregion


        #region 公用方法
        /// <summary>
        /// 判斷名稱是否為錯誤格式, 名稱包含符號 : > < / \ | * ? " 及跳脫字元為錯誤格式 (ex : \r \n \t)
        /// </summary>
        /// <param name="name">輸入名稱</param>
        /// <returns>錯誤格式回傳true, 否則false</returns>
        public static bool IsBadNameFormat(string name)
        {
            // The library search path must be set up before the first native call, or the engine
            // library and its dependencies may fail to load.
            LoadProductLibraryDlls();
            return TMP_Utility_IsBadNameFormat(name);
        }

        /// <summary>
        /// WMS匯入的圖層資訊
        /// </summary>
        /// <param name="host">host ip</param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static VarStruct GetAllImportedWMSLayerInfo(
            string host, string userName = "", string password = "", string token = "")
        {
            LoadProductLibraryDlls();
            VarStruct vs = new VarStruct();
            IntPtr pData;
            int length = 0;
            // length starts at 0 and is filled in by the engine together with pData.
            WMSEngine_GetAllImportedLayerInfo(
                host, userName, password, token, out pData, ref length);
            byte[] data = new byte[length];
            // The data is copied into managed memory before FreeMem runs, so the returned
            // VarStruct does not point at native memory.
            Marshal.Copy(pData, data, 0, length);
            vs.FromBlob(data);
            FreeMem(pData);
            return vs;
        }

        /// <summary>
        /// 將System.Drawing.Color轉為string
        /// </summary>
        /// <param name="color"></param>
        /// <returns>字串"#ARGB" ex: #FF00FF00</returns>
        public static string FromColor(Color color)
        {
            // Output order is alpha first, for example opaque green gives "#FF00FF00". ToColor
            // takes the first pair of a 9-character string as alpha, so it reads this back.
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// 將string轉為System.Drawing.Color
        /// </summary>
        /// <param name="color"></param>
        /// <returns>#RRGGBB, #RRGGBBAA</returns>
        public static Color ToColor(string color)
        {
            // Opaque white is returned for any string that is not 7 or 9 characters long or does
            // not start with '#'.
            Color c = Color.FromArgb(255, 255, 255, 255);
            if (color.Length >= 7 && color.Substring(0, 1) == "#")
            {
                //RRGGBB
                if (color.Length == 7)
                {
                    int nRed = int.Parse(color.Substring(1, 2), NumberStyles.HexNumber);
                    int nGreen = int.Parse(color.Substring(3, 2), NumberStyles.HexNumber);
                    int nBlue = int.Parse(color.Substring(5, 2), NumberStyles.HexNumber);
                    // The three-int overload sets alpha to 255, so "#00FF00" gives opaque green.
                    c = Color.FromArgb(nRed, nGreen, nBlue);
                }
                //RRGGBBAA
                else if (color.Length == 9)
                {
                    int nRed = int.Parse(color.Substring(1, 2), NumberStyles.HexNumber);
                    int nGreen = int.Parse(color.Substring(3, 2), NumberStyles.HexNumber);
                    int nBlue = int.Parse(color.Substring(5, 2), NumberStyles.HexNumber);
                    int nAlpha = int.Parse(color.Substring(7, 2), NumberStyles.HexNumber);
                    // The four-int FromArgb overload takes alpha first, so the pairs are read as
                    // A, R, G, B. "#80FF0000" gives alpha 128, red 255, green 0, blue 0. Non-hex
                    // characters make int.Parse throw a FormatException.
                    c = Color.FromArgb(nRed, nGreen, nBlue, nAlpha);
                }
            }
            return c;
        }

        /// <summary>
        /// 將指標資料讀出成bytes[]，並且釋放指標
        /// </summary>
        /// <param name="data">要讀取的指標資料</param>
        /// <param name="length">要讀取的指標資料長度</param>
        /// <returns></returns>
        public static byte[] ReadAsBytesAndFree(IntPtr data, int length)
        {
            byte[] bytes = new byte[length];
            // The bytes are copied first, and the native buffer is released only after that. With
            // a length of 0 the result is an empty array, and FreeMem is still called.
            Marshal.Copy(data, bytes, 0, length);
            FreeMem(data);
            return bytes;
        }

        /// <summary>
        /// 將指標資料讀出成string，並且釋放指標
        /// </summary>
        /// <param name="data">要讀取的指標資料</param>
        /// <param name="length">要讀取的指標資料長度</param>
        /// <returns></returns>
        public static string ReadAsStringAndFree(IntPtr data, int length)
        {
            // A zero or negative length returns early, without reading the pointer or calling
            // FreeMem.
            if (length <= 0)
            {
                return "";
            }
            // Reads exactly length bytes, embedded zero bytes included, and decodes them with the
            // system ANSI code page.
            string str = Marshal.PtrToStringAnsi(data, length);
            FreeMem(data);
            if (str == null)
            {
                str = "";
            }

            return str;
        }

        /// <summary>
        /// 將指標資料讀出成VarStruct (需呼叫VarStruct::Free才會釋放指標)，並且釋放指標
        /// </summary>
        /// <param name="data">要讀取的指標資料</param>
        /// <param name="length">要讀取的指標資料長度</param>
        /// <returns></returns>
        public static VarStruct ReadAsVarStructAndFree(IntPtr data, int length)
        {
            byte[] bytes = new byte[length];
            // The copy must finish before FreeMem, because FromBlob parses the managed array
            // rather than the native buffer.
            Marshal.Copy(data, bytes, 0, length);

            VarStruct vs = new VarStruct();
            vs.FromBlob(bytes);
            FreeMem(data);
            return vs;
        }

        /// <summary>
        /// 已過時, 請使用 CPipelineCrossingAnalyzer.AnalysisPipelineAndPipelineCrossing
        /// </summary>
        /// <param name="epsgCode">分析基準</param>
        /// <param name="line1">管線1</param>
        /// <param name="radius1">管線1半徑</param>
        /// <param name="line2">管線2</param>
        /// <param name="radius2">管線2半徑</param>
        /// <param name="minDistance">最近點距離</param>
        /// <param name="point">分析結果的交錯點或接近點</param>
        /// <param name="type">管管關係類型</param>
        /// <param name="distance">兩管體表面的距離</param>
        [Obsolete("已過時, 請使用 CPipelineCrossingAnalyzer.AnalysisPipelineAndPipelineCrossing")]
        public static bool AnalysisPipelineAndPipelineCrossing(
            int epsgCode,
            GeoPolyline line1, double radius1,
            GeoPolyline line2, double radius2,
            double minDistance,
            out GeoPoint point, ref PipelineCrossingType type, ref double distance)
        {
            LoadProductLibraryDlls();

            point = null;

            //利用VarStruct將輸入參數轉為blob
            VarStruct vs1 = new VarStruct();
            // The engine expects each polyline wrapped in a VarStruct under the key "POLYLINE".
            vs1["POLYLINE"].Set(line1);
            byte[] polyline1 = vs1.ToBlob();
            int polyline1Len = polyline1.Length;

            VarStruct vs2 = new VarStruct();
            vs2["POLYLINE"].Set(line2);
            byte[] polyline2 = vs2.ToBlob();
            int polyline2Len = polyline2.Length;

            IntPtr pPoint;
            int pointLen = 0;

            int crossingType = -1;
            // type is reset first, so a false return from the engine leaves it as NONE.
            type = PipelineCrossingType.NONE;

            // Each radius is passed as the half-width and each half-height as 0. Per the native
            // declaration's notes, a half-height of 0 means a 2D analysis.
            bool ok = AnalysisPipelineAndPipelineCrossing(
                epsgCode, polyline1, polyline1Len, radius1, 0,
                polyline2, polyline2Len, radius2, 0, minDistance, out pPoint, ref pointLen, ref crossingType, ref distance);

            if (ok)
            {
                // The point blob is parsed only on success, and point is taken from its "GEO"
                // entry. On a false return, point stays null.
                VarStruct vsPoint = ReadAsVarStructAndFree(pPoint, pointLen);
                point = vsPoint["GEO"].GetPoint();
                // Engine codes -1 to 2 map to NONE, NEAR, CROSS and INCLUDE. Any other code leaves
                // type as NONE.
                switch (crossingType)
                {
                    case -1: type = PipelineCrossingType.NONE; break;
                    case 0: type = PipelineCrossingType.NEAR; break;
                    case 1: type = PipelineCrossingType.CROSS; break;
                    case 2: type = PipelineCrossingType.INCLUDE; break;
                }
            }

            return ok;
        }

        /// <summary>
        /// 載入產品目錄下的dlls, 通常因相依性關係需去讀取所有dll
        /// </summary>
        static Mutex m_LoadDllMutex = new Mutex();
        /// <summary>
        /// Prepares the process so the engine DLLs and their dependencies can be found. It is
        /// called at the start of each native-calling helper and may run many times.
        /// </summary>
        internal static void LoadProductLibraryDlls()
        {
            // If the engine DLL sits next to the running executable, Windows already finds it
            // there, so the search path is left unchanged.
            bool isDebug = File.Exists(
                Path.Combine(
                    Path.GetDirectoryName(
                        System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName),
                    Define.TileMapEngine));
            if (isDebug)
            {
                return;
            }

            string libPath = GetProductLibraryFolder();

            // The mutex is unnamed and local to the process. It keeps two threads from prepending
            // the folder at the same time.
            m_LoadDllMutex.WaitOne();
            // The check ignores case, so the folder is prepended only once per process.
            // SetEnvironmentVariable changes only this process's environment.
            if (!Environment.GetEnvironmentVariable("PATH").ToLower().Contains(libPath.ToLower()))
            {
                Environment.SetEnvironmentVariable("Path",
                    libPath + ";" + Environment.GetEnvironmentVariable("PATH"));
            }

            //非常規的強固載入手動確定記憶體上icu已被載入，類似作弊手段
            LoadLibrary(Path.Combine(libPath, "icuuc.dll"));
            // The LoadLibrary result is not checked: a missing icuuc.dll does not stop this
            // method.
            m_LoadDllMutex.ReleaseMutex();
        }

        /// <summary>
        /// The product folder, ending in a separator. When CServer.ProductDirectory is null, the
        /// Program Files install folder is used instead.
        /// </summary>
        internal static string GetProductLibraryFolder()
        {
            // Example: a ProductDirectory of "C:\Lib\" is trimmed to "C:\Lib" and returned as
            // "C:\Lib\". Any number of trailing slashes collapses to one separator.
            string libPath = CServer.ProductDirectory;
            if (libPath == null)
            {
                libPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"WelvaLin\TileMap");
            }
            return libPath.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// 匯出Mesh成GLB檔
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="isDoubleSided">
        /// 可否雙面顯示, false為單面, 單面模式可減少Mesh大小。
        /// 雙面模式顯示法向與單面相反。</param>
        /// <param name="isReverseZ">
        /// 旋轉圖形座標, true : 將mesh座標沿著XY平面旋轉至與地表垂直 false : 不旋轉。
        /// 如果要匯入Cesium或3DITE須設為true。
        /// </param>
        /// <returns>glb Binary Code</returns>
        public static byte[] ExportMeshtoGlb(CMesh mesh, bool isDoubleSided = false, bool isReverseZ = true)
        {
            LoadProductLibraryDlls();
            IntPtr pResult;
            // The native call returns the buffer length, and ReadAsBytesAndFree copies that many
            // bytes and frees the buffer.
            int pResultLen = Utility_ExportMeshToGlb(mesh.hMesh, out pResult,
                isDoubleSided, isReverseZ);

            return ReadAsBytesAndFree(pResult, pResultLen);
        }
        #region 3D Poylgon Tesselation
        /// <summary>
        /// 輸入著色後需要與底面融合的PolygonSet，獲得3D渲染所需的點列與三角面列。
        /// 注意，若輸入Polygon的第一點為訂至相等，以便讀取符合shapefile格式的多邊形，缺少此設計的polygon將無法獲得預期的輸出。
        /// </summary>
        /// <param name="polygonSet">輸入的polygonSet</param>
        /// <param name="vertices">輸出的渲染點列，high dimension。</param>
        /// <param name="indices">輸出的三角面列</param>
        /// <param name="cellSize">每個格點的長寬大小，適當的cellSize能使處理polygon外邊界上的頂點更平整。0的時候會自動指定。若不處理外邊界，可略去cellSize或輸入0</param>
        /// <returns>bool</returns>
        public static bool Tess3DPolygonSet(GeoPolygonSet polygonSet, out List<GeoPoint> vertices, out List<int> indices, int cellSize = 0)
        {
            LoadProductLibraryDlls();
            vertices = new List<GeoPoint>();
            indices = new List<int>();

            VarStruct vs = new VarStruct();
            // The engine reads the input from the keys "polygonSet" and "cellSize" in this blob.
            vs["polygonSet"].Set(polygonSet);
            vs["cellSize"].Set(cellSize);
            byte[] bPolygonSet = vs.ToBlob();

            // The input blob is copied into HGlobal memory for the native call, and that memory is
            // freed once the call returns.
            IntPtr ptrPolygonSet = Marshal.AllocHGlobal(bPolygonSet.Length);
            Marshal.Copy(bPolygonSet, 0, ptrPolygonSet, bPolygonSet.Length);

            int length = 0;
            IntPtr ptrResult;
            bool success = Utility_Tess3DPolygonSet(ptrPolygonSet, bPolygonSet.Length, out ptrResult, ref length);
            Marshal.FreeHGlobal(ptrPolygonSet);

            // The result blob is parsed whatever the native call returned. The vertex and index
            // lists are filled from its "vertices" and "indices" arrays in order.
            VarStruct vsRes = ReadAsVarStructAndFree(ptrResult, length);
            VarArray vaVertices = vsRes["vertices"].GetArray();
            for (int i = 0; i < vaVertices.GetSize(); i++)
            {
                vertices.Add(vaVertices[i].GetPoint());
            }

            VarArray vaIndices = vsRes["indices"].GetArray();
            for (int i = 0; i < vaIndices.GetSize(); i++)
            {
                // Each index is read as an Int32 entry.
                indices.Add(vaIndices[i].GetInt32());
            }

            // The native success flag is returned only after both lists have been filled.
            return success;
        }
        #endregion
        /// <summary>
        /// 取得建物屬性欄位
        /// </summary>
        /// <param name="isMergeEntity">是否合併實體</param>
        /// <returns>欄位陣列</returns>
        public static List<string> GetPropertyBuildingAttributeFields(bool isMergeEntity)
        {
            List<string> fields = new List<string>();

            int length;
            IntPtr pData;
            // The product directory must be on the search path before the native call.
            LoadProductLibraryDlls();
            length = Utility_GetPropertyBuildingAttributeFields(isMergeEntity, out pData);
            // The returned blob is parsed and freed in one step, and the names come from its
            // "AttrFields" array.
            VarArray vaFields = ReadAsVarStructAndFree(pData, length)["AttrFields"].GetArray();
            for (int i = 0; i < vaFields.GetSize(); i++)
            {
                fields.Add(vaFields[i].GetString());
            }

            return fields;
        }

        /// <summary>
        /// 取得暫存目錄
        /// </summary>
        /// <returns></returns>
        public static string GetTempFolderPath()
        {
            LoadProductLibraryDlls();
            IntPtr pPath;
            int length;
            // The engine returns a path buffer and its length. A zero length makes
            // ReadAsStringAndFree return "".
            Utility_GetTempFolderPath(out pPath, out length);
            return ReadAsStringAndFree(pPath, length);
        }

        /// <summary>
        /// 設定暫存目錄
        /// </summary>
        /// <param name="path">暫存目錄的資料夾路徑</param>
        /// <returns>true:成功, false:失敗</returns>
        public static bool SetTempFolderPath(string path)
        {
            LoadProductLibraryDlls();
            // Returns the engine's own success flag. No managed check is made on the path.
            return Utility_SetTempFolderPath(path);
        }
        #endregion
    }
}
