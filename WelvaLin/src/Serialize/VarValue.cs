/*
 * Holds one dynamically typed value as a type tag plus a boxed object; VarArray slots and
 * VarStruct members are made of these. Each Set overload replaces tag and data together, and a
 * null reference argument clears the value back to Null instead. The scalar getters convert
 * between bool, int, double and string where a mapping exists and return defaults otherwise. The
 * geometry, array and struct getters return the stored object only when the tag matches, and null
 * otherwise. The TryGet methods check whether the tag permits the read before calling the matching
 * getter.
 */
using WelvaLin.Geometry;
using WelvaLin.Json;


namespace WelvaLin.Serialize
{
    /// <summary>
    /// m_Type describes m_Data. Null goes with a null m_Data, and every other tag goes with an
    /// object of the matching type, which the getters' direct casts rely on.
    /// </summary>
    public class VarValue
    {
        private VarDataType m_Type;
        /// <summary>
        /// Value types such as bool, int and double are stored boxed and unboxed with exact-type
        /// casts in the getters.
        /// </summary>
        private object m_Data;

        /// <summary>
        /// A new value starts as Null, which is what VarArray.SetSize places in each added slot.
        /// </summary>
        public VarValue()
        {
            this.Clear();
        }

        public VarDataType GetDataType()
        {
            return m_Type;
        }

        public void Clear()
        {
            m_Type = VarDataType.Null;
            m_Data = null;
        }

        /// <summary>
        /// For a null argument, returns true and resets the value to Null so the calling Set can
        /// return early. A non-null argument changes nothing here.
        /// </summary>
        private bool CheckNull(object obj)
        {
            bool bIsNull = (obj == null);

            if (bIsNull)
            {
                this.Clear();
                bIsNull = true;
            }

            return bIsNull;
        }

        /// <summary>
        /// Set value as bool
        /// </summary>
        public void Set(bool data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Boolean;
            m_Data = data;
        }


        /// <summary>
        /// Set value as int
        /// </summary>
        public void Set(int data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Integer;
            m_Data = data;
        }


        /// <summary>
        /// Set value as double
        /// </summary>
        public void Set(double data)
        {
            if (CheckNull(data)) return;

            // NaN and both infinities are stored as Null, not Double, since JSON has no literal
            // for them. For example, Set(1.0 / 0.0) leaves the value Null, and it is later written
            // as JSON null.
            if (double.IsInfinity(data) || double.IsNaN(data))
            {
                m_Type = VarDataType.Null;
                m_Data = null;
                return;
            }

            m_Type = VarDataType.Double;
            m_Data = data;
        }


        /// <summary>
        /// Set value as string
        /// </summary>
        public void Set(string data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.String;
            m_Data = data;
        }


        /// <summary>
        /// Set value as boundary
        /// </summary>
        public void Set(GeoBoundary data)
        {
            // The reference is stored as given, so later changes to the passed boundary are
            // visible through GetBoundary; the other object Set overloads behave the same way.
            if (CheckNull(data)) return;
            m_Type = VarDataType.Boundary;
            m_Data = data;
        }


        /// <summary>
        /// Set value as point
        /// </summary>
        public void Set(GeoPoint data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Point;
            m_Data = data;
        }

        /// <summary>
        /// Set value as polyline
        /// </summary>
        public void Set(GeoPolyline data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Polyline;
            m_Data = data;
        }


        /// <summary>
        /// Set value as polygon
        /// </summary>
        public void Set(GeoPolygonSet data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Polygon;
            m_Data = data;
        }


        /// <summary>
        /// Set value as array
        /// </summary>
        public void Set(VarArray data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Array;
            m_Data = data;
        }


        /// <summary>
        /// Set value as struct
        /// </summary>
        public void Set(VarStruct data)
        {
            if (CheckNull(data)) return;
            m_Type = VarDataType.Struct;
            m_Data = data;
        }


        /// <summary>
        /// Try to get bool
        /// </summary>
        public bool TryGet(ref bool value)
        {
            bool isOK = false;
            if (this.GetDataType() == VarDataType.Boolean)
            {
                value = GetBool();
                isOK = true;
            }

            return isOK;
        }

