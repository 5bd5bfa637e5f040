/*
 * Maps a GeoField to its GeoType by runtime subtype: points and a null field give POINT, polylines
 * give LINE, and polygon sets give AREA. Any other subtype throws InvalidOperationException.
 */
using System;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary> for C#, use Extension method </summary>
    public static class GeoFieldExtensions
    {
        public static GeoType GetGeoType(this GeoField geo)
        {
            if (geo == null)
            {
                return GeoType.POINT;
            }
            if (geo is GeoField.GeoPoint)
            {
                return GeoType.POINT;
            }
            else if (geo is GeoField.GeoPolyline)
            {
                return GeoType.LINE;
            }
            else if (geo is GeoField.GeoPolygonSet)
            {
                return GeoType.AREA;
            }
            else
            {
                throw new InvalidOperationException();
            }
        }
    }
}
