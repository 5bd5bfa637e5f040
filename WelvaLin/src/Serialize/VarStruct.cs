/*
 * Holds a keyed collection of VarValue members, which may themselves be arrays or nested structs,
 * and converts it to and from JSON text and a binary blob. The JSON path delegates to the Json
 * parser and VarUtility, while the binary path is implemented here as mirrored Read and Write
 * methods. In the blob, a struct is a member count followed, for each member, by a length-prefixed
 * key, an Int32 type tag and the payload. Arrays store a count and then a tag plus payload per
 * element, strings are length-prefixed encoded bytes, and geometry is raw doubles. Reading and
 * writing recurse through nested arrays and structs, so each reader must consume exactly the bytes
 * its matching writer emitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using WelvaLin.Geometry;
using WelvaLin.Json;

namespace WelvaLin.Serialize
{
    public class VarStruct
    {
        /// <summary>
        /// Members keyed by name; the indexer adds an entry the first time a key is read.
        /// </summary>
        IndexDictionary<string,VarValue> m_Members = new IndexDictionary<string, VarValue>();

        public VarStruct()
        {
        }

        /// <summary>
        /// Reads an Int32 count and checks it before any loop or allocation uses it. A negative
        /// count, or one whose minimum byte size does not fit in the remaining bytes of a seekable
        /// stream, throws EndOfStreamException. The product is computed as a long so a large count
        /// cannot overflow. For example, 10 points of 24 bytes need 240 bytes, so with 100 bytes
        /// left the read stops here.
        /// </summary>
        int ReadCount(BinaryReader reader, int minItemSize)
        {
            int count = reader.ReadInt32();
            Stream stream = reader.BaseStream;
            if (count < 0 || (stream.CanSeek && (long)count * minItemSize > stream.Length - stream.Position))
            {
                throw new EndOfStreamException();
            }
            return count;
        }

        /// <summary>
        /// Four doubles in west, south, east, north order, the same order WriteBoundary uses.
        /// </summary>
        GeoBoundary ReadBoundary(BinaryReader reader)
        {
            GeoBoundary boundary = new GeoBoundary();
            boundary.west = reader.ReadDouble();
            boundary.south = reader.ReadDouble();
            boundary.east = reader.ReadDouble();
            boundary.north = reader.ReadDouble();
            return boundary;
        }

        /// <summary>
        /// Three doubles x, y, z, 24 bytes in all, the same order WritePoint uses.
        /// </summary>
        GeoPoint ReadPoint(BinaryReader reader)
        {
            GeoPoint point = new GeoPoint();
            point.x = reader.ReadDouble();
            point.y = reader.ReadDouble();
            point.z = reader.ReadDouble();
            return point;
        }

        /// <summary>
        /// Appends a count-prefixed list of points to the given list. Each point takes 24 bytes,
        /// which is the minimum passed to ReadCount.
        /// </summary>
        void ReadPoints(BinaryReader reader, List<GeoPoint> points)
        {
            int count = ReadCount(reader, 3 * sizeof(double));
            for (int i = 0; i < count; ++i)
            {
                GeoPoint point = ReadPoint(reader);
                points.Add(point);
            }
        }

        GeoPolyline ReadPolyline(BinaryReader reader)
        {
            GeoPolyline polyline = new GeoPolyline();
            ReadPoints(reader, polyline.Buffer);
            return polyline;
        }

        /// <summary>
        /// Reads the outer rings and then the holes, each as a count followed by point lists.
        /// sizeof(int) is the minimum per polygon because even an empty polygon stores its point
        /// count.
        /// </summary>
        GeoPolygonSet ReadPolygonSet(BinaryReader reader)
        {
            GeoPolygonSet polygonSet = new GeoPolygonSet();
            int countBound = ReadCount(reader, sizeof(int));
            for (int i = 0; i < countBound; ++i)
            {
                GeoPolygon polygon = new GeoPolygon();
                ReadPoints(reader, polygon.Buffer);
                polygonSet.Bounds.Add(polygon);
            }
            int countHole = ReadCount(reader, sizeof(int));
            for (int i = 0; i < countHole; ++i)
            {
                GeoPolygon polygon = new GeoPolygon();
                ReadPoints(reader, polygon.Buffer);
                polygonSet.Holes.Add(polygon);
            }
            return polygonSet;
        }

        /// <summary>
        /// Convenience overload that reads into a new array.
        /// </summary>
        internal VarArray ReadArray(BinaryReader reader, Encoding encoding)
        {
            VarArray arr = new VarArray();
            ReadArray(reader, arr, encoding);
            return arr;
        }

        /// <summary>
        /// Reads a count, sizes the array, then reads an Int32 tag and its payload for each
        /// element. A tag with no case here, including Null, reads no payload. This matches
        /// WriteArray, which writes only the tag for such values.
        /// </summary>
        internal VarArray ReadArray(BinaryReader reader, VarArray arr, Encoding encoding)
        {
            if (arr == null)
            {
                arr = new VarArray();
            }
            // Each element needs at least its 4-byte tag.
            int count = ReadCount(reader, sizeof(int));
            arr.SetSize(count);
            for (int i = 0; i < count; ++i)
            {
                VarDataType dataType = (VarDataType)reader.ReadInt32();
                switch (dataType)
                {
                    case VarDataType.Boolean:
                        {
                            bool value = reader.ReadBoolean();
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Integer:
                        {
                            int value = reader.ReadInt32();
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Double:
                        {
                            double value = reader.ReadDouble();
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.String:
                        {
                            // A string payload is a byte length followed by that many encoded
                            // bytes.
                            int length = ReadCount(reader, 1);
                            byte[] buffer = reader.ReadBytes(length);
                            string value = encoding.GetString(buffer, 0, length);
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Boundary:
                        {
                            var value = ReadBoundary(reader);
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Point:
                        {
                            var value = ReadPoint(reader);
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Polyline:
                        {
                            var value = ReadPolyline(reader);
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Polygon:
                        {
                            var value = ReadPolygonSet(reader);
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Array:
                        {
                            var value = ReadArray(reader, encoding);
                            arr[i].Set(value);
                        }
                        break;
                    case VarDataType.Struct:
                        {
                            // The element is made a struct first, and the recursive ReadStruct
                            // then fills the struct that GetStruct returns.
                            arr[i].CreateStruct();
                            ReadStruct(reader, arr[i].GetStruct(), encoding);
                        }
                        break;
                }
            }
            return arr;
        }

        /// <summary>
        /// Reads into the struct passed in, not necessarily this one, so nested structs share the
        /// same reader. Each member is a length-prefixed key, a tag and a payload. The 8-byte
        /// minimum per member covers the key length and the tag.
        /// </summary>
        void ReadStruct(BinaryReader reader, VarStruct vStruct, Encoding encoding)
        {
            int memcount = ReadCount(reader, 2 * sizeof(int));
            for (int i = 0; i < memcount; ++i)
            {
                int kLength = ReadCount(reader, 1);
                byte[] kBuffer = reader.ReadBytes(kLength);
                string key = encoding.GetString(kBuffer, 0, kLength);
                VarDataType dataType = (VarDataType)reader.ReadInt32();
                switch (dataType)
                {
                    case VarDataType.Null:
                        {
                            // Reading through the indexer is what creates the member, so a Null
                            // entry still appears as a key after the blob is loaded.
                            var v = vStruct[key];
                        }
                        break;
                    case VarDataType.Boolean:
                        {
                            bool value = reader.ReadBoolean();
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Integer:
                        {
                            int value = reader.ReadInt32();
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Double:
                        {
                            double value = reader.ReadDouble();
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.String:
                        {
                            int length = ReadCount(reader, 1);
                            byte[] buffer = reader.ReadBytes(length);
                            string value = encoding.GetString(buffer, 0, length);
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Boundary:
                        {
                            var value = ReadBoundary(reader);
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Point:
                        {
                            var value = ReadPoint(reader);
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Polyline:
                        {
                            var value = ReadPolyline(reader);
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Polygon:
                        {
                            var value = ReadPolygonSet(reader);
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Array:
                        {
                            var value = ReadArray(reader, encoding);
                            vStruct[key].Set(value);
                        }
                        break;
                    case VarDataType.Struct:
                        {
                            vStruct[key].CreateStruct();
                            ReadStruct(reader, vStruct[key].GetStruct(), encoding);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Field order must match ReadBoundary.
        /// </summary>
        void WriteBoundary(BinaryWriter writer, GeoBoundary boundary)
        {
            writer.Write(boundary.west);
            writer.Write(boundary.south);
            writer.Write(boundary.east);
            writer.Write(boundary.north);
        }

        void WritePoint(BinaryWriter writer, GeoPoint point)
        {
            writer.Write(point.x);
            writer.Write(point.y);
            writer.Write(point.z);
        }

        /// <summary>
        /// Writes the count that ReadPoints expects, then each point.
        /// </summary>
        void WritePoints(BinaryWriter writer, List<GeoPoint> points)
        {
            int count = points.Count;
            writer.Write(count);
            for (int i = 0; i < count; ++i)
            {
                WritePoint(writer, points[i]);
            }
        }

        void WritePolyline(BinaryWriter writer, GeoPolyline polyline)
        {
            WritePoints(writer, polyline.Buffer);
        }

        /// <summary>
        /// Bounds are written before holes, the order ReadPolygonSet reads them.
        /// </summary>
        void WritePolygonSet(BinaryWriter writer, GeoPolygonSet polygonSet)
        {
            int countBound = polygonSet.Bounds.Count;
            writer.Write(countBound);
            for (int i = 0; i < countBound; ++i)
            {
                WritePoints(writer, polygonSet.Bounds[i].Buffer);
            }
            int countHole = polygonSet.Holes.Count;
            writer.Write(countHole);
            for (int i = 0; i < countHole; ++i)
            {
                WritePoints(writer, polygonSet.Holes[i].Buffer);
            }
        }

        /// <summary>
        /// Mirrors ReadArray: the count, then for each element the Int32 tag and its payload. A tag
        /// with no case here gets no payload.
        /// </summary>
        internal void WriteArray(BinaryWriter writer, VarArray vArray, Encoding encoding)
        {
            int count = vArray.GetSize();
            writer.Write(count);
            for (int i = 0; i < count; ++i)
            {
                VarValue vVar = vArray[i];
                var dataType = vVar.GetDataType();
                writer.Write((int)dataType);
                switch (dataType)
                {
                    case VarDataType.Boolean:
                        {
                            writer.Write(vVar.GetBool());
                        }
                        break;
                    case VarDataType.Integer:
                        {
                            writer.Write(vVar.GetInt32());
                        }
                        break;
                    case VarDataType.Double:
                        {
                            writer.Write(vVar.GetDouble());
                        }
                        break;
                    case VarDataType.String:
                        {
                            byte[] bytes = encoding.GetBytes(vVar.GetString());
                            int len = bytes.Length;
                            writer.Write(len);
                            writer.Write(bytes);
                        }
                        break;
                    case VarDataType.Boundary:
                        {
                            var value = vVar.GetBoundary();
                            WriteBoundary(writer, value);
                        }
                        break;
                    case VarDataType.Point:
                        {
                            var value = vVar.GetPoint();
                            WritePoint(writer, value);
                        }
                        break;
                    case VarDataType.Polyline:
                        {
                            var value = vVar.GetPolyline();
                            WritePolyline(writer, value);
                        }
                        break;
                    case VarDataType.Polygon:
                        {
                            var value = vVar.GetPolygon();
                            WritePolygonSet(writer, value);
                        }
                        break;
                    case VarDataType.Array:
                        {
                            var value = vVar.GetArray();
                            WriteArray(writer, value, encoding);
                        }
                        break;
                    case VarDataType.Struct:
                        {
                            var value = vVar.GetStruct();
                            WriteStruct(writer, value, encoding);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Mirrors ReadStruct: the member count, then for each member the encoded key's byte
        /// length, the key bytes, the tag and the payload. The byte length is written, not the
        /// character count, because the reader uses it to know how many bytes to take.
        /// </summary>
        void WriteStruct(BinaryWriter writer, VarStruct vStruct, Encoding encoding)
        {
            string[] keys = vStruct.GetAllKeys();
            int count = keys.Length;
            writer.Write(count);
            for (int i = 0; i < count; ++i)
            {
                string key = keys[i];
                VarValue vVar = vStruct[key];
                var dataType = vVar.GetDataType();
                byte[] bytes = encoding.GetBytes(key);
                int len = bytes.Length;
                writer.Write(len);
                writer.Write(bytes);
                writer.Write((int)dataType);
                switch (dataType)
                {
                    case VarDataType.Null:
                        {

                        }
                        break;
                    case VarDataType.Boolean:
                        {
                            writer.Write(vVar.GetBool());
                        }
                        break;
                    case VarDataType.Integer:
                        {
                            writer.Write(vVar.GetInt32());
                        }
                        break;
                    case VarDataType.Double:
                        {
                            writer.Write(vVar.GetDouble());
                        }
                        break;
                    case VarDataType.String:
                        {
                            try
                            {
                                // If getting or encoding the string throws, nothing has been
                                // written for it yet. A zero length is written instead, so the
                                // reader gets an empty string and stays in step with the stream.
                                byte[] _bytes = encoding.GetBytes(vVar.GetString());
                                int _len = _bytes.Length;
                                writer.Write(_len);
                                writer.Write(_bytes);
                            }
                            catch (Exception)
                            {
                                writer.Write(0);
                            }
                        }
                        break;
                    case VarDataType.Boundary:
                        {
                            var value = vVar.GetBoundary();
                            WriteBoundary(writer, value);
                        }
                        break;
                    case VarDataType.Point:
                        {
                            var value = vVar.GetPoint();
                            WritePoint(writer, value);
                        }
                        break;
                    case VarDataType.Polyline:
                        {
                            var value = vVar.GetPolyline();
                            WritePolyline(writer, value);
                        }
                        break;
                    case VarDataType.Polygon:
                        {
                            var value = vVar.GetPolygon();
                            WritePolygonSet(writer, value);
                        }
                        break;
                    case VarDataType.Array:
                        {
                            var value = vVar.GetArray();
                            WriteArray(writer, value, encoding);
                        }
                        break;
                    case VarDataType.Struct:
                        {
                            var value = vVar.GetStruct();
                            WriteStruct(writer, value, encoding);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns a snapshot array, so members can be added or removed while iterating over it.
        /// </summary>
        public string[] GetAllKeys()
        {
            return m_Members.Keys.ToArray<string>();             
        }

        /// <summary>
        /// Getter-only indexer that inserts a new VarValue when the key is missing, so reading an
        /// absent key adds it. Use ContainsKey or TryGet to look up a key without adding it.
        /// </summary>
        public VarValue this[string key] 
        { 
            get
            {
                VarValue res = null;
                if (!m_Members.TryGetValue(key, out res))
                {
                    res = new VarValue();
                    m_Members.Add(key, res);
                }
                return res;
            }
        }

        /// <summary>
        /// Returns false and leaves value untouched when the key is absent; otherwise returns the
        /// result of the member's own TryGet. The overloads below repeat this for each type.
        /// </summary>
        public bool TryGet(string key, ref bool value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref int value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref double value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref string value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref GeoBoundary value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref GeoPoint value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref GeoPolyline value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }
        public bool TryGet(string key, ref GeoPolygonSet value)
        {
            bool bRes = false;
            VarValue res = null;
            if (m_Members.TryGetValue(key, out res))
            {
                bRes = res.TryGet(ref value);
            }
            return bRes;
        }

        public bool ContainsKey(string key)
        {
            return m_Members.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return m_Members.Remove(key);
        }

        /// <summary>
        /// Parses from index 0, taking the first character as the opening brace, and copies the
        /// result in through VarUtility.ToStruct. When parsing fails, the struct is left as it was.
        /// </summary>
        public void FromJson(string json)
        {
            int beginPos = 0;
            JsonObject jsonObj = JsonObject.Parse(json, ref beginPos);
            if (jsonObj != null)
            {
                VarUtility.ToStruct(jsonObj, this);
            }
        }

        /// <summary>
        /// An empty struct gives an empty string rather than {}.
        /// </summary>
        public string ToJson()
        {
            string res = "";
            string[] keys = this.GetAllKeys();
            if (keys.Length > 0)
            {
                res = VarUtility.ToJsonObject(this, keys).Stringify();
            }
            return res;
        }

        /// <summary>
        /// Reads with the UTF-16 encoding that ToBlob writes with. Members are added to this struct
        /// through the indexer, and existing members are not cleared first. A truncated blob throws
        /// EndOfStreamException.
        /// </summary>
        public void FromBlob(byte[] buffer)
        {
            var reader = new BinaryReader(new MemoryStream(buffer));
            ReadStruct(reader, this, Encoding.GetEncoding("utf-16"));
            reader.Close();
        }

        /// <summary>
        /// Copies DataLength bytes from unmanaged memory into a managed buffer before reading. With
        /// the default length of 0 the buffer is empty, so reading the member count throws.
        /// </summary>
        internal void FromBlob(IntPtr pData, long DataLength = 0)
        {
            byte[] buffer = new byte[DataLength];
            Marshal.Copy(pData, buffer, 0, (int)DataLength);
            FromBlob(buffer);
        }

        /// <summary>
        /// Closing the writer also closes the MemoryStream; ToArray still returns the contents of a
        /// closed MemoryStream.
        /// </summary>
        public byte[] ToBlob()
        {
            MemoryStream stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            WriteStruct(writer, this, Encoding.GetEncoding("utf-16"));
            writer.Close();
            return stream.ToArray();
        }       
    }
}
