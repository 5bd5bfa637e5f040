/*
 * Adds a shapefile name, given at construction, and a GML tag name starting empty to the shared
 * manhole settings.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class MANHOLE_SHP_SRC : MANHOLE_SRC_COMMON
    {
        public string SHPFileName;
        public string GMLTagName;

        public MANHOLE_SHP_SRC(string shpFileName, int srcShpEpsg) : base(srcShpEpsg)
        {
            SHPFileName = shpFileName;
            GMLTagName = "";
        }
    }
}
