using System;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// Rectangle.
    /// </summary>
    public class CRect
    {
        /// <summary>
        /// 左邊。
        /// </summary>
        public double Left { get; set; }

        /// <summary>
        /// 上面。
        /// </summary>
        public double Top { get; set; }

        /// <summary>
        /// 右邊。
        /// </summary>
        public double Right { get; set; }

        /// <summary>
        /// 下面。
        /// </summary>
        public double Bottom { get; set; }

        /// <summary>
        /// 寬度。
        /// </summary>
        public double Width { get { return Math.Abs(Right - Left); } }

        /// <summary>
        /// 高度。
        /// </summary>
        public double Height { get { return Math.Abs(Bottom - Top); } }

        /// <summary>
        /// 建構子。
        /// </summary>
        public CRect() { }

        /// <summary>
        /// 建構子。
        /// </summary>
        /// <param name="left"> 左邊。 </param>
        /// <param name="top"> 上面。 </param>
        /// <param name="right"> 右邊。 </param>
        /// <param name="bottom"> 下面。 </param>
        public CRect(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// 複製。
        /// </summary>
        /// <param name="rect"> 來源。 </param>
        public void CopyFrom(CRect rect)
        {
            Left = rect.Left;
            Right = rect.Right;
            Top = rect.Top;
            Bottom = rect.Bottom;
        }

        /// <summary>
        /// 設定。
        /// </summary>
        /// <param name="left"> 左邊。 </param>
        /// <param name="top"> 上面。 </param>
        /// <param name="right"> 右邊。 </param>
        /// <param name="bottom"> 下面。 </param>
        public void Set(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// 是否相等。
        /// </summary>
        /// <param name="rect"> 另一個作比較的 Rect。 </param>
        /// <returns> 是否相等。 </returns>
        public bool IsEqual(CRect rect)
        {
            // This uses exact floating-point equality.
            return Left == rect.Left && Top == rect.Top && Right == rect.Right && Bottom == rect.Bottom;
        }

        /// <summary>
        /// 是否不相等。
        /// </summary>
        /// <param name="rect"> 另一個作比較的 Rect。 </param>
        /// <returns> 是否不相等。 </returns>
        public bool IsNotEqual(CRect rect) { return !IsEqual(rect); }

        /// <summary>
        /// 重置。
        /// </summary>
        public void Reset() { Left = 0; Top = 0; Right = 0; Bottom = 0; }

        /// <summary>
        /// 點是否在範圍內。
        /// </summary>
        /// <param name="point"> 點。 </param>
        /// <returns> 點是否在範圍內。 </returns>
        public bool PointInRect(GeoPoint point) { return Left <= point.x && point.x <= Right && Top <= point.y && point.y <= Bottom; }

    }
}
