/*
 * Holds the settings shared by manhole sources: texture file and resource names, a long set of
 * Attr string fields, numeric defaults, unit factors and min/max limits, and a road shapefile with
 * its EPSG code. Defaults come from two places. Field initializers set the depth, width, unit,
 * maximum and road EPSG values, and the internal constructor sets most strings to empty and stores
 * the caller's SrcSHPEPSG. SetVarStruct copies every field declared here into a VarStruct keyed by
 * field name, and getSourceType maps the concrete source class to SHP, SQLSERVER or ORACLE.
 */
using WelvaLin.Serialize;
using System;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Base class of manhole source
    /// </summary>
    public class MANHOLE_SRC_COMMON
    {
        public string TextureFileName;
        public string RectTextureFileName;
        public string TextureResourceName;
        public string RectTextureResourceName;
        public int SrcSHPEPSG;
        public string AttrWidth;
        public string AttrHeight;
        public string AttrDepth;
        public string AttrType;
        public string AttrSizeUnit;
        public string AttrOrg;
        public string AttrUndergroundDepthEnable;
        public string AttrUndergroundDepth;
        public string AttrTexture;
        public string AttrBaseRot;
        public string AttrBaseTypeCode;
        public string AttrBaseLength;
        public string AttrBaseWidth;
        public string AttrBaseHeight;
        public string AttrTRHeight;
        public string AttrTRWidth;
        public string AttrTHHeight;
        public string AttrTHBWidth;
        public string AttrAPHeight;
        public string AttrBPBSHeight;
        public string AttrBPBSWidth;
        public string KVTexture;

        /// <summary>
        /// These fields have no initializer and the constructor leaves them untouched, so each
        /// numeric one starts at 0; HeightDefault and HeightMin are therefore 0 while HeightMax is
        /// 3.
        /// </summary>
        public double HeightDefault;
        public double HeightMin;
        public double UndergroundDepthDefault;
        public int TypeCodeDefault;
        public double BaseRotDefault;
        public int BaseTypeCodeDefault;
        public double BaseLengthDefault;
        public double BaseWidthDefault;
        public double BaseHeightDefault;
        public double TRHeightDefault;
        public double THHeightDefault;
        public double THBWidthDefault;
        public double APHeightDefault;
        public double BPBSHeightDefault;
        public double BPBSWidthDefault;
        public string RoadSHPFileName;

        /// <summary>
        /// Initializers run before the constructor body, and the body does not assign these, so
        /// they keep these values. For example, DepthDefault 1.5 lies within DepthMin 0.5 and
        /// DepthMax 10, and WidthDefault 0.5 lies within WidthMin 0.15 and WidthMax 3.
        /// </summary>
        public double DepthDefault = 1.5;
        public double DepthUnit = 1;
        public double DepthMax = 10;
        public double DepthMin = 0.5;
        public double WidthDefault = 0.5;
        public double WidthUnit = 1;
        public double WidthMax = 3;
        public double WidthMin = 0.15;
        public double HeightUnit = 1;
        public double HeightMax = 3;
        public double ComplexUnit = 0.01;
        public int RoadSHPEPSG = 3826;


        /// <summary>
        /// Only SrcSHPEPSG comes from the caller; the initializer values above are already in place
        /// when this body runs.
        /// </summary>
        internal MANHOLE_SRC_COMMON(int srcShpEpsg)
        {
            TextureFileName = "";
            RectTextureFileName = "";
            TextureResourceName = "";
            RectTextureResourceName = "";
            SrcSHPEPSG = srcShpEpsg;
            AttrDepth = "";
            AttrWidth = "";
            AttrHeight = "";
            AttrType = "";
            AttrSizeUnit = "";
            AttrOrg = "";
            AttrUndergroundDepthEnable = "";
            AttrUndergroundDepth = "";
            AttrTexture = "";
            KVTexture = "";
            AttrBaseRot = "";
            AttrBaseTypeCode = "";
            AttrBaseLength = "";
            AttrBaseWidth = "";
            AttrBaseHeight = "";
            AttrTRHeight = "";
            AttrTHHeight = "";
            AttrTHBWidth = "";
            AttrAPHeight = "";
            AttrBPBSHeight = "";
            AttrBPBSWidth = "";
        }

        /// <summary>
        /// Writes every field declared in this class under a key equal to its name; the key order
        /// does not follow the declaration order. Fields of derived classes, such as SHPFileName,
        /// are not included.
        /// </summary>
        internal void SetVarStruct(VarStruct vs)
        {
            vs["TextureFileName"].Set(TextureFileName);
            vs["RectTextureFileName"].Set(RectTextureFileName);
            vs["TextureResourceName"].Set(TextureResourceName);
            vs["RectTextureResourceName"].Set(RectTextureResourceName);
            vs["SrcSHPEPSG"].Set(SrcSHPEPSG);
            vs["AttrWidth"].Set(AttrWidth);
            vs["AttrDepth"].Set(AttrDepth);
            vs["AttrHeight"].Set(AttrHeight);
            vs["AttrType"].Set(AttrType);
            vs["AttrSizeUnit"].Set(AttrSizeUnit);
            vs["AttrOrg"].Set(AttrOrg);
            vs["AttrUndergroundDepthEnable"].Set(AttrUndergroundDepthEnable);
            vs["AttrUndergroundDepth"].Set(AttrUndergroundDepth);
            vs["AttrTexture"].Set(AttrTexture);
            vs["AttrBaseRot"].Set(AttrBaseRot);
            vs["AttrBaseTypeCode"].Set(AttrBaseTypeCode);
            vs["AttrBaseLength"].Set(AttrBaseLength);
            vs["AttrBaseWidth"].Set(AttrBaseWidth);
            vs["AttrBaseHeight"].Set(AttrBaseHeight);
            vs["AttrTRHeight"].Set(AttrTRHeight);
            vs["AttrTRWidth"].Set(AttrTRWidth);
            vs["AttrTHHeight"].Set(AttrTHHeight);
            vs["AttrTHBWidth"].Set(AttrTHBWidth);
            vs["AttrAPHeight"].Set(AttrAPHeight);
            vs["AttrBPBSHeight"].Set(AttrBPBSHeight);
            vs["AttrBPBSWidth"].Set(AttrBPBSWidth);
            vs["KVTexture"].Set(KVTexture);
            vs["DepthDefault"].Set(DepthDefault);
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
            vs["UndergroundDepthDefault"].Set(UndergroundDepthDefault);
            vs["TypeCodeDefault"].Set(TypeCodeDefault);
            vs["BaseRotDefault"].Set(BaseRotDefault);
            vs["BaseTypeCodeDefault"].Set(BaseTypeCodeDefault);
            vs["BaseLengthDefault"].Set(BaseLengthDefault);
            vs["BaseWidthDefault"].Set(BaseWidthDefault);
            vs["BaseHeightDefault"].Set(BaseHeightDefault);
            vs["TRHeightDefault"].Set(TRHeightDefault);
            vs["THHeightDefault"].Set(THHeightDefault);
            vs["THBWidthDefault"].Set(THBWidthDefault);
            vs["APHeightDefault"].Set(APHeightDefault);
            vs["BPBSHeightDefault"].Set(BPBSHeightDefault);
            vs["BPBSWidthDefault"].Set(BPBSWidthDefault);
            vs["ComplexUnit"].Set(ComplexUnit);
            vs["RoadSHPFileName"].Set(RoadSHPFileName);
            vs["RoadSHPEPSG"].Set(RoadSHPEPSG);
        }

        /// <summary>
        /// Matches the type argument exactly; subclasses and MANHOLE_SRC_COMMON itself fall through
        /// to SHP.
        /// </summary>
        internal static SOURCE_TYPE getSourceType<Src>() where Src : MANHOLE_SRC_COMMON
        {
            Type t = typeof(Src);
            if (t.Equals(typeof(MANHOLE_SHP_SRC)))
            {
                return SOURCE_TYPE.SHP;
            }
            else if (t.Equals(typeof(MANHOLE_SQLSERVER_SRC)))
            {
                return SOURCE_TYPE.SQLSERVER;
            }
            else if (t.Equals(typeof(MANHOLE_ORACLE_SRC)))
            {
                return SOURCE_TYPE.ORACLE;
            }

            return SOURCE_TYPE.SHP;
        }
    }
}
