using WelvaLin.Serialize;
using System;

namespace WelvaLin.Model
{
    #region 輔助結構
    /// <summary>
    /// 2D截圖參數
    /// </summary>
    public struct ScreenshotDescribes
    {
        /// <summary>
        /// 生成的影像寬度
        /// </summary>
        public UInt32 width;
        /// <summary>
        /// 生成的影像高度
        /// </summary>
        public UInt32 height;
        /// <summary>
        /// 水平夾角，如同攝影機的實線夾角
        /// </summary>
        public float horizontalAngle;
        /// <summary>
        /// 垂直夾角, 如同攝影機的實線夾角
        /// </summary>
        public float verticalAngle;
        /// <summary>
        /// 透明度色調
        /// </summary>
        public float alphaCutoff;
        /// <summary>
        /// 抗鋸齒等級
        /// </summary>
        public UInt32 MSAA;
        /// <summary>
        /// 畫布背景紅色
        /// </summary>
        public float clearRed;
        /// <summary>
        /// 畫布背景藍色
        /// </summary>
        public float clearBlue; 
        /// <summary>
        /// 畫布背景綠色
        /// </summary>
        public float clearGreen;
    }


    /// <summary>
    /// 紋理影像取用參數
    /// </summary>
    public struct TileTextureDescribes
    {
        /// <summary>
        /// 影像寬度
        /// </summary>
        public UInt32 width;
        /// <summary>
        /// 影像高度
        /// </summary>
        public UInt32 height;
        /// <summary>
        /// 影像左邊緣
        /// </summary>
        public float extentLeft;
        /// <summary>
        /// 影像上邊緣
        /// </summary>
        public float extentTop;
        /// <summary>
        /// 影像右邊緣
        /// </summary>
        public float extentRight;
        /// <summary>
        /// 影像下邊緣
        /// </summary>
        public float extentBottom;
        /// <summary>
        /// 透明度色調
        /// </summary>
        public float alphaCutoff;
        /// <summary>
        /// 抗鋸齒等級
        /// </summary>
        public UInt32 MSAA;
        /// <summary>
        /// X軸重複次數
        /// </summary>
        public UInt32 repeatX;
        /// <summary>
        /// Y軸重複次數
        /// </summary>
        public UInt32 repeatY;
        /// <summary>
        /// X軸長度密度
        /// </summary>
        public float densityX;
        /// <summary>
        /// Y軸長度密度
        /// </summary>
        public float densityY;
        /// <summary>
        /// 隨機紋理影像偏移
        /// </summary>
        public float maxRandomOffset;
        /// <summary>
        /// 畫布背景紅色
        /// </summary>
        public float clearRed;
        /// <summary>
        /// 畫布背景藍色
        /// </summary>
        public float clearBlue;
        /// <summary>
        /// 畫布背景綠色
        /// </summary>
        public float clearGreen;
    }
    #endregion
}
