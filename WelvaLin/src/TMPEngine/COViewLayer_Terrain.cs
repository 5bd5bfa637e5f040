/*
 * Exposes terrain layers: elevation grids (DEM), single-point heights, sampled profiles along a
 * polyline, and the layer's terrain configuration, all read through the native engine. Each read
 * passes coordinates or a serialized geometry in, then copies the engine-allocated result buffer
 * into managed doubles or a `VarStruct` before freeing it. Values are read as 8-byte doubles with
 * `BitConverter`, so they use the machine's byte order. A static helper lists the DEM files a
 * database file holds for a layer without needing a layer instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_Terrain : COviewLayer
    {
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_Terrain_GetDem(ulong hLayer, IntPtr rect, out IntPtr matrix, int cellDemSize, int epsg);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_Terrain_GetHeight(ulong hLayer, double x, double y, int epsg, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_Terrain_GetHeightAsFrontend(ulong hLayer, double x, double y, int epsg, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_Terrain_GetTerrainSetting(ulong hLayer, out IntPtr retData, ref int retLength);
        [DllImport("TileMapEngine_64.dll", EntryPoint = "OVLayer_Terrain_MakeProfile", CharSet = CharSet.Ansi)] static extern bool OVLayer_Terrain_GetTerrainProfile(ulong hLayer, int epsg, IntPtr geo, int length, int sampleSize, out IntPtr retData, ref int retLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern void File3D_GetDemFilesFromDB(string filePath, string layerName, out IntPtr pData, ref int DataLength);

        /// <summary>
        /// Plain holder filled only by `GetTerrainSetting`; the internal constructor starts it with
        /// zero counts and an empty file list.
        /// </summary>
        public class TERRAIN_SETTING
        {
            public long DemFileCount;
            public string[] DemFileName;
            public long DemEPSG, EPSG;
            internal TERRAIN_SETTING()
            {
                DemFileCount = 0;
                DemEPSG = 0; EPSG = 0;
                DemFileName = new string[0];
            }
        }
        internal COviewLayer_Terrain(CGeoDatabase db, ulong hLayer) : base(db, hLayer)
        {
        }
        public bool GetDem(CRect viewport, long epsg, int cellDemSize, out double[,] matrix)
        {
            // Maps the rectangle's left, bottom, right and top onto the boundary constructor's
            // west, south, east, north order.
            return GetDem(new GeoBoundary(viewport.Left, viewport.Bottom, viewport.Right, viewport.Top), (int)epsg, cellDemSize, out matrix);
        }
        public bool GetDem(GeoBoundary viewport, int epsg, int cellDemSize, out double[,] matrix)
        {
            bool retValue = false;
            // The product is computed in `long` so it cannot overflow, and is capped at 1 GiB of
            // doubles. For example, 11585 gives 1,073,697,800 bytes and passes, while 11586 gives
            // 1,073,883,168 bytes and throws. The cap also keeps the later `int` product in range.
            if ((long)cellDemSize * (long)cellDemSize * 8 > 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException("cellDemSize", "matrix size exceeds limit");
            double[] bound = new double[4];
            bound[0] = viewport.west;
            bound[1] = viewport.north;
            bound[2] = viewport.east;
            bound[3] = viewport.south;
            // Eight is the byte size of one double: it sizes the 32-byte bounds buffer and the
            // byte count per DEM cell.
            int header_size = 8;
            IntPtr d1 = Marshal.AllocHGlobal(4 * header_size);
            Marshal.Copy(bound, 0, d1, 4);
            retValue = OVLayer_Terrain_GetDem(m_hLayer, d1, out IntPtr d2, cellDemSize, epsg);
            if (!retValue)
            {
                Marshal.FreeHGlobal(d1);
                // On failure the caller still receives a full-size matrix of zeros.
                matrix = new double[cellDemSize, cellDemSize];
                return false;
            }
            byte[] array = new byte[cellDemSize * cellDemSize * header_size];
            Marshal.Copy(d2, array, 0, cellDemSize * cellDemSize * header_size);
            Utility.FreeMem(d2);

            matrix = new double[cellDemSize, cellDemSize];
            for (int j = 0; j < cellDemSize; j++)
                for (int i = 0; i < cellDemSize; i++)
                    matrix[i, j] = BitConverter.ToDouble(array, 8 * (cellDemSize * j + i));
            Marshal.FreeHGlobal(d1);
            return retValue;
        }
        /// <summary>
        /// `height` must already hold at least `sampleSize` elements, and the returned buffer must
        /// cover `sampleSize*8` bytes. Sample i is read from byte offset i*8. An `epsg` of -1 is
        /// passed through unchanged to the engine.
        /// </summary>
        public bool GetProfile(GeoPolyline pt, ref double[] height, int sampleSize, int epsg = -1)
        {
            bool retValue = false;
            int length = 0;
            var varStruct = new VarStruct();
            varStruct["GEO"].Set(pt);
            var buff = varStruct.ToBlob();
            int l2 = buff.Length;
            IntPtr p = Marshal.AllocHGlobal(l2);
            Marshal.Copy(buff, 0, p, l2);

            retValue = OVLayer_Terrain_GetTerrainProfile(m_hLayer, epsg, p, l2, sampleSize, out IntPtr b, ref length);
            Marshal.FreeHGlobal(p);
            if (retValue)
            {
                for (int i = 0; i < sampleSize; i++)
                {
                    var profile = new byte[length];
                    Marshal.Copy(b, profile, 0, length);
                    // Each pass copies the whole profile buffer again and takes only the double at
                    // offset i*8.
                    height[i] = BitConverter.ToDouble(profile, i * 8);
                }
                Utility.FreeMem(b);
            }
            return retValue;
        }
        public bool GetHeight(GeoPoint pt, ref double height, int epsg = -1)
        {
            int length = 0;
            // Only the first 8 bytes of the returned buffer are used. On failure, `height` keeps
            // the caller's value and no buffer is freed.
            bool retValue = OVLayer_Terrain_GetHeight(m_hLayer, pt.x, pt.y, epsg, out IntPtr p, ref length);
            if (retValue)
            {
                byte[] bArray = new byte[length];
                Marshal.Copy(p, bArray, 0, length);
                height = BitConverter.ToDouble(bArray, 0);
                Utility.FreeMem(p);
            }
            return retValue;
        }
        public bool GetHeightAsFrontend(GeoPoint pt, ref double height, int epsg = -1)
        {
            int length = 0;
            // Same unpacking as `GetHeight`, but through the engine's separate frontend height
            // entry point.
            bool retValue = OVLayer_Terrain_GetHeightAsFrontend(m_hLayer, pt.x, pt.y, epsg, out IntPtr p, ref length);
            if (retValue)
            {
                byte[] bArray = new byte[length];
                Marshal.Copy(p, bArray, 0, length);
                height = BitConverter.ToDouble(bArray, 0);
                Utility.FreeMem(p);
            }
            return retValue;
        }
        public TERRAIN_SETTING GetTerrainSetting()
        {
            TERRAIN_SETTING terrain_Setting = null;
            var var = new VarStruct();
            int length = 0;
            if (OVLayer_Terrain_GetTerrainSetting(m_hLayer, out IntPtr p, ref length))
            {
                byte[] bArray = new byte[length];
                Marshal.Copy(p, bArray, 0, length);
                var.FromBlob(bArray);
                Utility.FreeMem(p);
            }
            // The struct stays empty if the native call failed, so both failure and an empty blob
            // return null.
            if (var.GetAllKeys().Length == 0) return terrain_Setting;
            {
                terrain_Setting = new TERRAIN_SETTING();
                terrain_Setting.DemFileCount = var["DemFileCount"].GetInt32();
                terrain_Setting.DemEPSG = var["DemEPSG"].GetInt32();
                terrain_Setting.EPSG = var["EPSG"].GetInt32();
                var aDemFileName = var["DemFileName"].GetArray();
                terrain_Setting.DemFileName = new string[aDemFileName.GetSize()];
                for (int j = 0; j < aDemFileName.GetSize(); j++)
                    terrain_Setting.DemFileName[j] = aDemFileName[j].GetString();
            }
            return terrain_Setting;
        }
        public static string[] GetDemFilesFromDB(string filePath, string layerName)
        {
            // Static and without a layer handle, so the product libraries are loaded first. The
            // native call's outcome is not checked; the method relies on the returned buffer and
            // its length.
            Utility.LoadProductLibraryDlls();
            int length = 0;
            File3D_GetDemFilesFromDB(filePath, layerName, out IntPtr p, ref length);
            var buff = new byte[length];
            Marshal.Copy(p, buff, 0, length);
            var var = new VarStruct();
            var.FromBlob(buff);
            Utility.FreeMem(p);
            // The blob carries the file names in the "DemData" array, returned in that order.
            var DemData = var["DemData"].GetArray();
            var retValue = new string[DemData.GetSize()];
            for (int i = 0; i < DemData.GetSize(); i++)
            {
                retValue[i] = DemData[i].GetString();
            }
            return retValue;
        }
    }
}
