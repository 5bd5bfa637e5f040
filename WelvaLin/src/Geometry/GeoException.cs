/*
 * Defines the geometry exception, which carries only a message, and holds shared message texts for
 * its error cases.
 */
using System;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// 幾何型態程式出現之例外
    /// </summary>
    public class GeoException : Exception
    {
        /// <summary>
        /// 建構例外
        /// </summary>
        /// <param name="message">顯示訊息</param>
        public GeoException(string message) :
            base(message)
        { }

        internal static string COOR_NOT_ENOUGH = "坐標數目不足";
        internal static string FORMAT_ERROR = "格式錯誤";
        /// <summary>
        /// Ends in a colon and space, so a key name can be appended after it.
        /// </summary>
        internal static string NOT_FIND_KEY = "找不到必要的鍵: ";
    }
}
