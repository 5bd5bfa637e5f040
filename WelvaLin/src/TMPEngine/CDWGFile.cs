/*
 * Wraps a native DWG drawing handle from TileMapEngine_64.dll so managed code can open or create a
 * drawing, manage its layers, add point, line, area and text entities, query entities, and read or
 * set the drawing's boundary and viewport. The handle is made from the owning database's handle in
 * the constructor, and the finalizer closes and frees it. Structured arguments and results cross
 * into native code as VarStruct blobs keyed by upper-case names. Buffers the native side returns
 * are copied into managed arrays, decoded, and then released with Utility.FreeMem. Colors travel
 * as integers with red in the low byte.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
    public class CDWGFile : CFile
    {
        /// <summary>
        /// Every handle below is a 64-bit value that the native library returns and later accepts
        /// back. Strings are marshalled as ANSI.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 DWGFile_New(UInt64 hDB);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_Free(UInt64 hDWGFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_IsOpen(UInt64 hDWGFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_OpenForRead(UInt64 hDWGFile, string filePath);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_OpenForWrite(UInt64 hDWGFile, byte[] data, int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void DWGFile_Close(UInt64 hDWGFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_Save(UInt64 hDWGFile, string filePath);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_GetLayerNames(UInt64 hDWGFile, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_GetLayerColor(UInt64 hDWGFile, string layerName, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_IsLayerShow(UInt64 hDWGFile, string layerName);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_SetLayerShow(UInt64 hDWGFile, string layerName, bool show);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_CreateEntity(UInt64 hDWGFile, string layerName, int type, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_SearchByDistance(UInt64 hDWGFile, byte[] param, int paramLength, out IntPtr pData, ref int dataLength, out IntPtr pTypes, ref int typesLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_SearchByRect(UInt64 hDWGFile, double[] rect, out IntPtr pData, ref int dataLength, out IntPtr pTypes, ref int typesLength);


        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_GetEntities(UInt64 hDWGFile, out IntPtr data, ref int dataLength, out IntPtr types, ref int typesLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_GetBoundary(UInt64 hDWGFile, double[] boundary);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_GetViewport(UInt64 hDWGFile, double[] boundary);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool DWGFile_SetViewport(UInt64 hDWGFile, double[] boundary);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void DWGFile_ResetViewport(UInt64 hDWGFile);

        /// <summary>
        /// Asks the native side for a new file handle bound to the database's handle, so the base
        /// constructor must already have set m_DB.
        /// </summary>
        internal CDWGFile(CGeoDatabase db) : base(db)
        {
            m_hFile = DWGFile_New(m_DB.m_hDB);
        }

        /// <summary>
        /// Closes the file while the handle is still live, then frees the handle and zeroes it so
        /// no later call sees a handle that has already been freed.
        /// </summary>
        ~CDWGFile()
        {
            Close();
            DWGFile_Free(m_hFile);
            m_hFile = 0;
        }

        public bool IsOpen()
        {
            return DWGFile_IsOpen(m_hFile);
        }

        public bool Open(string filePath)
        {
            return DWGFile_OpenForRead(m_hFile, filePath);
        }

        /// <summary>
        /// Builds a new drawing from parallel layer arrays packed into one blob under LAYERNAMES,
        /// LAYERSHOWS and LAYERCOLORS. Each array is sized and filled on its own, so the lengths
        /// are not checked against each other. A null array throws before any native call. Returns
        /// true only when the native open-for-write succeeds.
        /// </summary>
        public bool Create(string[] layerNames, bool[] layerShows, Color[] layerColors)
        {
            bool rt = false;
            VarStruct vs = new VarStruct();
            VarArray names = vs["LAYERNAMES"].CreateArray(layerNames.Length);
            VarArray shows = vs["LAYERSHOWS"].CreateArray(layerShows.Length);
            VarArray colors = vs["LAYERCOLORS"].CreateArray(layerColors.Length);
            for (int i=0; i<layerNames.Length; i++)
            {
                names[i].Set(layerNames[i]);
            }
            for (int i = 0; i < layerShows.Length; i++)
            {
                shows[i].Set(layerShows[i]);
            }
            for (int i = 0; i < layerColors.Length; i++)
            {
                // Packs the color with red in the low byte and blue in the third byte. For example
                // R=255, G=128, B=0 gives 255 | 32768 | 0 = 33023. Alpha is dropped.
                int v = (layerColors[i].R | (layerColors[i].G << 8) | (layerColors[i].B << 16));
                colors[i].Set(v);
            }


            byte[] data = vs.ToBlob();
            int dataLength = data.Length;

            if (DWGFile_OpenForWrite(m_hFile, data, dataLength))
            {
                rt = true;
            }

            return rt;
        }

        public override void Close()
        {
            DWGFile_Close(m_hFile);
        }

        public bool Save(string filePath)
        {
            return DWGFile_Save(m_hFile, filePath);
        }

        /// <summary>
        /// Returns null when the native call fails. On success the native buffer holds a blob whose
        /// LAYERNAMES array is copied into a new string array, and the buffer is then freed.
        /// </summary>
        public string[] GetLayerNames()
        {
            IntPtr ptr;
            int length = 0;
            string[] rt = null;
            if (DWGFile_GetLayerNames(m_hFile, out ptr, ref length))
            {
                byte[] data = new byte[length];
                // The native buffer is copied into managed memory before it is parsed, because it
                // is released with FreeMem after decoding.
                Marshal.Copy(ptr, data, 0, length);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                VarArray names = vs["LAYERNAMES"].GetArray();
                rt = new string[names.GetSize()];
                for (int i=0; i < names.GetSize(); i++)
                {
                    rt[i] = names[i].GetString();
                }

                Utility.FreeMem(ptr);
            }

            return rt;
        }

        /// <summary>
        /// Unpacks the COLORREF integer in the reverse order of Create, so 33023 yields r=255,
        /// g=128, b=0. The result is opaque, because FromArgb with three components sets alpha to
        /// 255. If the call fails, the default Color is returned instead, with every component
        /// zero.
        /// </summary>
        public Color GetLayerColor(string layerName)
        {
            IntPtr ptr;
            int length = 0;
            Color rt = new Color();
            if (DWGFile_GetLayerColor(m_hFile, layerName, out ptr, ref length))
            {
                byte[] data = new byte[length];
                Marshal.Copy(ptr, data, 0, length);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                int regColor = vs["COLORREF"].GetInt32();
                int r = (regColor & 0x000000FF);
                int g = (regColor & 0x0000FF00) >> 8;
                int b = (regColor & 0x00FF0000) >> 16;
                rt = Color.FromArgb(r, g, b);

                Utility.FreeMem(ptr);
            }

            return rt;
        }

        public bool IsLayerShow(string layerName)
        {
            return DWGFile_IsLayerShow(m_hFile, layerName);
        }

        public bool SetLayerShow(string layerName, bool show)
        {
            return DWGFile_SetLayerShow(m_hFile, layerName, show);
        }

        /// <summary>
        /// Each CreateEntity overload puts its geometry and options into a blob under fixed keys
        /// and passes the matching GeoType code, so the keys and the type code must agree with what
        /// the native side expects for that type.
        /// </summary>
        public bool CreateEntity(string layerName, GeoPoint point)
        {
            VarStruct vs = new VarStruct();
            vs["POINT"].Set(point);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;

            return DWGFile_CreateEntity(m_hFile, layerName, (int)GeoType.POINT, data, dataLength);
        }

        public bool CreateEntity(string layerName, GeoPolyline polyline, double linewidth=0)
        {
            VarStruct vs = new VarStruct();
            vs["POLYLINE"].Set(polyline);
            vs["LINEWIDTH"].Set(linewidth);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;

            return DWGFile_CreateEntity(m_hFile, layerName, (int)GeoType.LINE, data, dataLength);
        }

        /// <summary>
        /// A null fill color is stored as 0, which is the same value an explicit black fill packs
        /// to, so the blob cannot tell the two apart.
        /// </summary>
        public bool CreateEntity(string layerName, GeoPolygonSet polygonSet, bool isSolid=false, Color? fillColor=null, double linewidth=0)
        {
            VarStruct vs = new VarStruct();
            vs["POLYGONSET"].Set(polygonSet);
            vs["ISSOLID"].Set(isSolid);
            Int32 fillColorInt = 0;
            if (fillColor != null)
            {
                fillColorInt = (fillColor.Value.R | (fillColor.Value.G << 8) | (fillColor.Value.B << 16));
            }
            vs["FILLCOLOR"].Set(fillColorInt);
            vs["LINEWIDTH"].Set(linewidth);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;

            return DWGFile_CreateEntity(m_hFile, layerName, (int)GeoType.AREA, data, dataLength);
        }

        public bool CreateEntity(string layerName, GeoPoint point, string text, double height)
        {
            VarStruct vs = new VarStruct();
            vs["POINT"].Set(point);
            vs["TEXT"].Set(text);
            vs["TEXTHEIGHT"].Set(height);

            byte[] data = vs.ToBlob();
            int dataLength = data.Length;

            return DWGFile_CreateEntity(m_hFile, layerName, (int)GeoType.TEXT, data, dataLength);
        }

        /// <summary>
        /// The center and radius go in as a blob. Two native buffers come back: an array of 64-bit
        /// entity handles, where dataLength counts handles, and a blob whose TYPES array has one
        /// type code per handle, where typesLength counts bytes. Returns null if the search fails.
        /// </summary>
        public CDWGEntityCollection SearchByDistance(GeoPoint centerPoint, double distance)
        {
            IntPtr pData;
            int dataLength = 0;
            IntPtr pTypes;
            int typesLength = 0;

            VarStruct vs = new VarStruct();
            vs["CENTERPOINT"].Set(centerPoint);
            vs["DISTANCE"].Set(distance);

            byte[] data = vs.ToBlob();
            int dataLength2 = data.Length;

            CDWGEntityCollection rt = null;
            if (DWGFile_SearchByDistance(m_hFile, data, dataLength2, out pData, ref dataLength, out pTypes, ref typesLength))
            {
                long[] hEntities = new long[dataLength];
                // The long[] overload of Marshal.Copy takes an element count, so dataLength is the
                // number of handles and not a number of bytes.
                Marshal.Copy(pData, hEntities, 0, dataLength);

                byte[] types_data = new byte[typesLength];
                Marshal.Copy(pTypes, types_data, 0, typesLength);
                VarStruct types_vs = new VarStruct();
                types_vs.FromBlob(types_data);
                VarArray types_array = types_vs["TYPES"].GetArray();

                List<CDWGEntity> entities = new List<CDWGEntity>();
                for (int i=0; i<dataLength; i++)
                {
                    int type = types_array[i].GetInt32();
                    // Entities are built directly here, so a zero handle still becomes an entity.
                    // GetEntities instead goes through CreateDWGEntity.
                    entities.Add(new CDWGEntity((ulong)hEntities[i], (GeoType)type));
                }

                rt = new CDWGEntityCollection(entities);
                Utility.FreeMem(pData);
                Utility.FreeMem(pTypes);
            }

            return rt;
        }
        /// <summary>
        /// Same decoding as SearchByDistance. The rectangle is passed as west, north, east, south,
        /// which is the order SetViewport also uses.
        /// </summary>
        public CDWGEntityCollection SearchByRect(GeoBoundary rect)
        {
            IntPtr pData;
            int dataLength = 0;
            IntPtr pTypes;
            int typesLength = 0;

            CDWGEntityCollection rt = null;
            if (DWGFile_SearchByRect(m_hFile, new double[] { rect.west, rect.north, rect.east, rect.south }, out pData, ref dataLength, out pTypes, ref typesLength))
            {
                long[] hEntities = new long[dataLength];
                Marshal.Copy(pData, hEntities, 0, dataLength);

                byte[] types_data = new byte[typesLength];
                Marshal.Copy(pTypes, types_data, 0, typesLength);
                VarStruct types_vs = new VarStruct();
                types_vs.FromBlob(types_data);
                VarArray types_array = types_vs["TYPES"].GetArray();

                List<CDWGEntity> entities = new List<CDWGEntity>();
                for (int i = 0; i < dataLength; i++)
                {
                    int type = types_array[i].GetInt32();
                    entities.Add(new CDWGEntity((ulong)hEntities[i], (GeoType)type));
                }

                rt = new CDWGEntityCollection(entities);
                Utility.FreeMem(pData);
                Utility.FreeMem(pTypes);
            }

            return rt;
        }

        /// <summary>
        /// Lists every entity through CreateDWGEntity, so any zero handle the native side returns
        /// becomes a null entry in the collection rather than an entity.
        /// </summary>
        public CDWGEntityCollection GetEntities()
        {
            IntPtr pData;
            int dataLength = 0;
            IntPtr pTypes;
            int typesLength = 0;

            CDWGEntityCollection rt = null;
            if (DWGFile_GetEntities(m_hFile, out pData, ref dataLength, out pTypes, ref typesLength))
            {
                long[] hEntities = new long[dataLength];
                Marshal.Copy(pData, hEntities, 0, dataLength);

                byte[] types_data = new byte[typesLength];
                Marshal.Copy(pTypes, types_data, 0, typesLength);
                VarStruct types_vs = new VarStruct();
                types_vs.FromBlob(types_data);
                VarArray types_array = types_vs["TYPES"].GetArray();

                List<CDWGEntity> entities = new List<CDWGEntity>();
                for (int i = 0; i < dataLength; i++)
                {
                    GeoType type = (GeoType)types_array[i].GetInt32();
                    entities.Add(CreateDWGEntity((ulong)hEntities[i], type));
                }

                Utility.FreeMem(pData);
                Utility.FreeMem(pTypes);

                return rt = new CDWGEntityCollection(entities);
            }

            return rt;
        }

        /// <summary>
        /// Fills a four-element array from native code and passes its elements to GeoBoundary in
        /// the order 0, 3, 2, 1, the same mapping GetViewport uses. On failure a default
        /// GeoBoundary is returned.
        /// </summary>
        public GeoBoundary Boundary
        {
            get
            {
                double[] boundary = new double[4];
                if (DWGFile_GetBoundary(m_hFile, boundary))
                {
                    return new GeoBoundary(boundary[0], boundary[3], boundary[2], boundary[1]);
                }

                return new GeoBoundary();
            }
        }

        /// <summary>
        /// Returns null for a zero handle, so callers can keep a slot without wrapping an invalid
        /// handle.
        /// </summary>
        internal CDWGEntity CreateDWGEntity(UInt64 hEntity, GeoType type)
        {
            CDWGEntity entity = null;
            if (hEntity != 0)
            {
                entity = new CDWGEntity(hEntity, type);
            }

            return entity;
        }

        public GeoBoundary GetViewport()
        {
            double[] boundary = new double[4];
            if (DWGFile_GetViewport(m_hFile, boundary))
            {
                return new GeoBoundary(boundary[0], boundary[3], boundary[2], boundary[1]);
            }

            return new GeoBoundary();
        }

        /// <summary>
        /// Lays out the array as west, north, east, south. The native return value is ignored, so a
        /// failed set gives the caller no signal.
        /// </summary>
        public void SetViewport(GeoBoundary viewport)
        {
            double[] boundary = new double[4];
            boundary[0] = viewport.west;
            boundary[1] = viewport.north;
            boundary[2] = viewport.east;
            boundary[3] = viewport.south;
            DWGFile_SetViewport(m_hFile, boundary);
        }

        public void ResetViewport()
        {
            DWGFile_ResetViewport(m_hFile);
        }
    }
}
