/*
 * Adds a shapefile name, given at construction, and a GML tag name starting empty to the shared
 * equipment settings.
 */
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    public class EQUIPMENT_SHP_SRC : EQUIPMENT_SRC_COMMON
    {
        public string SHPFileName;
        public string GMLTagName;

        public EQUIPMENT_SHP_SRC(string shpFileName, int srcShpEpsg) : base(srcShpEpsg)
        {
            SHPFileName = shpFileName;
            GMLTagName = "";
        }
    }
}
