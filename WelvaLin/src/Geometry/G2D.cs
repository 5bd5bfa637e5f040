using WelvaLin.Serialize;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// Values are explicit, so they must stay fixed wherever they are stored or exchanged with
    /// native code.
    /// </summary>
    public enum GEO_TYPE
    {
        NONE = 0,
        POINT = 1,
        LINE = 2,
        POLYLINE = 3,
        POLYGON = 4,
        POLYGONSET = 5,
        BOUNDARY = 6,
    }

    /// <summary>
    /// 記錄點物件狀態
    /// </summary>
    enum NODE_STATUS
    {
        /// <summary>
        /// 未知狀態
        /// </summary>
        NODE_UNKNOWN = 0,
        /// <summary>
        /// 交叉點(與多邊形節線交接之點)
        /// </summary>
        NODE_INTERSECTION = 1,
        /// <summary>
        /// 外部進入內部之交會點
        /// </summary>
        NODE_IN = 2,
        /// <summary>
        /// 內部
        /// </summary>
        NODE_INSIDE = 3,
        /// <summary>
        /// 外部
        /// </summary>
        NODE_OUTSIDE = 4,
    };

    /// <summary>
    /// 集合運算型態
    /// A : 有交集部分。
    /// B : 兩部分。
    /// C : 與 A 部分相同。
    /// D : 除交集外之兩物件聯集。
    /// </summary>
    public enum GEO_CB_TYPE
    {
        /// <summary>
        /// 交集, A ^ B
        /// </summary>
        AND = 1,
        /// <summary>
        /// 聯集, A v B
        /// </summary>
        OR,
        /// <summary>
        /// 差集(被減集不變), A.B = A - A ^ B
        /// </summary>
        SUBDST,
        /// <summary>
        /// 差集(相減集不變), !(A.B) = B - A ^ B
        /// </summary>
        SUBSRC,
    }

    /// <summary>
    /// 幾何物件(2D)狀態
    /// </summary>
    public enum GEO_STATUS
    {
        /// <summary>
        /// 目標點在線向量的左邊
        /// </summary>
        LEFT = 1,
        /// <summary>
        /// 目標點在線向量的右邊
        /// </summary>
        RIGHT = 2,
        /// <summary>
        /// 目標點在線（向量）的切線方向
        /// </summary>
        BEYOND = 3,
        /// <summary>
        /// 目標點在線（向量）的相反方向
        /// </summary>
        BEHIND = 4,
        /// <summary>
        /// 目標點（接近）
        /// </summary>
        BETWEEN = 5,
        /// <summary>
        /// 目標點（原點）
        /// </summary>
        ORIGIN = 6,
        /// <summary>
        /// 目標點（終點）
        /// </summary>
        DESTINATION = 7,
        /// <summary>
        /// 目標點與線（向量）共線
        /// </summary>
        COLLINEAR = 8,
        /// <summary>
        /// 目標點與線（向量）平行
        /// </summary>
        PARALLEL = 9,
        /// <summary>
        /// 目標點與線（向量）非平行，非共線
        /// </summary>
        SKEW = 10,
        /// <summary>
        /// 目標點與線（向量）相交叉
        /// </summary>
        SKEW_CROSS = 11,
        /// <summary>
        /// 目標點與線（向量）不相交
        /// </summary>
        SKEW_NO_CROSS = 12,
    };

    /// <summary>
    /// 範圍尺寸
    /// </summary>
    public struct CSize
    {
        /// <summary>
        /// X 2013/5/9
        /// </summary>
        public int cx;
        /// <summary>
        /// Y 2013/5/9
        /// </summary>
        public int cy;
    }
}
