/*
 * Wraps a native MBTiles file object created from the owning database's handle. The constructor
 * allocates the object, and the finalizer closes and frees it. Callers open a path, start layer
 * generation with NewLayerAsync, then poll GetStatus for progress and the last message, or stop
 * generation with Cancel. Metadata is read and written as string key/value pairs. Strings returned
 * by native code arrive as a buffer plus a length; each is copied, handed to Utility.FreeMem and
 * decoded with Encoding.Default.
 */
#nullable enable
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;

namespace WelvaLin.TMPEngine
{
    public class CMBTilesFile : CFile
    {
        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_New", CharSet = CharSet.Ansi)]
        private static extern ulong MBTilesFile_New(ulong hDB);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_Free", CharSet = CharSet.Ansi)]
        private static extern bool MBTilesFile_Free(ulong hMBTilesFile);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_IsOpen", CharSet = CharSet.Ansi)]
        private static extern bool MBTilesFile_IsOpen(ulong hMBTilesFile);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_Open", CharSet = CharSet.Ansi)]
        private static extern bool MBTilesFile_Open(ulong hMBTilesFile, string filePath, int mode, int access);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_NewLayerAsync", CharSet = CharSet.Ansi)]
        private static extern bool MBTilesFile_NewLayerAsync(ulong hMBTilesFile, string layerName, int epsg, int minZoomLevel, int maxZoomLevel, double[] boundary, int format);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_Close", CharSet = CharSet.Ansi)]
        private static extern void MBTilesFile_Close(ulong hMBTilesFile);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_CancelNewLayerAsync", CharSet = CharSet.Ansi)]
        private static extern void MBTilesFile_CancelNewLayerAsync(ulong hMBTilesFile);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_GetStatus", CharSet = CharSet.Ansi)]
        private static extern int MBTilesFile_GetStatus(ulong hMBTilesFile, ref double progress, out IntPtr pData, ref int dataLength);

        // MBTILES METADATA

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_PutMetaData", CharSet = CharSet.Ansi)]
        private static extern void MBTilesFile_PutMetaData(ulong hMBTilesFile, string key, string value);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_GetMetaData", CharSet = CharSet.Ansi)]
        private static extern void MBTilesFile_GetMetaData(ulong hMBTilesFile, string key, out IntPtr pData, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "MBTilesFile_RemoveMetaData", CharSet = CharSet.Ansi)]
        private static extern bool MBTilesFile_RemoveMetaData(ulong hMBTilesFile, string key);

        /// <summary>
        /// These numeric values are passed unchanged to native code as the format argument.
        /// </summary>
        public enum IMAGE_FORMAT
        {
            JPEG = 10,
            PNG = 75
        }

        /// <summary>
        /// GetStatus casts the native integer directly to this enum.
        /// </summary>
        public enum STATUS
        {
            NEW = 0,
            OPEN = 1,
            WRITING = 2,
            READING = 3,
            ERROR = 4
        }

        internal CMBTilesFile(CGeoDatabase db) : base(db)
        {
            // The native file object is created from the database handle in m_DB; every later call
            // uses m_hFile.
            m_hFile = MBTilesFile_New(m_DB.m_hDB);
        }

        ~CMBTilesFile()
        {
            // Closes before freeing the native object, then zeroes the handle.
            Close();
            MBTilesFile_Free(m_hFile);
            m_hFile = 0;
        }

        public bool IsOpen()
        {
            return MBTilesFile_IsOpen(m_hFile);
        }

        public bool Open(string filePath, FileMode mode = FileMode.OpenOrCreate, FileAccess access = FileAccess.ReadWrite)
        {
            // Opening an existing file keeps Read only if Read was asked for; any other access
            // becomes ReadWrite.
            if(mode == FileMode.Open) {
                if(access != FileAccess.Read)
                    access = FileAccess.ReadWrite;
            }
            else {
                // Every other mode collapses to OpenOrCreate with ReadWrite; for example, Create
                // with Read becomes OpenOrCreate with ReadWrite.
                mode = FileMode.OpenOrCreate;
                access = FileAccess.ReadWrite;
            }
            // The FileMode and FileAccess enum values are passed as their integer values.
            return MBTilesFile_Open(m_hFile, filePath, (int)mode, (int)access);
        }

        public bool NewLayerAsync(string layerName, int epsg, int minZoomLevel, int maxZoomLevel, GeoBoundary viewport3857, IMAGE_FORMAT format)
        {
            bool result = false;

            // The boundary is passed as four doubles in west, north, east, south order.
            double[] boundary = {
                viewport3857.west,
                viewport3857.north,
                viewport3857.east,
                viewport3857.south,
            };

            // Returns the native call's result; the layer's progress is read later through
            // GetStatus.
            if(MBTilesFile_NewLayerAsync(m_hFile, layerName, epsg, minZoomLevel, maxZoomLevel, boundary, ((int)format))) {
                result = true;
            }

            return result;
        }

        public override void Close()
        {
            MBTilesFile_Close(m_hFile);
        }

        /// <summary>
        /// End the task NewLayerAsync.
        /// </summary>
        public void Cancel()
        {
            MBTilesFile_CancelNewLayerAsync(m_hFile);
        }

        /// <summary>
        /// Get the progress and status of MBTilesFile processing task.
        /// </summary>
        /// <param name="progress">Get current process progress.</param>
        /// <param name="lastMessage">Get last message.</param>
        public STATUS GetStatus(ref double progress, ref string lastMessage)
        {
            IntPtr pData;
            int dataLength = 0;

            // Native code updates progress in place and returns the status code plus a message
            // buffer and its length.
            int status = MBTilesFile_GetStatus(m_hFile, ref progress, out pData, ref dataLength);

            byte[] data = new byte[dataLength];
            Marshal.Copy(pData, data, 0, dataLength);
            Utility.FreeMem(pData);
            // The message bytes are decoded with Encoding.Default; a zero length gives an empty
            // string.
            lastMessage = Encoding.Default.GetString(data, 0, dataLength);

            return (STATUS)status;
        }

        /// <summary>
        /// Put value for key in MBTILES Metadata.
        /// </summary>
        public void PutMetaData(string key, string value)
        {
            MBTilesFile_PutMetaData(m_hFile, key, value);
        }

        /// <summary>
        /// Get value for key in MBTILES Metadata.
        /// </summary>
        public string GetMetaData(string key)
        {
            IntPtr pData;
            int dataLength = 0;

            // The value comes back as a native buffer and byte length, handled the same way as the
            // GetStatus message.
            MBTilesFile_GetMetaData(m_hFile, key, out pData, ref dataLength);

            byte[] data = new byte[dataLength];
            Marshal.Copy(pData, data, 0, dataLength);
            Utility.FreeMem(pData);

            return Encoding.Default.GetString(data, 0, dataLength);
        }

        public bool RemoveMetaData(string key)
        {
            // Returns the native result for removing the key.
            return MBTilesFile_RemoveMetaData(m_hFile, key);
        }
    }
}
