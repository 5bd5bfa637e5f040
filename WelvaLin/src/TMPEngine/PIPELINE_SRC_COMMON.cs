/*
 * Holds the settings shared by pipeline sources: Attr string fields, depth, width and height
 * defaults with their units and limits, a maximum length, and default codes for type, form and
 * sub-pipeline count. Unlike the equipment and manhole settings, it has no road shapefile fields.
 * The internal constructor assigns every field, SetVarStruct copies every field declared here into
 * a VarStruct keyed by field name, and getSourceType maps the concrete class to a SOURCE_TYPE.
 */
using WelvaLin.Serialize;
using System;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Base class of pipeline source
    /// </summary>
    public class PIPELINE_SRC_COMMON
    {
        public int SrcSHPEPSG;
        public string AttrWidth;
        public string AttrHeight;
        public string AttrStartDepth;
        public string AttrEndDepth;
        public string AttrType;
        public string AttrForm;
        public string AttrSizeUnit;
        public string AttrMaterial;
        public string AttrSubPipelineCount;
        public string AttrOrg;

        public double StartDepthDefault;
        public double EndDepthDefault;
        public double DepthUnit;
        public double DepthMax;
        public double DepthMin;
        public double WidthDefault;
        public double WidthUnit;
        public double WidthMax;
        public double WidthMin;
        public double HeightUnit;
        public double HeightDefault;
        public double HeightMax;
        public double HeightMin;
        public double LengthMax;

        public int TypeCodeDefault;
        public int FormDefault;
        public int SubPipelineCountDefault;

        /// <summary>
        /// Only SrcSHPEPSG comes from the caller. AttrType is the one string that does not start
        /// empty; it defaults to "CategCode".
        /// </summary>
        internal PIPELINE_SRC_COMMON(int srcShpEpsg)
        {
            SrcSHPEPSG = srcShpEpsg;
            AttrWidth = "";
            AttrHeight = "";
            AttrStartDepth = "";
            AttrEndDepth = "";
            AttrType = "CategCode";
            AttrForm = "";
            AttrSizeUnit = "";
            AttrMaterial = "";
            AttrSubPipelineCount = "";
            AttrOrg = "";

            // Both depth defaults of 1.5 lie within DepthMin 0 and DepthMax 20, WidthDefault 0.5
            // lies within 0.05 and 5, and HeightDefault equals HeightMin at 0, with HeightMax 5.
            // The three unit factors start at 1 and LengthMax at 3000.
            StartDepthDefault = 1.5;
            EndDepthDefault = 1.5;
            DepthUnit = 1;
            DepthMax = 20;
            DepthMin = 0;
            WidthDefault = 0.5;
            WidthUnit = 1;
            WidthMax = 5;
            WidthMin = 0.05;
            HeightDefault = 0;
            HeightUnit = 1;
            HeightMax = 5;
            HeightMin = 0;
            LengthMax = 3000;

            TypeCodeDefault = 0;
            FormDefault = 0;
            SubPipelineCountDefault = 0;
        }

        /// <summary>
        /// Fields of derived classes, such as SHPFileName, are not written here.
        /// </summary>
        internal void SetVarStruct(VarStruct vs)
        {
            vs["SrcSHPEPSG"].Set(SrcSHPEPSG);
            vs["AttrWidth"].Set(AttrWidth);
            vs["AttrHeight"].Set(AttrHeight);
            vs["AttrStartDepth"].Set(AttrStartDepth);
            vs["AttrEndDepth"].Set(AttrEndDepth);
            vs["AttrType"].Set(AttrType);
            vs["AttrForm"].Set(AttrForm);
            vs["AttrSizeUnit"].Set(AttrSizeUnit);
            vs["AttrMaterial"].Set(AttrMaterial);
            vs["AttrSubPipelineCount"].Set(AttrSubPipelineCount);
            vs["AttrOrg"].Set(AttrOrg);
            vs["StartDepthDefault"].Set(StartDepthDefault);
            vs["EndDepthDefault"].Set(EndDepthDefault);
            vs["DepthUnit"].Set(DepthUnit);
            vs["DepthMax"].Set(DepthMax);
            vs["DepthMin"].Set(DepthMin);
            vs["WidthDefault"].Set(WidthDefault);
            vs["WidthUnit"].Set(WidthUnit);
            vs["WidthMax"].Set(WidthMax);
            vs["WidthMin"].Set(WidthMin);
            vs["HeightUnit"].Set(HeightUnit);
            vs["HeightDefault"].Set(HeightDefault);
            vs["HeightMax"].Set(HeightMax);
            vs["HeightMin"].Set(HeightMin);
            vs["LengthMax"].Set(LengthMax);
            vs["TypeCodeDefault"].Set(TypeCodeDefault);
            vs["FormDefault"].Set(FormDefault);
            vs["SubPipelineCountDefault"].Set(SubPipelineCountDefault);
        }

        /// <summary>
        /// Matches the type argument exactly; subclasses and PIPELINE_SRC_COMMON itself fall
        /// through to SHP.
        /// </summary>
        internal static SOURCE_TYPE getSourceType<Src>() where Src : PIPELINE_SRC_COMMON
        {
            Type t = typeof(Src);
            if (t.Equals(typeof(PIPELINE_SHP_SRC)))
            {
                return SOURCE_TYPE.SHP;
            }
            else if (t.Equals(typeof(PIPELINE_SQLSERVER_SRC)))
            {
                return SOURCE_TYPE.SQLSERVER;
            }
            else if (t.Equals(typeof(PIPELINE_ORACLE_SRC)))
            {
                return SOURCE_TYPE.ORACLE;
            }

            return SOURCE_TYPE.SHP;
        }
    }
}
