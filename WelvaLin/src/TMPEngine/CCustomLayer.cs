/*
 * Reads a layer's draw command from the native engine as text. It returns an empty string when the
 * native call reports failure.
 */
using System;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
    public class CCustomLayer : CLayer
    {
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool CustomLayer_GetDrawCmd(
            UInt64 hLayer,
            out IntPtr retData,
            ref int retLength);

        internal CCustomLayer(CGeoDatabase db, UInt64 hLayer) : base(db, hLayer) { }

        public string DrawCmd
        {
            get
            {
                IntPtr pbyPara;
                int iParaLength = 0;
                if (CustomLayer_GetDrawCmd(m_hLayer, out pbyPara, ref iParaLength))
                {
                    var byPara = new byte[iParaLength];
                    // iParaLength was set by the native call and gives the size of the returned
                    // buffer in bytes.
                    Marshal.Copy(pbyPara, byPara, 0, iParaLength);

                    // The buffer is released only after Marshal.Copy has read from it. Decoding
                    // then works on the managed copy using the platform default encoding.
                    Utility.FreeMem(pbyPara);

                    return System.Text.Encoding.Default.GetString(byPara, 0, iParaLength);
                }
                return "";
            }
        }
    }
}
