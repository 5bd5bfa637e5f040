using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using WelvaLin.Geometry;
using WelvaLin.Json;


namespace WelvaLin.Serialize
{
    /// <summary>
    /// An ordered list of VarValue slots that grows on demand; indexing past the end extends the
    /// list with null values.
    /// </summary>
    public class VarArray
    {
        private List<VarValue> m_Values = new List<VarValue>();

        public VarArray() {}

        /// <summary>
        /// Creates an array filled with null values up to the size
        /// </summary>
        public VarArray(int size)
        {
            this.SetSize(size);
        }


        /// <summary>
        /// Set the array size
        /// </summary>
        public void SetSize(int size)
        {
            // Existing slots are kept by reference up to the new size; slots beyond it are
            // dropped, and new slots start as null values.
            List<VarValue> Values = new List<VarValue>(size);
            for (int i = 0; i < size; i++)
            {
                if (i < m_Values.Count)
                    Values.Add(m_Values[i]);
                else
                    Values.Add(new VarValue());
            }
            m_Values = Values;
        }


        /// <summary>
        /// Delete the value of the index
        /// </summary>
        public void Delete(int index)
        {
            m_Values.RemoveAt(index);
        }


        /// <summary>
        /// Get the array size
        /// </summary>
        public int GetSize()
        {
            return m_Values.Count;
        }


        /// <summary>
        /// Get the value object of the index
        /// </summary>
        public VarValue this[int index]
        {
            get
            {
                // Reading any index at or past the end grows the array to index + 1, so a read can
                // change GetSize. A negative index is not handled here and throws from List.
                if (index >= m_Values.Count)
                    this.SetSize(index + 1);

                return m_Values[index];
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<bool> Value)
        {
            // Count and ElementAt can run through a lazy sequence again on every call, so each
            // element access may cost a pass over the sequence.
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<int> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<double> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<string> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<GeoBoundary> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<GeoPoint> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<GeoPolyline> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Set the list as array
        /// </summary>
        public void Set(IEnumerable<GeoPolygonSet> Value)
        {
            this.SetSize(Value.Count());
            for (int i = 0; i < this.GetSize(); i++)
            {
                m_Values[i].Set(Value.ElementAt(i));
            }
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<bool> Value)
        {
            // Values that convert are appended to the caller's list. The method stops at the first
            // element that does not convert, so a false result can leave the list partly filled.
            for (int i = 0; i < this.GetSize(); i++)
            {
                bool pair = false;
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<int> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                int pair = 0;
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<double> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                double pair = 0.0;
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<string> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                string pair = "";
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<GeoBoundary> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                // The new object is only a placeholder for ref; on success it is replaced by the
                // stored instance, not filled in.
                var pair = new GeoBoundary();
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<GeoPoint> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                var pair = new GeoPoint();
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<GeoPolyline> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                var pair = new GeoPolyline();
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Convert the array to a list
        /// </summary>
        public bool TryGet(List<GeoPolygonSet> Value)
        {
            for (int i = 0; i < this.GetSize(); i++)
            {
                var pair = new GeoPolygonSet();
                if (!this[i].TryGet(ref pair))
                    return false;

                Value.Add(pair);
            }

            return true;
        }


        /// <summary>
        /// Deserializes from a JSON string
        /// </summary>
        public void FromJson(string json)
        {
            // Carriage returns and line feeds are removed before parsing, including any inside
            // string values.
            json = json.Replace("\r", "");
            json = json.Replace("\n", "");

            int pos = 0;
            // Parsing starts at position 0. If Parse returns null, this array is left unchanged.
            var jArray = JsonArray.Parse(json, ref pos);
            if (jArray != null)
            {
                VarUtility.ToArray(jArray, this);
            }
        }

        /// <summary>
        /// Serializes to a JSON string
        /// </summary>
        public string ToJson()
        {
            return VarUtility.ToJsonArray(this).Stringify();
        }

        /// <summary>
        /// Deserializes from a binary buffer
        /// </summary>
        public void FromBlob(byte[] Buffer)
        {
            BinaryReader io = new BinaryReader(new MemoryStream(Buffer));
            var vS = new VarStruct();
            // The binary form is read and written by VarStruct, with strings encoded as UTF-16.
            vS.ReadArray(io, this, Encoding.GetEncoding("utf-16"));
            io.Close();
        }


        /// <summary>
        /// Deserializes from a binary buffer
        /// </summary>
        internal void FromBlob(IntPtr pData, long DataLength = 0)
        {
            byte[] buffer = new byte[DataLength];
            // DataLength is cast to int, so the copy is limited to the Int32 range and a length of
            // 0 gives an empty buffer.
            System.Runtime.InteropServices.Marshal.Copy(pData, buffer, 0, (int)DataLength);
            this.FromBlob(buffer);
        }


        /// <summary>
        /// Serializes to a binary buffer
        /// </summary>
        public byte[] ToBlob()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter io = new BinaryWriter(ms);
            var vS = new VarStruct();
            vS.WriteArray(io, this, Encoding.GetEncoding("utf-16"));
            io.Close();
            // GetBuffer returns the whole internal buffer of the stream, which can be longer than
            // the bytes written; readers must not depend on the array length.
            return ms.GetBuffer();
        }
    }
}