        /// <summary>
        /// Try to get int
        /// </summary>
        public bool TryGet(ref int value)
        {
            bool isOK = false;
            // Accepts a Double as well. GetInt32 then truncates toward zero, so 2.9 reads as 2 and
            // -2.9 as -2.
            if (this.GetDataType() == VarDataType.Integer || this.GetDataType() == VarDataType.Double)
            {
                value = GetInt32();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// Try to get double
        /// </summary>
        public bool TryGet(ref double value)
        {
            bool isOK = false;
            // Accepts an Integer as well, widened exactly; for example, 3 reads as 3.0.
            if (this.GetDataType() == VarDataType.Integer || this.GetDataType() == VarDataType.Double)
            {
                value = GetDouble();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// Try to get string
        /// </summary>
        public bool TryGet(ref string value)
        {
            bool isOK = false;
            // Only the String tag is accepted; unlike GetString, this does not turn numbers or
            // booleans into text.
            if (this.GetDataType() == VarDataType.String)
            {
                value = GetString();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// Try to get boundary
        /// </summary>
        public bool TryGet(ref GeoBoundary value)
        {
            bool isOK = false;
            if (this.GetDataType() == VarDataType.Boundary)
            {
                value = GetBoundary();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// Try to get point
        /// </summary>
        public bool TryGet(ref GeoPoint value)
        {
            bool isOK = false;
            if (this.GetDataType() == VarDataType.Point)
            {
                value = GetPoint();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// Try to get polyline
        /// </summary>
        public bool TryGet(ref GeoPolyline value)
        {
            bool isOK = false;
            if (this.GetDataType() == VarDataType.Polyline)
            {
                value = GetPolyline();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// Try to get polygon set
        /// </summary>
        public bool TryGet(ref GeoPolygonSet value)
        {
            bool isOK = false;
            // Polygon-tagged values hold a GeoPolygonSet, so this is the only TryGet that can read
            // them.
            if (this.GetDataType() == VarDataType.Polygon)
            {
                value = GetPolygon();
                isOK = true;
            }

            return isOK;
        }


        /// <summary>
        /// GetBool
        /// </summary>
        public bool GetBool()
        {
            bool Value = false;
            // Other tags are converted: nonzero numbers give true, and a string gives true only
            // when it is exactly "true", so "True" or "1" give false. Any remaining tag, including
            // Null, gives false.
            switch (m_Type)
            {
                case VarDataType.Boolean:
                    Value = (bool)m_Data;
                    break;
                case VarDataType.Integer:
                    Value = ((int)m_Data != 0);
                    break;
                case VarDataType.Double:
                    Value = ((double)m_Data != 0.0);
                    break;
                case VarDataType.String:
                    Value = (m_Data.ToString() == "true");
                    break;
            }
            return Value;
        }


        /// <summary>
        /// GetInt32
        /// </summary>
        public int GetInt32()
        {
            int Value = 0;
            switch (m_Type)
            {
                case VarDataType.Boolean:
                    Value = ((bool)m_Data == true) ? 1 : 0;
                    break;
                case VarDataType.Integer:
                    Value = (int)m_Data;
                    break;
                case VarDataType.Double:
                    // The cast truncates toward zero, as in TryGet(ref int).
                    Value = (int)(double)m_Data;
                    break;
                case VarDataType.String:
                    // int.TryParse writes 0 when parsing fails, and its default style rejects
                    // decimals. So "12" gives 12, while "1.5" or "abc" give 0.
                    int.TryParse(m_Data.ToString(), out Value);
                    break;
            }
            return Value;
        }


        /// <summary>
        /// GetDouble
        /// </summary>
        public double GetDouble()
        {
            double Value = 0.0;
            switch (m_Type)
            {
                case VarDataType.Boolean:
                    Value = ((bool)m_Data == true) ? 1.0 : 0.0;
                    break;
                case VarDataType.Integer:
                    Value = (int)m_Data;
                    break;
                case VarDataType.Double:
                    Value = (double)m_Data;
                    break;
                case VarDataType.String:
                    // double.TryParse uses the current culture, so which decimal separator it
                    // accepts depends on the machine's culture; a failed parse gives 0.0.
                    double.TryParse(m_Data.ToString(), out Value);
                    break;
            }

            return Value;
        }


        /// <summary>
        /// GetString
        /// </summary>
        public string GetString()
        {
            string Value = "";

            // Null and non-scalar tags give an empty string. Numbers use their default ToString,
            // which for doubles follows the current culture.
            switch (m_Type)
            {
                case VarDataType.Boolean:
                    Value = ((bool)m_Data == true) ? "true" : "false";
                    break;
                case VarDataType.Integer:
                    Value = m_Data.ToString();
                    break;
                case VarDataType.Double:
                    Value = m_Data.ToString();
                    break;
                case VarDataType.String:
                    Value = m_Data.ToString();
                    break;
            }

            return Value;
        }


        /// <summary>
        /// GetBoundary
        /// </summary>
        public GeoBoundary GetBoundary()
        {
            GeoBoundary Value = null;
            // These object getters do not convert: they return the stored reference when the tag
            // matches and null otherwise, so callers need a null or tag check first.
            if (m_Type == VarDataType.Boundary)
                Value = (GeoBoundary)m_Data;

            return Value;
        }


        /// <summary>
        /// GetPoint
        /// </summary>
        public GeoPoint GetPoint()
        {
            GeoPoint Value = null;
            if (m_Type == VarDataType.Point)
                Value = (GeoPoint)m_Data;

            return Value;
        }


        /// <summary>
        /// GetPolyline
        /// </summary>
        public GeoPolyline GetPolyline()
        {
            GeoPolyline Value = null;
            if (m_Type == VarDataType.Polyline)
                Value = (GeoPolyline)m_Data;

            return Value;
        }


        /// <summary>
        /// GetPolygon
        /// </summary>
        public GeoPolygonSet GetPolygon()
        {
            GeoPolygonSet Value = null;
            if (m_Type == VarDataType.Polygon)
                Value = (GeoPolygonSet)m_Data;

            return Value;
        }


        /// <summary>
        /// GetArray
        /// </summary>
        public VarArray GetArray()
        {
            VarArray Value = null;
            if (m_Type == VarDataType.Array)
                Value = (VarArray)m_Data;

            return Value;
        }


        /// <summary>
        /// GetStruct
        /// </summary>
        public VarStruct GetStruct()
        {
            VarStruct Value = null;
            if (m_Type == VarDataType.Struct)
                Value = (VarStruct)m_Data;

            return Value;
        }


        /// <summary>
        /// SetArray with empty array
        /// </summary>
        public VarArray CreateArray(int size)
        {
            // A size of zero or less gives an empty array. A positive size pre-fills that many
            // null values through the VarArray constructor.
            VarArray Value = (size > 0) ? new VarArray(size) : new VarArray();
            // Set turns this value into an Array holding the new instance. Returning that same
            // instance lets callers such as VarUtility.ToArray fill it in place.
            Set(Value);
            return Value;
        }


        /// <summary>
        /// SetStruct with empty struct
        /// </summary>
        public VarStruct CreateStruct()
        {
            // Replaces whatever this value held with a new empty struct, and returns that struct
            // so the caller can fill it directly.
            VarStruct Value = new VarStruct();
            Set(Value);
            return Value;
        }
    }
}
