/*
 * Wraps one native geodatabase entity, identified by a handle and a geometry type, and reads or
 * writes its attributes and geometry through TileMapEngine_64.dll. Every exchange is a VarStruct
 * serialized to a byte blob. Writes send a blob built here. Reads copy a native buffer into a
 * managed array, parse it with FromBlob and hand the buffer to Utility.FreeMem. The typed GetGeo
 * and SetGeo overloads go through the GeoField-based GetGeo and SetGeo, so the geometry blob keys
 * and native geometry calls are handled in those two methods.
 */
#nullable enable
using System;
using System.Text;
using System.Runtime.InteropServices;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;

namespace WelvaLin.TMPEngine
{
    public class CGDBEntity
    {
        /// <summary>
        /// Native entity handle supplied by the constructor; it is passed with m_Type, cast to int,
        /// to every native call.
        /// </summary>
        private readonly ulong m_hEntity;
        private readonly GeoType m_Type;

        public GeoType Type { get { return m_Type; } }

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GDBFile_GetEntityGeo", CharSet = CharSet.Ansi)]
        private static extern bool GDBFile_GetEntityGeo(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GDBFile_SetEntityGeo", CharSet = CharSet.Ansi)]
        private static extern bool GDBFile_SetEntityGeo(ulong hEntity, int type, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GDBFile_GetEntityAttrs", CharSet = CharSet.Ansi)]
        private static extern bool GDBFile_GetEntityAttrs(ulong hEntity, int type, out IntPtr data, ref int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GDBFile_SetEntityAttrs", CharSet = CharSet.Ansi)]
        private static extern bool GDBFile_SetEntityAttrs(ulong hEntity, int type, byte[] data, int dataLength);

        [DllImport("TileMapEngine_64.dll", EntryPoint = "GDBFile_GetEntityAttrByFieldName", CharSet = CharSet.Ansi)]
        private static extern bool GDBFile_GetEntityAttrByFieldName(ulong hEntity, int type, byte[] fieldName, int fdNameLength, out IntPtr data, ref int dataLength);

        /// <summary>
        /// Only code in this assembly can construct entities, pairing a native handle with its
        /// geometry type.
        /// </summary>
        internal CGDBEntity(ulong hEntity, GeoType type)
        {
            m_hEntity = hEntity;
            m_Type = type;
        }

        /// <summary>
        /// Read entity attributes
        /// </summary>
        public string[]? GetAttrs()
        {
            IntPtr ptData;
            int dateLen = 0;
            string[]? attrs = null;

            // On failure attrs stays null, so callers get null rather than an empty array, and
            // nothing is copied or freed.
            if(GDBFile_GetEntityAttrs(m_hEntity, (int) m_Type, out ptData, ref dateLen)) {
                // The native buffer is copied into managed memory before parsing because it is
                // freed afterwards.
                byte[] data = new byte[dateLen];
                Marshal.Copy(ptData, data, 0, dateLen);

                VarStruct blob = new VarStruct();
                blob.FromBlob(data);

                // The blob holds one string array under ATTRS, and its size sets the result
                // length; for example, three entries give a three-element array.
                VarArray attrArray = blob["ATTRS"].GetArray();
                attrs = new string[attrArray.GetSize()];
                for(int i = 0; i < attrArray.GetSize(); ++i) {
                    attrs[i] = attrArray[i].GetString();
                }
                // The native buffer is passed to Utility.FreeMem only after parsing, and only on
                // the success path.
                Utility.FreeMem(ptData);
            }

            return attrs;
        }

        /// <summary>
        /// Write entity attributes
        /// </summary>
        public bool SetAttrs(string[] attrs)
        {
            VarStruct blob = new VarStruct();
            // Builds the same ATTRS array layout that GetAttrs parses, sized to attrs.Length; an
            // empty input sends an empty ATTRS array.
            VarArray attrArray = blob["ATTRS"].CreateArray(attrs.Length);
            
            for(int index = 0; index < attrs.Length; ++index) {
                attrArray[index].Set(attrs[index]);
            }

            byte[] stream = blob.ToBlob();
            int dataLen = stream.Length;
            return GDBFile_SetEntityAttrs(m_hEntity, (int)m_Type, stream, dataLen);
        }

        /// <summary>
        /// Get entity attribute by field name
        /// </summary>
        public string GetAttrByFieldName(string fieldName)
        {
            string fieldValue = string.Empty;

            // An empty name returns an empty string without calling native code.
            if(fieldName == string.Empty) {
                return fieldValue;
            }

            // The field name travels to native code as a FIELDNAME member of a serialized blob,
            // not as a raw string.
            VarStruct outBlob = new VarStruct();
            outBlob["FIELDNAME"].Set(fieldName);
            byte[] stream = outBlob.ToBlob();
            int streamLen = stream.Length;

            IntPtr ptData;
            int dateLen = 0;

            // On failure the result stays empty, so a missing field and an empty value look the
            // same to callers.
            if(GDBFile_GetEntityAttrByFieldName(m_hEntity, (int)m_Type, stream, streamLen, out ptData, ref dateLen)) {
                byte[] data = new byte[dateLen];
                Marshal.Copy(ptData, data, 0, dateLen);

                VarStruct inBlob = new VarStruct();
                inBlob.FromBlob(data);
                // The reply carries the value under ATTR.
                fieldValue = inBlob["ATTR"].GetString();

                Utility.FreeMem(ptData);
            }

            return fieldValue;
        }

        /// <summary>
        /// Read entity geometry
        /// </summary>
        public GeoField? GetGeo()
        {
            GeoField? geo = null;
            IntPtr ptData;
            int dateLen = 0;

            // Returns null when the native read fails; otherwise the GEO member decides which
            // GeoField subtype FromStruct builds.
            if(GDBFile_GetEntityGeo(m_hEntity, (int)m_Type, out ptData, ref dateLen)) {
                byte[] data = new byte[dateLen];
                Marshal.Copy(ptData, data, 0, dateLen);

                VarStruct blob = new VarStruct();
                blob.FromBlob(data);
                geo = GeoField.FromStruct(blob["GEO"]);

                Utility.FreeMem(ptData);
            }

            return geo;
        }

        /// <summary>
        /// Extracts geometry of point type from the entity.
        /// </summary>
        /// <returns>true: Successfully parsed. false: Failed, possibly because it is currently a different type of entity.</returns>
        public bool GetGeo(ref GeoPoint point)
        {
            // The as cast yields null both when reading fails and when the stored geometry is
            // another subtype; in either case false is returned and the ref argument is left
            // unchanged.
            GeoField.GeoPoint? geo = GetGeo() as GeoField.GeoPoint;
            if(geo is null) {
                return false;
            }
            point = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Extracts geometry of polyline type from the entity.
        /// </summary>
        /// <returns>true: Successfully parsed. false: Failed, possibly because it is currently a different type of entity.</returns>
        public bool GetGeo(ref GeoPolyline line)
        {
            // Same pattern as the point overload, for polylines.
            GeoField.GeoPolyline? geo = GetGeo() as GeoField.GeoPolyline;
            if(geo is null) {
                return false;
            }
            line = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Extracts geometry of polygonset type from the entity.
        /// </summary>
        /// <returns>true: Successfully parsed. false: Failed, possibly because it is currently a different type of entity.</returns>
        public bool GetGeo(ref GeoPolygonSet area)
        {
            // Same pattern as the point overload, for polygon sets.
            GeoField.GeoPolygonSet? geo = GetGeo() as GeoField.GeoPolygonSet;
            if(geo is null) {
                return false;
            }
            area = geo.Unwrap();
            return true;
        }

        /// <summary>
        /// Write entity geometry
        /// </summary>
        public bool SetGeo(GeoField geo)
        {
            bool result = false;
            VarStruct blob = new VarStruct();

            // Each subtype is written under its own key, unlike the single GEO key read by GetGeo;
            // for example, a GeoPoint becomes a POINT member.
            if(geo is GeoField.GeoPoint pt) {
                blob["POINT"].Set(pt.Unwrap());
            } else if(geo is GeoField.GeoPolyline line) {
                blob["POLYLINE"].Set(line.Unwrap());
            } else if(geo is GeoField.GeoPolygonSet area) {
                blob["POLYGONSET"].Set(area.Unwrap());
            } else {
                // Any other GeoField subtype returns false without calling native code.
                return result;
            }
            byte[] stream = blob.ToBlob();
            int dataLen = stream.Length;
            result = GDBFile_SetEntityGeo(m_hEntity, (int)m_Type, stream, dataLen);

            return result;
        }
        
        /// <summary>
        /// Write entity geometry
        /// </summary>
        public bool SetGeo(GeoPoint point)
        {
            // Wraps the point so the shared SetGeo picks the POINT key.
            return SetGeo(GeoField.Wrap(point));
        }

        /// <summary>
        /// Write entity geometry
        /// </summary>
        public bool SetGeo(GeoPolyline line)
        {
            return SetGeo(GeoField.Wrap(line));
        }

        /// <summary>
        /// Write entity geometry
        /// </summary>
        public bool SetGeo(GeoPolygonSet area)
        {
            return SetGeo(GeoField.Wrap(area));
        }
    }
}
