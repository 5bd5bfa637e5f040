/*
 * Declares the numeric codes for layer kinds, database kinds, source kinds, geographic object
 * kinds, field data types and export formats.
 */
namespace WelvaLin.TMPEngine
{
    #region 位置方法型態
    /// <summary>
    /// 圖層型態
    /// </summary>
    public enum LAYER_TYPE
    {
        /// <summary>
        /// Members without an explicit value count on from the one before. Inserting a member in
        /// the middle therefore shifts the numbers of every member after it.
        /// </summary>
        NONE = 0,
        SET = 1,
        MERGE,
        /// <summary>
        /// The family bases are 32, 64, 128 and 256. The members after them count on from there, so
        /// VECTOR_ORACLE is 33, RASTER_WMS is 65 and OV_PHOTOGRAMMETRYMODEL is 257.
        /// </summary>
        VECTOR_BASE = 32,
        VECTOR_ORACLE,
        VECTOR_SQLSERVER,
        VECTOR_POSTGRESQL,
        VECTOR_MYSQL,
        RASTER_BASE = 64,
        RASTER_WMS,
        RASTER_WMTS,
        RASTER_DWG,
        CUSTOM = 96,
        TERRAIN_BASE = 128,
        OV_TERRAIN = 256,
        OV_PHOTOGRAMMETRYMODEL,
        OV_PIPELINE,
        OV_TILEMAP,
        OV_WMS,
        OV_MESH,
        OV_VECTOR,
        OV_LIDAR,
        OV_MESHPOINTS,
        OV_MULTIWATER,
        OV_CITYMESH,
        OV_OGCI3S,
        OV_MODEL,
        OV_MODELSET,
        OV_SENSORTHINGS,
        OV_POINTCLOUD,
        OV_STREETVIEW,
        OV_SCENE,
        OV_PROJECTOR,
        /// <summary>
        /// Counting on from OV_TERRAIN at 256, this member has the value 275.
        /// </summary>
        OV_DITCH,
    }

    /// <summary>
    /// 資料庫種類
    /// </summary>
    public enum SDEType
    {
        SQLITE = 1,
        /// <summary>
        /// Counting on from SQLITE at 1, SQLSERVER is 2 and MYSQL is 5.
        /// </summary>
        SQLSERVER,
        ORACLE,
        POSTGRESQL,
        MYSQL,
    }

    /// <summary>
    /// 圖層類型(數值型態相容LAYER_TYPE, LAYER_TYPE為HIGH, SDE_TYPE為LOW)
    /// </summary>
    enum SOURCE_TYPE
    {
        SHP = 0,
        SQLSERVER = 1,
        ORACLE = 2,
    }

    /// <summary>
    /// 地理對象型態
    /// </summary>
    public enum GeoType
    {
        POINT = 1,
        LINE,
        AREA,
        TEXT,
    }

    /// <summary>
    /// 欄位資料型態
    /// </summary>
    public enum FIELD_TYPE
    {
        NONE = 0,
        /// <summary>
        /// NONE is 0, so INTEGER, DOUBLE and STRING take the values 1, 2 and 3.
        /// </summary>
        INTEGER,
        DOUBLE,
        STRING
    }
    
    /// <summary>
    /// 匯出屬性表類型
    /// </summary>
    public enum EXPORT_TYPE
    {
        /// <summary>
        /// 匯出LETDB格式
        /// </summary>
        LET_DB = 0,

        /// <summary>
        /// 匯出LETOGCI3S格式
        /// </summary>
        LET_OGCI3S,

        /// <summary>
        /// 匯出LETOGC3DTILES格式
        /// </summary>
        LET_OGC3DTILES,
    }
    #endregion
}
