/*
 * Converts between System.Drawing.Color and hex text of the form #RRGGBB or #AARRGGBB.
 */
using System;
using System.Drawing;

namespace WelvaLin.Serialize
{
    public class VarConverter
    {
        /// <summary>
        /// Accepts #RRGGBB, with alpha defaulting to 255, or #AARRGGBB; any other prefix or length
        /// gives Color.Black. A digit pair that fails to parse ends parsing silently, so pairs
        /// before it keep their values and the rest stay 0. For example, #12ZZ34 gives R 18, G 0
        /// and B 0.
        /// </summary>
        public static Color ToColor(string s)
        {
            if (!s.StartsWith("#"))
                return Color.Black;
            if (s.Length != 7 && s.Length != 9)
                return Color.Black;

            int A = 0xFF;
            int R = 0;
            int G = 0;
            int B = 0;

            try
            {
                if (s.Length == 7)
                {
                    string r = s.Substring(1, 2);
                    string g = s.Substring(3, 2);
                    string b = s.Substring(5, 2);
                    R = int.Parse(r, System.Globalization.NumberStyles.HexNumber);
                    G = int.Parse(g, System.Globalization.NumberStyles.HexNumber);
                    B = int.Parse(b, System.Globalization.NumberStyles.HexNumber);
                }
                else if (s.Length == 9)
                {
                    string a = s.Substring(1, 2);
                    string r = s.Substring(3, 2);
                    string g = s.Substring(5, 2);
                    string b = s.Substring(7, 2);
                    A = int.Parse(a, System.Globalization.NumberStyles.HexNumber);
                    R = int.Parse(r, System.Globalization.NumberStyles.HexNumber);
                    G = int.Parse(g, System.Globalization.NumberStyles.HexNumber);
                    B = int.Parse(b, System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch (Exception)
            {
            }

            return Color.FromArgb(A,R,G,B);
        }

        /// <summary>
        /// Always writes the eight-digit, alpha-first form, so #FF0000 read by ToColor comes back
        /// as #FFFF0000.
        /// </summary>
        public static string FromColor(Color clr)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", 
                clr.A,
                clr.R,
                clr.G,
                clr.B);
        }
    }
}
