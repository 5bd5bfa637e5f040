/*
 * Wraps one entity of an opened DWG drawing, held as a native handle plus its geometry kind, and
 * reads or writes that entity through the TileMapEngine_64 library. Every getter follows the same
 * path: call the native function, copy the returned buffer into a managed byte array, decode it as
 * a VarStruct, read one named field, then release the native buffer with Utility.FreeMem. Every
 * setter goes the other way: fill a VarStruct, serialize it with ToBlob and pass the bytes with
 * their length. Text and fill operations first check m_Type and return false for the wrong kind of
 * entity without calling native code.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using WelvaLin.Serialize;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    public class CDWGEntity
    {
        #region DllImports
        /// <summary>
        /// The native getters hand back a buffer they allocated through the out pointer and its
        /// byte length through dataLength; the caller copies it and must then release it with
        /// Utility.FreeMem. The int type argument is the entity's GeoType cast to int.
        /// </summary>
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetEntityGeo")]
        static extern bool DWGFile_GetEntityGeo(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_SetEntityGeo")]
        static extern bool DWGFile_SetEntityGeo(ulong hEntity, int type, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetEntityColor")]
        static extern bool DWGFile_GetEntityColor(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetEntityLayerName")]
        static extern bool DWGFile_GetEntityLayerName(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        //text_entity
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetTextEntityText")]
        static extern bool DWGFile_GetTextEntityText(ulong hEntity, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_SetTextEntityText")]
        static extern bool DWGFile_SetTextEntityText(ulong hEntity, byte[] data, int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetTextEntityTextHeight")]
        static extern bool DWGFile_GetTextEntityTextHeight(ulong hEntity, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_SetTextEntityTextHeight")]
        static extern bool DWGFile_SetTextEntityTextHeight(ulong hEntity, byte[] data, int dataLength);


        //area_entity
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_SetAreaEntityFillColor")]
        static extern bool DWGFile_SetAreaEntityFillColor(ulong hEntity, int fillColor);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetAreaEntityFillColor")]
        static extern bool DWGFile_GetAreaEntityFillColor(ulong hEntity, ref int fillColor);


        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_SetAreaEntityIsSolid")]
        static extern bool DWGFile_SetAreaEntityIsSolid(ulong hEntity, bool isSolid);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi, EntryPoint = "DWGFile_GetAreaEntityIsSolid")]
        static extern bool DWGFile_GetAreaEntityIsSolid(ulong hEntity, ref bool isSolid);
        #endregion

        /// <summary>
        /// Native handle of the entity; it is stored as given and never freed by this class.
        /// </summary>
        ulong m_hEntity = 0;
        GeoType m_Type;
        /// <summary>
        /// Internal, so entities come only from code in this assembly that already holds a native
        /// handle and knows its kind.
        /// </summary>
        internal CDWGEntity(ulong hEntity, GeoType type)
        {
            m_hEntity = hEntity;
            m_Type = type;
        }

        public GeoType Type
        {
            get { return m_Type; }
        }

        /// <summary>
        /// Returns a default Color, all channels zero, when the native call fails; otherwise it
        /// decodes a COLORREF-style integer.
        /// </summary>
        public Color Color
        {
            get
            {
                IntPtr data;
                int dataLen = 0;
                Color color = new Color();
                if(DWGFile_GetEntityColor(m_hEntity, (int)m_Type, out data, ref dataLen))
                {
                    byte[] bytes = new byte[dataLen];
                    Marshal.Copy(data, bytes, 0, dataLen);

                    VarStruct vs = new VarStruct();
                    vs.FromBlob(bytes);

                    // Red sits in the low byte: 0x00FF8040 gives r = 0x40 (64), g = 0x80 (128), b
                    // = 0xFF (255).
                    int intColor = vs["COLORREF"].GetInt32();
                    int r = intColor & 0xFF;
                    int g = (intColor & 0xFF00) >> 8;
                    int b = (intColor & 0xFF0000) >> 16;
                    color = Color.FromArgb(r, g, b);
                    // Freed only after Marshal.Copy, because bytes and the decoded VarStruct must
                    // not point into native memory.
                    Utility.FreeMem(data);
                }
                return color;
            }
        }

        /// <summary>
        /// Yields string.Empty, not null, when the native call fails.
        /// </summary>
        public string LayerName
        {
            get
            {
                string layerName = string.Empty;
                IntPtr data;
                int dataLen = 0;
                if(DWGFile_GetEntityLayerName(m_hEntity, (int)m_Type, out data, ref dataLen))
                {
                    byte[] bytes = new byte[dataLen];
                    Marshal.Copy(data, bytes, 0, dataLen);

                    VarStruct vs = new VarStruct();
                    vs.FromBlob(bytes);

                    layerName = vs["LAYERNAME"].GetString();
                    Utility.FreeMem(data);
                }
                return layerName;
            }
        }

        #region 幾何體
        /// <summary>
        /// Returns null when the native call fails; otherwise GeoField.FromStruct builds the
        /// concrete GeoField subtype from the "GEO" field, and the typed overloads below depend on
        /// that subtype.
        /// </summary>
        public GeoField GetGeo()
        {
            GeoField geoField = null;
            VarStruct vs = new VarStruct();

            IntPtr data;
            int dataLen = 0;
            if(DWGFile_GetEntityGeo(m_hEntity, (int)m_Type, out data, ref dataLen))
            {
                byte[] bytes = new byte[dataLen];
                Marshal.Copy(data, bytes, 0, dataLen);

                vs.FromBlob(bytes);
                geoField = GeoField.FromStruct(vs["GEO"]);
                Utility.FreeMem(data);
            }
            return geoField;
        }

        /// <summary>
        /// Returns false and leaves point untouched when the read fails or the stored geometry is
        /// not a point, since the as-cast yields null in both cases.
        /// </summary>
        public bool GetGeo(ref GeoPoint point)
        {
            GeoField.GeoPoint geo = this.GetGeo() as GeoField.GeoPoint;
            if (geo == null) return false;

            point = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Same pattern as the point overload; only a polyline geometry fills line.
        /// </summary>
        public bool GetGeo(ref GeoPolyline line)
        {
            GeoField.GeoPolyline geo = this.GetGeo() as GeoField.GeoPolyline;
            if (geo == null) return false;

            line = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Same pattern; only a polygon-set geometry fills area.
        /// </summary>
        public bool GetGeo(ref GeoPolygonSet area)
        {
            GeoField.GeoPolygonSet geo = this.GetGeo() as GeoField.GeoPolygonSet;
            if (geo == null) return false;

            area = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Writes the geometry under a key named after its subtype; any other GeoField subtype, or
        /// null, returns false before native code is called.
        /// </summary>
        public bool SetGeo(GeoField geo)
        {
            bool result = false;
            VarStruct vs = new VarStruct();

            if (geo is GeoField.GeoPoint p)
                vs["POINT"].Set(p.Unwrap());
            else if (geo is GeoField.GeoPolyline l)
                vs["POLYLINE"].Set(l.Unwrap());
            else if (geo is GeoField.GeoPolygonSet polygonSet)
                vs["POLYGONSET"].Set(polygonSet.Unwrap());
            else
                return result;

            byte[] data = vs.ToBlob();
            int dataLen = data.Length;
            // The entity's own m_Type is sent, not a type derived from geo, so the native side
            // decides whether a mismatching geometry is accepted.
            result = DWGFile_SetEntityGeo(m_hEntity, (int)m_Type, data, dataLen);
            return result;
        }

        /// <summary>
        /// The typed overloads wrap their value and route through the GeoField version, so key
        /// choice and serialization live in one place.
        /// </summary>
        public bool SetGeo(GeoPoint point)
        {
            return this.SetGeo(GeoField.Wrap(point));
        }

        public bool SetGeo(GeoPolyline line)
        {
            return this.SetGeo(GeoField.Wrap(line));
        }

        public bool SetGeo(GeoPolygonSet area)
        {
            return this.SetGeo(GeoField.Wrap(area));
        }
        #endregion

        #region 文字用
        /// <summary>
        /// Only TEXT entities are read; on any failure the caller's text keeps its prior value.
        /// </summary>
        public bool GetText(ref string text)
        {
            bool result = false;
            if (m_Type != GeoType.TEXT)
                return result;

            IntPtr data;
            int dataLen = 0;
            result = DWGFile_GetTextEntityText(m_hEntity, out data, ref dataLen);
            if (result)
            {
                byte[] bytes = new byte[dataLen];
                Marshal.Copy(data, bytes, 0, dataLen);

                VarStruct vs = new VarStruct();
                vs.FromBlob(bytes);

                text = vs["TEXT"].GetString();
                Utility.FreeMem(data);
            }
            return result;
        }

        /// <summary>
        /// setup entity text
        /// </summary>
        public bool SetText(string text)
        {
            // A non-TEXT entity or a null text returns false without touching the native entity;
            // an empty string is still sent.
            bool result = false;
            if (m_Type != GeoType.TEXT)
                return result;
            if (text == null)
                return result;

            VarStruct vs = new VarStruct();
            vs["TEXT"].Set(text);

            byte[] data = vs.ToBlob();
            int dataLen = data.Length;
            result = DWGFile_SetTextEntityText(m_hEntity, data, dataLen);
            return result;
        }

        /// <summary>
        /// GetEntityTextHeight
        /// </summary>
        public bool GetTextHeight(ref double textHeight)
        {
            // Like GetText, the caller's textHeight is only assigned when the native call succeeds
            // on a TEXT entity.
            bool result = false;
            if (m_Type != GeoType.TEXT)
                return result;

            IntPtr data;
            int dataLen = 0;
            result = DWGFile_GetTextEntityTextHeight(m_hEntity, out data, ref dataLen);
            if (result)
            {
                byte[] bytes = new byte[dataLen];
                Marshal.Copy(data, bytes, 0, dataLen);

                VarStruct vs = new VarStruct();
                vs.FromBlob(bytes);

                textHeight = vs["TEXTHEIGHT"].GetDouble();
                Utility.FreeMem(data);
            }
            return result;
        }

        /// <summary>
        /// setup entity text height
        /// </summary>
        public bool SetTextHeight(double textHeight)
        {
            bool result = false;
            if (m_Type != GeoType.TEXT)
                return result;
            // Zero and negative heights are rejected, so only strictly positive values reach the
            // native setter.
            if (textHeight <= 0)
                return result;

            VarStruct vs = new VarStruct();
            vs["TEXTHEIGHT"].Set(textHeight);

            byte[] data = vs.ToBlob();
            int dataLen = data.Length;
            result = DWGFile_SetTextEntityTextHeight(m_hEntity, data, dataLen);
            return result;
        }
        #endregion

        #region 面狀體用
        /// <summary>
        /// Only AREA entities accept a fill colour; the alpha channel is dropped.
        /// </summary>
        public bool SetFillColor(Color fillColor)
        {
            bool result = false;
            if (m_Type != GeoType.AREA)
                return result;
            // Packs in COLORREF order, red lowest: R=10, G=20, B=30 gives 10 + 20·256 + 30·65536 =
            // 1971210.
            int m_fillColor = fillColor.R | (fillColor.G << 8) | (fillColor.B << 16);
            result = DWGFile_SetAreaEntityFillColor(m_hEntity, m_fillColor);
            return result;
        }

        /// <summary>
        /// For AREA entities fillColor is assigned from the packed value even when the native call
        /// reports failure; it starts at 0, which decodes to black.
        /// </summary>
        public bool GetFillColor(ref Color fillColor)
        {
            bool result = false;
            if (m_Type != GeoType.AREA)
                return result;
            int m_fillColor = 0;
            result = DWGFile_GetAreaEntityFillColor(m_hEntity, ref m_fillColor);
            // Unpacks the same layout SetFillColor writes, masking each byte after shifting.
            fillColor = Color.FromArgb((m_fillColor & 0xFF), ((m_fillColor >> 8) & 0xFF), ((m_fillColor >> 16) & 0xFF));
            return result;
        }

        /// <summary>
        /// Only AREA entities are forwarded; other kinds return false.
        /// </summary>
        public bool SetIsSolid(bool isSolid)
        {
            bool result = false;
            if (m_Type != GeoType.AREA)
                return result;

            result = DWGFile_SetAreaEntityIsSolid(m_hEntity, isSolid);
            return result;
        }

        /// <summary>
        /// For non-AREA entities isSolid keeps the value the caller passed in.
        /// </summary>
        public bool GetIsSolid(ref bool isSolid)
        {
            bool result = false;
            if (m_Type != GeoType.AREA)
                return result;

            result = DWGFile_GetAreaEntityIsSolid(m_hEntity, ref isSolid);
            return result;
        }
        #endregion
    }
}
