/*
 * Holds the settings shared by equipment sources: model file and resource names, a set of Attr
 * string fields, a scale, a default type code and a road shapefile with its EPSG code. The
 * internal constructor sets every field, and SetVarStruct copies every field declared here into a
 * VarStruct under a key equal to the field name. getSourceType lets generic code map a concrete
 * source class to a SOURCE_TYPE.
 */
using WelvaLin.Serialize;
using System;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Base class of equipment source
    /// </summary>
    public class EQUIPMENT_SRC_COMMON
    {
        public bool ModelZIsHeight;
        public string ModelFileName;
        public string ModelTextureFileName;
        public string ModelResourceName;
        public double ModelResourceLOD;
        public int SrcSHPEPSG;
        public string AttrWidth;
        public string AttrDepth;
        public string AttrType;
        public string AttrOrg;
        public string AttrModel;
        public string KVModel;
        public double Scale;
        public int TypeCodeDefault;
        public string RoadSHPFileName;
        public int RoadSHPEPSG;


        /// <summary>
        /// Strings start empty rather than null, Scale is 1.0, ModelZIsHeight is true and
        /// RoadSHPEPSG is 3826; only SrcSHPEPSG comes from the caller.
        /// </summary>
        internal EQUIPMENT_SRC_COMMON(int srcShpEpsg)
        {
            ModelZIsHeight = true;
            SrcSHPEPSG = srcShpEpsg;
            ModelFileName = "";
            ModelTextureFileName = "";
            ModelResourceName = "";
            ModelResourceLOD = 0.0;
            AttrDepth = "";
            AttrWidth = "";
            AttrType = "";
            AttrOrg = "";
            AttrModel = "";
            KVModel = "";
            Scale = 1.0;
            TypeCodeDefault = 0;
            RoadSHPFileName = "";
            RoadSHPEPSG = 3826;
        }

        /// <summary>
        /// Fields added by derived classes, such as SHPFileName, are not written here.
        /// </summary>
        internal void SetVarStruct(VarStruct vs)
        {
            vs["ModelZIsHeight"].Set(ModelZIsHeight);
            vs["ModelFileName"].Set(ModelFileName);
            vs["ModelTextureFileName"].Set(ModelTextureFileName);
            vs["ModelResourceName"].Set(ModelResourceName);
            vs["ModelResourceLOD"].Set(ModelResourceLOD);
            vs["SrcSHPEPSG"].Set(SrcSHPEPSG);
            vs["AttrWidth"].Set(AttrWidth);
            vs["AttrDepth"].Set(AttrDepth);
            vs["AttrType"].Set(AttrType);
            vs["AttrOrg"].Set(AttrOrg);
            vs["AttrModel"].Set(AttrModel);
            vs["KVModel"].Set(KVModel);
            vs["Scale"].Set(Scale);
            vs["TypeCodeDefault"].Set(TypeCodeDefault);
            vs["RoadSHPFileName"].Set(RoadSHPFileName);
            vs["RoadSHPEPSG"].Set(RoadSHPEPSG);
        }
        /// <summary>
        /// Matches the type argument exactly, so a subclass of EQUIPMENT_SHP_SRC, or
        /// EQUIPMENT_SRC_COMMON itself, falls through to SHP like any other unmatched type.
        /// </summary>
        internal static SOURCE_TYPE getSourceType<Src>() where Src : EQUIPMENT_SRC_COMMON
        {
            Type t = typeof(Src);
            if (t.Equals(typeof(EQUIPMENT_SHP_SRC)))
            {
                return SOURCE_TYPE.SHP;
            }
            else if (t.Equals(typeof(EQUIPMENT_SQLSERVER_SRC)))
            {
                return SOURCE_TYPE.SQLSERVER;
            }
            else if (t.Equals(typeof(EQUIPMENT_ORACLE_SRC)))
            {
                return SOURCE_TYPE.ORACLE;
            }

            return SOURCE_TYPE.SHP;
        }
    }
}
