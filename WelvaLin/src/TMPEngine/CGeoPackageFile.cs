/*
 * Lists the layer names held in a GeoPackage file by calling the native reader and decoding its
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace WelvaLin.TMPEngine
{
    public class CGeoPackageFile
    {
        [DllImport("TileMapEngine_64.dll", EntryPoint = "GeoPackageFile_GetLayerAll", CharSet = CharSet.Ansi)]
        private static extern bool GeoPackageFile_GetLayerAll(string path, out IntPtr bufferTexts, out IntPtr bufferLengths, out Int32 count);

        [Obsolete]
        public static bool GetLayerAll(string path, out List<string> layerNames)
        {
            Utility.LoadProductLibraryDlls();
            bool retVal = false;
            layerNames = new List<string>();

            // The native side returns all names as one byte run plus an array of count byte
            // lengths. Both buffers are copied to managed arrays and freed before decoding.
            // Example: lengths [3, 5] sum to 8 bytes, and the names come from bytes 0–2 and 3–7,
            // each decoded as Big5. A count of 0 yields an empty list and true; a failed call
            // returns false with an empty list.
            if (GeoPackageFile_GetLayerAll(path, out IntPtr bufferTexts, out IntPtr bufferLengths, out Int32 count))
            {
                int[] arrLength = new int[count];
                Marshal.Copy(bufferLengths, arrLength, 0, count);
                int allLength = arrLength.Sum();
                byte[] arrb = new byte[allLength];
                Marshal.Copy(bufferTexts, arrb, 0, allLength);
                WelvaLin.TMPEngine.Utility.FreeMem(bufferTexts);
                WelvaLin.TMPEngine.Utility.FreeMem(bufferLengths);
                int length = 0;
                for (int i = 0; i < count; i++)
                {
                    layerNames.Add(System.Text.Encoding.GetEncoding("big5").GetString(arrb, length, arrLength[i]));
                    length += arrLength[i];
                }
                retVal = true;
            }
            return retVal;
        }
    }
}
