namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D幾何幾物件相交狀態
    /// </summary>
    public enum IntersectStatus
    {
        /// <summary>
        /// 未知狀態
        /// </summary>
        G3D_UNKNOW = 0,
        /// <summary>
        /// 內部
        /// </summary>
        G3D_INSIDE = 1,
        /// <summary>
        /// 外部
        /// </summary>
        G3D_OUTSIDE = 2,
        /// <summary>
        /// 相交
        /// </summary>
        G3D_INTERSECT = 4,
        /// <summary>
        /// 平行
        /// </summary>
        G3D_PARALLEL = 8,
        /// <summary>
        /// 空集合，非平行，但不相交
        /// </summary>
        G3D_EMPTY = 16,
        /// <summary>
        /// 共點
        /// </summary>
        G3D_COPOINT = 32
    }
}
