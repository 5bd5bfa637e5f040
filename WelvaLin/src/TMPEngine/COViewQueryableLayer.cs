/*
 * Abstract base for layers that can be queried by SQL or by geometry, each query returning a
 * `CEntityFetcher`. It adds one concrete method that unwraps a `GeoField` into the matching typed
 * distance search.
 */
using System.Linq;
using System.Threading.Tasks;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    public abstract class COviewQueryableLayer : COviewLayer, IQueryable
    {
        internal COviewQueryableLayer(CGeoDatabase db, ulong hLayer) : base(db, hLayer) { }
        public abstract CEntityFetcher SearchByDistance(int epsgCode, GeoPolyline pl, double distance, string sql = null);
        public abstract CEntityFetcher SearchByDistance(int epsgCode, GeoPolygonSet pgs, double distance, string sql = null);
        public abstract CEntityFetcher SearchByDistance(int epsgCode, GeoPoint p, double distance, string sql = null);
        public virtual CEntityFetcher SearchByDistance(int epsgCode, GeoField geo, double distance, string sql = null)
        {
            if (geo is GeoField.GeoPoint p) return SearchByDistance(epsgCode, p.Unwrap(), distance, sql);
            if (geo is GeoField.GeoPolyline polyline) return SearchByDistance(epsgCode, polyline.Unwrap(), distance, sql);
            if (geo is GeoField.GeoPolygonSet pset) return SearchByDistance(epsgCode, pset.Unwrap(), distance, sql);
            // A `GeoField` holding anything other than a point, polyline or polygon set yields
            // null instead of a fetcher.
            return null;
        }
        public abstract CEntityFetcher SearchBySQL(string sql);
        public abstract CEntityFetcher SearchByInclude(int epsgCode, GeoPolygonSet pgs, string sql = null);
        public abstract CEntityFetcher SearchByIntersect(int epsgCode, GeoPolygonSet pgs, string sql = null);
    }
}
