/*
 * Holds the settings for one model source as public fields, with constructors that give every
 * field a default and a method that flattens the settings into a VarStruct. The enum constructor
 * converts the source type to its text form and defers to the string constructor, so both paths
 * share the same defaults. ToVarStruct writes each setting under a key equal to its field name and
 * turns the array fields into VarArray entries, replacing null strings with empty ones.
 */
using System;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Model Set Source
    /// </summary>
    public class MODELSET_SRC
    {
        /// <summary>
        /// Text form of the source type, such as CITYGML; the string constructor stores any value
        /// it is given, not only the five that TypeToString produces.
        /// </summary>
        public string SourceType;
        public string MeshFileName;
        public int MeshEPSG;
        public String[] Attrs;
        public Double OffsetX;
        public Double OffsetY;
        public Double OffsetZ;
        public Double RotateX;
        public Double RotateY;
        public Double RotateZ;
        public Double ScaleX;
        public Double ScaleY;
        public Double ScaleZ;
        public Double PosX;
        public Double PosY;
        public Double PosZ;
        public bool IsAbsHeight;
        /// <summary>
        /// No constructor assigns it, so it starts false, yet ToVarStruct still writes it.
        /// </summary>
        public bool IsExtrude;
        /// <summary>
        /// Gets its default from this initializer rather than from a constructor, so it is 0 unless
        /// set.
        /// </summary>
        public Double ExtensionLength = 0;
        public bool IsCityGMLAdjustHeight; // 是否要壓貼 mesh map
        public bool IsMergeEntity;
        public BUILDING_FILTER_TYPE BuildingFilterType;
        public bool IsGetTerrainOnce;
        public bool IsMask;        
        public string Pattern;        
        /// <summary>
        /// Pairs of patterns; ToVarStruct splits Item1 and Item2 into two parallel arrays.
        /// </summary>
        public Tuple<string, string>[] TexturePatterns;
        public GeoPolygonSet MaskPolygonSet;
        public bool FluctuateUpward;
        public bool FluctuateDownward;
        public double FluctuateDistancePercent;    
        public enum MESH_SOURCE_TYPE
        {
            MESH_SOURCE_NONE = 0,
            MESH_SOURCE_SHP = 1,
            MESH_SOURCE_KMZ = 2,
            MESH_SOURCE_MESH = 3,
            MESH_SOURCE_CITYGML = 4,
            MESH_SOURCE_IFC = 5
        }

        public enum BUILDING_FILTER_TYPE
        {
            /// <summary>
            /// Output all entities.
            /// </summary>
            ALL = 0,
            /// <summary>
            /// CityGML: The dataset, which the 3D building models are divided into building space , floor and other complex type.
            /// </summary>
            BUILDING_SPACE = 1,
            /// <summary>
            /// CityGML: The dataset, which the 3D building models are divided into building space , floor and other complex type.
            /// </summary>
            FLOOR = 2,
            /// <summary>
            /// GCS CityGML: The dataset, which the 3D building models are divided into public and private space.
            /// </summary>
            BASIC_ADMINISTRATIVE_UNIT = 3
        }
        /// <summary>
        /// MESH_SOURCE_NONE and any value outside the enum map to an empty string.
        /// </summary>
        private static string TypeToString(MESH_SOURCE_TYPE sourceType)
        {
            switch (sourceType)
            {
                case MESH_SOURCE_TYPE.MESH_SOURCE_CITYGML:
                    return "CITYGML";
                case MESH_SOURCE_TYPE.MESH_SOURCE_MESH:
                    return "MESH";
                case MESH_SOURCE_TYPE.MESH_SOURCE_KMZ:
                    return "KMZ";
                case MESH_SOURCE_TYPE.MESH_SOURCE_SHP:
                    return "SHP";
                case MESH_SOURCE_TYPE.MESH_SOURCE_IFC:
                    return "IFC";
                default:
                    return "";
            }
        }
        public MODELSET_SRC(MESH_SOURCE_TYPE sourceType) : this(TypeToString(sourceType))
        {

        }

        public MODELSET_SRC(String sourceType)
        {
            this.SourceType = sourceType;
            this.MeshFileName = "";
            this.MeshEPSG = 3826;
            this.Attrs = new String[0];
            this.OffsetX = 0;
            this.OffsetY = 0;
            this.OffsetZ = 0;
            this.RotateX = 0;
            this.RotateY = 0;
            this.RotateZ = 0;
            // Scales start at 1, while offsets, rotations and positions start at 0, the identity
            // value for each.
            this.ScaleX = 1;
            this.ScaleY = 1;
            this.ScaleZ = 1;
            this.PosX = 0;
            this.PosY = 0;
            this.PosZ = 0;
            this.IsAbsHeight = false;
            this.IsCityGMLAdjustHeight = false;
            // IsMergeEntity is the only boolean that defaults to true.
            this.IsMergeEntity = true;
            this.BuildingFilterType = BUILDING_FILTER_TYPE.ALL;
            this.IsGetTerrainOnce = false;
            this.IsMask = false;
            this.TexturePatterns = new Tuple<string, string>[0];
            this.Pattern = "";
            this.MaskPolygonSet = new GeoPolygonSet();
            this.FluctuateUpward = false;
            this.FluctuateDownward = false;
            this.FluctuateDistancePercent = 0;
        }
        /// <summary>
        /// Every scalar field is written unconditionally; the pattern, attribute and mask fields
        /// are written only when present.
        /// </summary>
        internal VarStruct ToVarStruct()
        {
            VarStruct vs = new VarStruct();
            vs["SourceType"].Set(SourceType);
            vs["MeshFileName"].Set(MeshFileName);
            vs["MeshEPSG"].Set(MeshEPSG);
            vs["OffsetX"].Set(OffsetX);
            vs["OffsetY"].Set(OffsetY);
            vs["OffsetZ"].Set(OffsetZ);
            vs["RotateX"].Set(RotateX);
            vs["RotateY"].Set(RotateY);
            vs["RotateZ"].Set(RotateZ);
            vs["ScaleX"].Set(ScaleX);
            vs["ScaleY"].Set(ScaleY);
            vs["ScaleZ"].Set(ScaleZ);
            vs["PosX"].Set(PosX);
            vs["PosY"].Set(PosY);
            vs["PosZ"].Set(PosZ);
            vs["IsAbsHeight"].Set(IsAbsHeight);
            vs["IsExtrude"].Set(IsExtrude);
            vs["IsCityGMLAdjustHeight"].Set(IsCityGMLAdjustHeight);
            vs["IsMergeEntity"].Set(IsMergeEntity);
            // The enum is stored by its integer value, for example FLOOR as 2.
            vs["BuildingFilterType"].Set((int)BuildingFilterType);
            vs["IsGetTerrainOnce"].Set(IsGetTerrainOnce);
            vs["IsMask"].Set(IsMask);
            vs["Pattern"].Set(Pattern);
            vs["FluctuateUpward"].Set(FluctuateUpward);
            vs["FluctuateDownward"].Set(FluctuateDownward);
            vs["FluctuateDistancePercent"].Set(FluctuateDistancePercent);
            vs["ExtensionLength"].Set(ExtensionLength);

            // TexturePatterns is skipped when null or empty, so neither key appears; Attrs below
            // is still written when empty, as a zero-length array.
            if (TexturePatterns != null && TexturePatterns.Length > 0)
            {
                VarArray textureSourcePatterns = vs["TexturePatterns_Item1"].CreateArray(TexturePatterns.Length);
                VarArray texturePattern2 = vs["TexturePatterns_Item2"].CreateArray(TexturePatterns.Length);
                for (int i = 0; i < TexturePatterns.Length; i++)
                {
                    Tuple<string, string> texture = TexturePatterns[i];
                    // A null tuple or a null component becomes an empty string, so both arrays
                    // keep one entry per pattern and stay index-aligned.
                    string sourcePattern = texture == null ? "" : texture.Item1;
                    string pattern = texture == null ? "" : texture.Item2;
                    textureSourcePatterns[i].Set(sourcePattern == null ? "" : sourcePattern);
                    texturePattern2[i].Set(pattern == null ? "" : pattern);
                }
            }

            if (Attrs != null)
            {
                VarArray vaAttrs = vs["Attrs"].CreateArray(Attrs.Length);
                for (int i = 0; i < Attrs.Length; ++i)
                {
                    // Null attributes are written as empty strings, so array positions stay equal
                    // to those in Attrs.
                    vaAttrs[i].Set(Attrs[i] == null ? "" : Attrs[i]);
                }
            }
           
            // The constructor creates an empty polygon set, so this key is written unless a caller
            // sets the field to null.
            if (MaskPolygonSet != null)
                vs["MaskPolygonSet"].Set(MaskPolygonSet);

            return vs;
        }
    }
}
