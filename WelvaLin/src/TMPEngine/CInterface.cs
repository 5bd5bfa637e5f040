using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// The search methods return a CEntityFetcher. The optional sql argument narrows a spatial
    /// search, and null means no extra filter. epsgCode gives the coordinate reference for the
    /// geometry and the distance.
    /// </summary>
    public interface IQueryable
	{
		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration),
		/// 英數字型態default & NULL不列入搜尋範圍
		/// </summary>
		/// <param name="sql">ex：SELECT * FROM ▁▁▁▁▁Building WHERE ▁▁▁▁▁Height &gt; 60 AND(  AREA  &gt; 60)</param>
		/// <returns></returns>
		CEntityFetcher SearchBySQL( string sql );


		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration)
		/// </summary>
		/// <param name="epsgCode">代號</param>
		/// <param name="geo">GeoField</param>
		/// <param name="distance">實質長度</param>
		/// <param name="sql">SQL</param>
		/// <returns></returns>
		CEntityFetcher SearchByDistance(int epsgCode, GeoField geo, double distance, string sql = null);

		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration)
		/// </summary>
		/// <param name="epsgCode">代號</param>
		/// <param name="p">GeoPoint</param>
		/// <param name="distance">實質長度</param>
		/// <param name="sql">SQL</param>
		/// <returns></returns>
		CEntityFetcher SearchByDistance(int epsgCode, GeoPoint p, double distance, string sql = null);

		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration)
		/// </summary>
		/// <param name="epsgCode">代號</param>
		/// <param name="pl">GeoPolyline</param>
		/// <param name="distance">實質長度</param>
		/// <param name="sql">SQL</param>
		/// <returns></returns>
		CEntityFetcher SearchByDistance(int epsgCode, GeoPolyline pl, double distance, string sql = null);

		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration)
		/// </summary>
		/// <param name="epsgCode">代號</param>
		/// <param name="pgs">GeoPolygonSet</param>
		/// <param name="distance">實質長度</param>
		/// <param name="sql">SQL</param>
		/// <returns></returns>
		CEntityFetcher SearchByDistance(int epsgCode, GeoPolygonSet pgs, double distance, string sql = null);

		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration)
		/// </summary>
		/// <param name="epsgCode">代號</param>
		/// <param name="pgs">GeoPolygonSet</param>
		/// <param name="sql">SQL</param>
		/// <returns></returns>
		CEntityFetcher SearchByInclude(int epsgCode, GeoPolygonSet pgs, string sql = null);

		/// <summary>
		/// 被搜尋到的實體集, 可透過CEntityCursor讀取(iteration)
		/// </summary>
		/// <param name="epsgCode">代號</param>
		/// <param name="pgs">GeoPolygonSet</param>
		/// <param name="sql">SQL</param>
		/// <returns></returns>
		CEntityFetcher SearchByIntersect(int epsgCode, GeoPolygonSet pgs, string sql = null);
	}

	/// <summary>
	/// 支援範圍
	/// </summary>
	public enum SERVICE_TYPE
	{
		/// <summary>
		/// UNKNOWN is 0, and the OGC service kinds follow from 1 in declaration order.
		/// </summary>
		UNKNOWN = 0,
		WMTS,
		WMS,
		WFS,
		WPS,
		WCS,
	}
}
