/*
 * Adds a shapefile name, given at construction, and a GML tag name starting empty to the shared
 * pipeline settings.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class PIPELINE_SHP_SRC : PIPELINE_SRC_COMMON
    {
        public string SHPFileName;
        public string GMLTagName;

        public PIPELINE_SHP_SRC(string shpFileName, int srcShpEpsg) : base(srcShpEpsg)
        {
            SHPFileName = shpFileName;
            GMLTagName = "";
        }
    }
}
