/*
 * Wraps a native GeoTIFF object held in an unmanaged library behind a managed class. Each instance
 * owns one native handle, created when it is constructed and released in its finalizer, and that
 * handle can open, close and reopen files. Every operation packs its arguments into a VarStruct,
 * serializes it to a byte blob, copies it into unmanaged memory and passes the pointer and length
 * to a native entry point. Volume calculation and the lowest-value copy run synchronously.
 * Flatten, smoothing, patching and DEM export go through a CListen that runs the native call
 * asynchronously, forwards progress to this object's events and returns a CancellationTokenSource.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// One native handle per instance; the open file can change over its lifetime, so FilePath
    /// reflects only the most recent successful open.
    /// </summary>
    public class CGeoTiffFile : IDisposable, ICloneable
    {
        /// <summary>
        /// Native handle from CGeoTiffFile_New, passed to every handle-based import; freed only in
        /// the finalizer, so it stays valid across Dispose and later reopens.
        /// </summary>
        readonly UInt64 m_Handler;
        /// <summary>
        /// Mode of the last successful open; Clone reuses it so the copy opens the file read-only
        /// or writable to match.
        /// </summary>
        bool m_IsReadOnly = true;

        #region DLL Function
        /// <summary>
        /// Handle-based imports take the instance handle first; the IntPtr/int pairs carry a
        /// serialized VarStruct blob, and string paths are marshaled as ANSI.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern UInt64 CGeoTiffFile_New();
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern void CGeoTiffFile_Free(UInt64 handler);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool CGeoTiffFile_Open(UInt64 handler, string path, bool isReadOnly);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern void CGeoTiffFile_Close(UInt64 handler);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern double CGeoTiffFile_CalculateSurfaceVolume(UInt64 handler, IntPtr data, int length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool CGeoTiffFile_Flatten(UInt64 handler, IntPtr data, int length);

        /// <summary>
        /// These utility entry points take no handle: the source file is named by the "tifFilePath"
        /// key inside the blob instead.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool Utility_CGeoMatrixFile_CreateSmoothedTerrainDEM(IntPtr data, int length);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool Utility_CGeoMatrixFile_CreatePatchedTif(IntPtr data, int length);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern double CGeoTiffFile_GetLowestValue(UInt64 handler, IntPtr data, int length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool CGeoTiffFile_SetValue(UInt64 handler, IntPtr data, int length);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool CGeoTiffFile_Shrink(UInt64 handler, IntPtr data, int length);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool CGeoTiffFile_ExportDEM(UInt64 handler, IntPtr data, int length);
        #endregion

        #region Properties
        /// <summary>
        /// Empty until OpenFile succeeds and reset to empty by Dispose, so methods that send
        /// FilePath to native code send an empty path when nothing is open.
        /// </summary>
        public string FilePath { get; private set; } = "";
        public string FileName
        {
            // Derived on each read, so it follows FilePath, becoming empty after Dispose.
            get { return Path.GetFileName(FilePath); }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The product DLLs are loaded before CGeoTiffFile_New, because that is the first native
        /// call this object makes.
        /// </summary>
        private CGeoTiffFile()
        {
            Utility.LoadProductLibraryDlls();
            m_Handler = CGeoTiffFile_New();
        }
        private CGeoTiffFile(UInt64 handler)
        {
            m_Handler = handler;
        }
        /// <summary>
        /// Closes any open file, then releases the native handle, which is why the handle cannot be
        /// used again once the object is finalized.
        /// </summary>
        ~CGeoTiffFile()
        {
            Dispose();
            CGeoTiffFile_Free(m_Handler);
        }
        #endregion

        #region Static Functions
        /// <summary>
        /// Returns null rather than throwing when the native open fails, so callers must check the
        /// result before use.
        /// </summary>
        public static CGeoTiffFile Open(string filePath, bool isReadOnly = true)
        {
            CGeoTiffFile reval = new CGeoTiffFile();
            if (!reval.OpenFile(filePath, isReadOnly)) return null;
            return reval;
        }
        #endregion

        #region Functions
        /// <summary>
        /// Closes any currently open file first so the same handle can be reused; FilePath and the
        /// mode change only on success, so after a failed open FilePath stays empty.
        /// </summary>
        bool OpenFile(string path, bool isReadOnly)
        {
            Dispose();
            var ok = CGeoTiffFile_Open(m_Handler, path, isReadOnly);
            if (ok) { FilePath = path; m_IsReadOnly = isReadOnly; }
            return ok;
        }
        /// <summary>
        /// Closes the native file but keeps the handle, so an object can be reopened afterwards;
        /// the handle itself is freed only by the finalizer.
        /// </summary>
        public void Dispose()
        {
            CGeoTiffFile_Close(m_Handler);
            FilePath = string.Empty;
        }
        public object Clone()
        {
            // The clone owns its own native handle and reopens the same file, so disposing or
            // finalizing either object leaves the other untouched.
            var reval = new CGeoTiffFile();
            // An object with no open file yields an unopened clone; a failed reopen is not
            // reported, leaving the clone's FilePath empty.
            if (!string.IsNullOrEmpty(FilePath)) reval.OpenFile(FilePath, m_IsReadOnly);
            // Delegates are immutable, so the clone gets the subscribers present at this moment;
            // later subscriptions on either object are not shared.
            reval.FlattenProgressPercentChangedEvent += FlattenProgressPercentChangedEvent;
            reval.FlattenProgressMessageChangedEvent += FlattenProgressMessageChangedEvent;
            reval.FlattenCompletedEvent += FlattenCompletedEvent;
            return reval;
        }
        #endregion

        #region Calculate Surface Volume
        /// <summary>
        /// Sent to native code as its integer value (ONLY_ABOVE = 0 through BELOW_SUBTRACT_ABOVE =
        /// 3), so reordering members changes what the native side receives.
        /// </summary>
        public enum SurfaceVolumeMethod
        {
            ONLY_ABOVE,
            ONLY_BELOW,
            ABOVE_SUBTRACT_BELOW,
            BELOW_SUBTRACT_ABOVE,
        }
        /// <summary>
        /// Blocks until the native call returns its volume. A null polygon set is replaced by an
        /// empty one so the "rangePolygonSet" key is always present in the blob.
        /// </summary>
        public double CalculateSurfaceVolume(int baseHeight, SurfaceVolumeMethod method = SurfaceVolumeMethod.ONLY_ABOVE, GeoPolygonSet rangePolygonSet = null, int maxThreadCount = 0)
        {
            VarStruct inputParameter = new VarStruct();
            inputParameter["baseHeight"].Set(baseHeight);
            inputParameter["method"].Set((int)method);
            inputParameter["rangePolygonSet"].Set(rangePolygonSet ?? new GeoPolygonSet());
            inputParameter["maxThreadCount"].Set(maxThreadCount);
            // The blob is copied into an unmanaged buffer because the native function reads it
            // through a raw pointer; the buffer is freed as soon as the call returns.
            byte[] binInput = inputParameter.ToBlob();
            int length = binInput.Length;
            IntPtr ptrTemp = Marshal.AllocHGlobal(length);
            Marshal.Copy(binInput, 0, ptrTemp, length);

            var reval = CGeoTiffFile_CalculateSurfaceVolume(m_Handler, ptrTemp, length);
            Marshal.FreeHGlobal(ptrTemp);
            return reval;
        }
        /// <summary>
        /// Opens the file read-only for a single calculation; 0 is returned when the file cannot be
        /// opened, which callers cannot tell apart from a computed volume of zero.
        /// </summary>
        public static double CalculateSurfaceVolume(string filePath, int baseHeight, SurfaceVolumeMethod method = SurfaceVolumeMethod.ONLY_ABOVE, GeoPolygonSet rangePolygon = null, int maxThreadCount = 0)
        {
            Utility.LoadProductLibraryDlls();

            // A using statement accepts a null resource, so the failed-open case reaches the null
            // check without a dispose error.
            using (var tif = Open(filePath))
                if (tif == null) return 0;
                else return tif.CalculateSurfaceVolume(baseHeight, method, rangePolygon, maxThreadCount);
        }
        #endregion

        #region Flatten Tif
        /// <summary>
        /// Raised from the callbacks handed to CListen.AsynDo by FlattenTif.
        /// </summary>
        public event PercentEventHandler FlattenProgressPercentChangedEvent; 
        public event MessageEventHandler FlattenProgressMessageChangedEvent; 
        public event CompleteEventHandler FlattenCompletedEvent;

        /// <summary>
        /// Parameters are collected now, but the blob is built inside func, so serialization and
        /// the native call happen when AsynDo runs func. The returned CancellationTokenSource comes
        /// from AsynDo.
        /// </summary>
        public CancellationTokenSource FlattenTif(string outputFileName, int samplingRadius, bool isTakeHeighestPoint = false, int maxThreadCount = 0)
        {
            VarStruct inputParameter = new VarStruct();
            inputParameter["outputFileName"].Set(outputFileName);
            inputParameter["samplingRadius"].Set(samplingRadius);
            inputParameter["isTakeHeighestPoint"].Set(isTakeHeighestPoint);
            inputParameter["maxThreadCount"].Set(maxThreadCount);

            CListen listen = new CListen();
            // The listener's handle goes into the blob as a string under "listen", tying the
            // native job to this CListen for progress and completion reporting.
            inputParameter["listen"].Set(listen.m_Handle.ToString());

            Func<bool> func = () =>
            {
                byte[] binInput = inputParameter.ToBlob();
                IntPtr ptrTemp = Marshal.AllocHGlobal(binInput.Length);
                Marshal.Copy(binInput, 0, ptrTemp, binInput.Length);

                var reval = CGeoTiffFile_Flatten(m_Handler, ptrTemp, binInput.Length);
                Marshal.FreeHGlobal(ptrTemp);
                return reval;
            };
            // The wrappers read the event fields when a report arrives, so handlers added after
            // FlattenTif returns still receive later progress.
            Action<double> act1 = percent => { FlattenProgressPercentChangedEvent?.Invoke(percent); };
            Action<string> act2 = message => { FlattenProgressMessageChangedEvent?.Invoke(message); };

             // The completion event carries outputFileName so a handler can tell which output
             // finished.
             Action<bool, string> act3 = (isSuccess, errorMessage) => { FlattenCompletedEvent?.Invoke(outputFileName, isSuccess, errorMessage); };

            return listen.AsynDo(func, act1, act2, act3);
        }
        #endregion

        #region Create Smoothed Terrain Dem
        public event PercentEventHandler SmoothTerrainPercentChangedEvent; 
        public event MessageEventHandler SmoothTerrainMessageChangedEvent; 
        public event CompleteEventHandler SmoothTerrainCompletedEvent;

        /// <summary>
        /// Works from this instance's FilePath, not its handle, so a file must be open. With the
        /// defaults, earthRadius is the WGS 84 equatorial radius in metres and eccentricity 0
        /// describes a sphere; EPSG codes of 0 and the 64 MB buffer are passed through unchanged.
        /// </summary>
        public CancellationTokenSource CreateSmoothedTerrainDEM(string demFilePath, string outputFilePath, double bufferMeter, double earthRadius = 6378137.0, double earthEccentricity = 0.0, long tifEPSG = 0, long demEPSG = 0, long bufferMB = 64, long maxThreadCount = 0)
        {
            VarStruct inputParameter = new VarStruct();
            inputParameter["tifFilePath"].Set(FilePath);
            inputParameter["demFilePath"].Set(demFilePath);
            inputParameter["outputFilePath"].Set(outputFilePath);
            inputParameter["bufferMeter"].Set(bufferMeter);
            inputParameter["earthRadius"].Set(earthRadius);
            inputParameter["earthEccentricity"].Set(earthEccentricity);
            inputParameter["tifEPSG"].Set(tifEPSG);
            inputParameter["demEPSG"].Set(demEPSG);
            inputParameter["bufferMB"].Set(bufferMB);
            inputParameter["maxThreadCount"].Set(maxThreadCount);

            CListen listen = new CListen();
            // Same progress wiring as FlattenTif: the native job reports through the CListen named
            // by this handle string.
            inputParameter["listen"].Set(listen.m_Handle.ToString());

            Func<bool> func = () =>
            {
                byte[] binInput = inputParameter.ToBlob();
                IntPtr ptrTemp = Marshal.AllocHGlobal(binInput.Length);
                Marshal.Copy(binInput, 0, ptrTemp, binInput.Length);

                var reval = Utility_CGeoMatrixFile_CreateSmoothedTerrainDEM(ptrTemp, binInput.Length);
                Marshal.FreeHGlobal(ptrTemp);
                return reval;
            };
            Action<double> act1 = percent => { SmoothTerrainPercentChangedEvent?.Invoke(percent); };
            Action<string> act2 = message => { SmoothTerrainMessageChangedEvent?.Invoke(message); };

            // Completion reports outputFilePath, the argument given here, not this instance's own
            // path.
            Action<bool, string> act3 = (isSuccess, errorMessage) => { SmoothTerrainCompletedEvent?.Invoke(outputFilePath, isSuccess, errorMessage); };

            return listen.AsynDo(func, act1, act2, act3);
        }
        #endregion

        #region Create Patched Tif
        public event PercentEventHandler PatchTifPercentChangedEvent;
        public event MessageEventHandler PatchTifMessageChangedEvent;
        public event CompleteEventHandler PatchTifCompletedEvent;

        /// <summary>
        /// Like CreateSmoothedTerrainDEM, this reads the source through FilePath and a static
        /// native entry point, so this object's handle is not used.
        /// </summary>
        public CancellationTokenSource CreatePatchedTif(string outputFilePath, long tifEPSG = 0, long bufferMB = 64, long maxThreadCount = 0)
        {
            VarStruct inputParameter = new VarStruct();
            inputParameter["tifFilePath"].Set(FilePath);
            inputParameter["outputFilePath"].Set(outputFilePath);
            inputParameter["tifEPSG"].Set(tifEPSG);
            inputParameter["bufferMB"].Set(bufferMB);
            inputParameter["maxThreadCount"].Set(maxThreadCount);

            // Each call creates its own CListen, so overlapping runs have separate cancellation
            // sources but raise the same three events on this object.
            CListen listen = new CListen();
            inputParameter["listen"].Set(listen.m_Handle.ToString());

            Func<bool> func = () =>
            {
                byte[] binInput = inputParameter.ToBlob();
                IntPtr ptrTemp = Marshal.AllocHGlobal(binInput.Length);
                Marshal.Copy(binInput, 0, ptrTemp, binInput.Length);

                var reval = Utility_CGeoMatrixFile_CreatePatchedTif(ptrTemp, binInput.Length);
                Marshal.FreeHGlobal(ptrTemp);
                return reval;
            };
            Action<double> act1 = percent => { PatchTifPercentChangedEvent?.Invoke(percent); };
            Action<string> act2 = message => { PatchTifMessageChangedEvent?.Invoke(message); };
            Action<bool, string> act3 = (isSuccess, errorMessage) => { PatchTifCompletedEvent?.Invoke(outputFilePath, isSuccess, errorMessage); };

            return listen.AsynDo(func, act1, act2, act3);
        }
        #endregion

        #region Create Lowest Value File
        /// <summary>
        /// Runs synchronously with no events. The source file is copied, the copy is opened
        /// writable, its lowest value is read and passed to SetValue, and the copy is optionally
        /// shrunk. Any failed step returns false and leaves the partly processed copy on disk.
        /// </summary>
        public bool CreateLowestValueTifFile(string outputFilePath, double shrinkMeter = 0, int bufferMB = 64)
        {
            // Refuses to overwrite: an existing output file makes the method return false before
            // anything is copied.
            if (File.Exists(outputFilePath)) return false;

            // File.Copy throws instead of returning false if the source cannot be copied, for
            // example when FilePath is empty because nothing is open.
            File.Copy(FilePath, outputFilePath);
            using (var tif = Open(outputFilePath, false))
            {
                if (tif == null) return false;
                // GetLowestValue returns a plain double with no failure flag, so whatever it
                // returns is written back unchecked.
                double lowestValue = 0;
                {
                    VarStruct inputParameter = new VarStruct();
                    inputParameter["bufferMB"].Set(bufferMB);
                    byte[] binInput = inputParameter.ToBlob();
                    int length = binInput.Length;
                    IntPtr ptrTemp = Marshal.AllocHGlobal(length);
                    Marshal.Copy(binInput, 0, ptrTemp, length);

                    // The native calls use the copy's handle (tif.m_Handler), never this
                    // instance's, so the source file is only read.
                    lowestValue = CGeoTiffFile_GetLowestValue(tif.m_Handler, ptrTemp, length);
                    Marshal.FreeHGlobal(ptrTemp);
                }
                {
                    VarStruct inputParameter = new VarStruct();
                    inputParameter["value"].Set(lowestValue);
                    inputParameter["bufferMB"].Set(bufferMB);
                    byte[] binInput = inputParameter.ToBlob();
                    int length = binInput.Length;
                    IntPtr ptrTemp = Marshal.AllocHGlobal(length);
                    Marshal.Copy(binInput, 0, ptrTemp, length);

                    var ok = CGeoTiffFile_SetValue(tif.m_Handler, ptrTemp, length);
                    Marshal.FreeHGlobal(ptrTemp);
                    if (!ok)
                        return false;
                }
                // Shrinking is skipped for zero or negative distances; 0 is the default, giving a
                // copy with only the value rewrite.
                if (shrinkMeter > 0)
                {
                    VarStruct inputParameter = new VarStruct();
                    inputParameter["shrinkMeter"].Set(shrinkMeter);
                    inputParameter["bufferMB"].Set(bufferMB);
                    byte[] binInput = inputParameter.ToBlob();
                    int length = binInput.Length;
                    IntPtr ptrTemp = Marshal.AllocHGlobal(length);
                    Marshal.Copy(binInput, 0, ptrTemp, length);

                    var ok = CGeoTiffFile_Shrink(tif.m_Handler, ptrTemp, length);
                    Marshal.FreeHGlobal(ptrTemp);

                    if (!ok)
                        return false;
                }
            }
            return true;
        }
        #endregion

        #region Export DEM
        public event PercentEventHandler ExportDemPercentChangedEvent;
        public event MessageEventHandler ExportDemMessageChangedEvent;
        public event CompleteEventHandler ExportDemCompletedEvent;

        /// <summary>
        /// Uses this object's handle, so the currently open file is exported. The defaults
        /// double.MinValue and double.PositiveInfinity are serialized as given; unlike the other
        /// async operations, no thread count is sent.
        /// </summary>
        public CancellationTokenSource ExportDem(string outputFilePath, double earthRadius = 6378137.0, double earthEccentricity = 0.0, long bufferMB = 64, double minDataValue = double.MinValue, double nullDataValue = double.PositiveInfinity)
        {
            VarStruct inputParameter = new VarStruct();
            inputParameter["outputFilePath"].Set(outputFilePath);
            inputParameter["earthRadius"].Set(earthRadius);
            inputParameter["earthEccentricity"].Set(earthEccentricity);
            inputParameter["bufferMB"].Set(bufferMB);
            inputParameter["minDataValue"].Set(minDataValue);
            inputParameter["nullDataValue"].Set(nullDataValue);

            CListen listen = new CListen();
            inputParameter["listen"].Set(listen.m_Handle.ToString());
            // Deferred like the other async operations: the blob is built and the unmanaged buffer
            // freed on whatever thread AsynDo runs func.
            Func<bool> func = () =>
            {
                byte[] binInput = inputParameter.ToBlob();
                IntPtr ptrTemp = Marshal.AllocHGlobal(binInput.Length);
                Marshal.Copy(binInput, 0, ptrTemp, binInput.Length);

                var reval = CGeoTiffFile_ExportDEM(m_Handler, ptrTemp, binInput.Length);
                Marshal.FreeHGlobal(ptrTemp);
                return reval;
            };
            Action<double> act1 = percent => { ExportDemPercentChangedEvent?.Invoke(percent); };
            Action<string> act2 = message => { ExportDemMessageChangedEvent?.Invoke(message); };
            // As in the other operations, completion reports outputFilePath together with the
            // native success flag and error message.
            Action<bool, string> act3 = (isSuccess, errorMessage) => { ExportDemCompletedEvent?.Invoke(outputFilePath, isSuccess, errorMessage); };

            return listen.AsynDo(func, act1, act2, act3);
        }
        #endregion
    }
}
