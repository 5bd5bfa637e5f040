/*
 * Lists the value kinds a serialized variant can hold, from Null to Struct.
 */
using WelvaLin.Geometry;
using System;

namespace WelvaLin.Serialize
{
    public enum VarDataType
    {
		Null = 0,
		Boolean,
		Integer,
		Double,
		String,
		Boundary,
		Point,
		Polyline,
		Polygon,
		Array,
		Struct
    }

    
}
