using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// <para>en: Class for parameters for source of model.</para>
    /// <para>中: 模型來源參數類。</para>
    /// </summary>
    public class MODEL_SRC
    {
        /// <summary>
        /// <para>en: Enumerates the models'formats.</para>
        /// <para>中: 枚舉模型的格式。</para>
        /// </summary>
        public enum MESH_SOURCE_TYPE
        {
            /// <summary>
            /// <para>en: Reserved for future use.</para>
            /// <para>中: 保留供將來使用。</para>
            /// </summary>
            MESH_SOURCE_NONE,

            /// <summary>
            /// <para>en: Google KMZ.</para>
            /// <para>中: Google KMZ。</para>
            /// </summary>
            MESH_SOURCE_KMZ,

            /// <summary>
            /// <para>en: General 3D models such as .x3z, .x3d, .3ds, etc.</para>
            /// <para>中: 一般的3D模型，如 .x3z, .x3d, .3ds等</para>
            /// </summary>
            MESH_SOURCE_MESH,

            /// <summary>
            /// <para>en: OpenGIS® City Geography Markup Language.</para>
            /// <para>中: OpenGIS® 城市地理標記語言。</para>
            /// </summary>
            MESH_SOURCE_CITYGML,

            /// <summary>
            /// <para>en: Locnar OBJ.</para>
            /// <para>中: Locnar OBJ。</para>
            /// </summary>
            MESH_SOURCE_HUGE,

            /// <summary>
            /// <para>en: Building information modeling.</para>
            /// <para>中: 建築資訊模型。</para>
            /// </summary>
            MESH_SOURCE_IFC
        }

        /// <summary>
        /// <para>en: Enumerates the source's coordinate type.</para>
        /// <para>中: 枚舉源的座標類型。</para>
        /// </summary>
        public enum MESH_COOR_TYPE
            {
            MESH_COOR_LHS_Y_UP,
            MESH_COOR_LHS_Z_UP,
            MESH_COOR_RHS_Y_UP,
            MESH_COOR_RHS_Z_UP
            }

        /// <summary>
        /// <para>en: The source type.</para>
        /// <para>中: 來源類型.</para>
        /// </summary>
        public string SourceType = "";
        /// <summary>
        /// <para>en: The file path for the model.</para>
        /// <para>中: 模型的檔案路徑。</para>
        /// </summary>
        public string FileName = "";
        /// <summary>
        /// <para>en: The SRID of the model, the default is 3826.</para>
        /// <para>中: 模型的SRID，默認為3826。</para>
        /// </summary>
        public int MeshEPSG = 3826;
        /// <summary>
        /// <para>en: Names of custom attributes.</para>
        /// <para>中: 自定義屬性名稱。</para>
        /// </summary>
        public string[] Attrs = new string[0];
        /// <summary>
        /// <para>en: Gets or Sets the horizontal offset of the model.</para>
        /// <para>中: 獲取或設置模型的水平偏移。</para>
        /// </summary>
        public double OffsetX = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the longitudinal offset of the model.</para>
        /// <para>中: 獲取或設置模型的縱向偏移量。</para>
        /// </summary>
        public double OffsetY = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the vertical offset of the model.</para>
        /// <para>中: 獲取或設置模型的垂直偏移。</para>
        /// </summary>
        public double OffsetZ = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the horizontal position, the default is 0.0.</para>
        /// <para>中: 獲取或設置水平位置，默認為0.0。</para>
        /// </summary>
        public double PosX = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the longitudinal position, the default is 0.0.</para>
        /// <para>中: 獲取或設置縱向位置，預設為0.0。</para>
        /// </summary>
        public double PosY = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the vertical position, the default is 0.0.</para>
        /// <para>中: 獲取或設置垂直位置，默認為0.0。</para>
        /// </summary>
        public double PosZ = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the value of rotation around the X-axis, the default is 0.0.</para>
        /// <para>中: 獲取或設置繞 X 軸旋轉的值，默認為 0.0。</para>
        /// </summary>
        public double RotateX = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the value of rotation around the Y-axis, the default is 0.0.</para>
        /// <para>中: 獲取或設置繞 Y 軸旋轉的值，預設為 0.0。</para>
        /// </summary>
        public double RotateY = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the value of rotation around the Z-axis, the default is 0.0.</para>
        /// <para>中: 獲取或設置繞 Z 軸旋轉的值，默認為 0.0。</para>
        /// </summary>
        public double RotateZ = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the value of the overall rotation, the default is 0.0.</para>
        /// <para>中: 獲取或設置整體旋轉的值，默認為 0.0。</para>
        /// </summary>
        public double Rotate = 0.0;
        /// <summary>
        /// <para>en: Gets or Sets the X factor for scaling, the default is 1.0.</para>
        /// <para>中: 獲取或設置縮放的 X 因子，默認為 1.0。</para>
        /// </summary>
        public double ScaleX = 1.0;
        /// <summary>
        /// <para>en: Gets or Sets the Y factor for scaling, the default is 1.0.</para>
        /// <para>中: 獲取或設置縮放的 Y 因子，默認為 1.0。</para>
        /// </summary>
        public double ScaleY = 1.0;
        /// <summary>
        /// <para>en: Gets or Sets the Z factor for scaling, the default is 1.0.</para>
        /// <para>中: 獲取或設置縮放的 Z 因子，默認為 1.0。</para>
        /// </summary>
        public double ScaleZ = 1.0;
        /// <summary>
        /// <para>en: Gets or Sets the factor for overall scaling, the default is 1.0.</para>
        /// <para>中: 獲取或設置整體縮放的因子，預設為 1.0。</para>
        /// </summary>
        public double Scale = 1.0;
        /// <summary>
        /// <para>en: Gets or Sets whether it is the absolute height.</para>
        /// <para>中: 獲取或設置它是否是絕對高度。</para>
        /// </summary>
        public bool IsAbsHeight = false;
        /// <summary>
        /// <para>en: Gets or Sets the coordinate type, the default is Z up and right-handed cood.</para>
        /// <para>中: 獲取或設置坐標類型，默認為右手坐標且 Z 向上。</para>
        /// </summary>
        public MESH_COOR_TYPE CoorType = MESH_COOR_TYPE.MESH_COOR_RHS_Z_UP;
        /// <summary>
        /// <para>en: Gets or Sets whether only model export, sample points will only attach elevation.</para>
        /// <para>中: 獲取或設置是否僅導出模型，點將僅附加高度。</para>
        /// </summary>
        public bool IsLod = true;

        /// <summary>
        /// Maps the enum to the strings ToVarStruct switches on. NONE and unknown values give "",
        /// which ToVarStruct rejects.
        /// </summary>
        private static string ToStringType(MESH_SOURCE_TYPE sourceType)
        {
            switch (sourceType)
            {
                case MESH_SOURCE_TYPE.MESH_SOURCE_CITYGML:
                    return "CITYGML";
                case MESH_SOURCE_TYPE.MESH_SOURCE_KMZ:
                    return "KMZ";
                case MESH_SOURCE_TYPE.MESH_SOURCE_MESH:
                    return "MESH";
                case MESH_SOURCE_TYPE.MESH_SOURCE_HUGE:
                    // MESH_SOURCE_HUGE is sent as "OBJ", so the enum name and the wire string
                    // differ.
                    return "OBJ";
                case MESH_SOURCE_TYPE.MESH_SOURCE_IFC:
                    return "IFC";
            }
            return "";
        }

        /// <summary>
        /// <para> en: Constructor use enum type.</para>
        /// <para> 中: 使用枚舉類型的構造函數。</para>
        /// </summary>
        /// <param name="sourceType">
        /// <para>en: Model's source type.</para>
        /// <para>中: 模型的源类型。</para>
        /// </param>
        public MODEL_SRC(MESH_SOURCE_TYPE sourceType) : this(ToStringType(sourceType))
        {

        }

        /// <summary>
        /// <para> en: Constructor use string type.</para>
        /// <para> 中: 使用字串類型的構造函數</para>
        /// </summary>
        /// <param name="sourceType">
        /// <para>en: Model's source type.</para>
        /// <para>中: 模型的源类型。</para>
        /// </param>
        public MODEL_SRC(string sourceType)
        {
            // The string constructor takes any value, but only KMZ, MESH, CITYGML, OBJ and IFC
            // serialize. Any other value makes ToVarStruct return null.
            SourceType = sourceType;
            FileName = "";
            MeshEPSG = 3826;
            Attrs = new string[0];
            OffsetX = OffsetY = OffsetZ = 0.0;
            PosX = PosY = PosZ = 0.0;
            RotateX = RotateY = RotateZ = 0.0;
            Rotate = 0.0;
            ScaleX = ScaleY = ScaleZ = 1.0;
            Scale = 1.0;
            IsAbsHeight = false;
            CoorType = MESH_COOR_TYPE.MESH_COOR_RHS_Z_UP;
            IsLod = true;
        }

        /// <summary>
        /// Each source type sends only its own subset of fields. For example, Scale and Rotate go
        /// only with OBJ, and ScaleX/Y/Z only with MESH.
        /// </summary>
        internal VarStruct ToVarStruct()
        {
            VarStruct vs = new VarStruct();
            vs["SourceType"].Set(this.SourceType);
            switch (this.SourceType)
            {
                case "KMZ":
                    // Null entries in Attrs are sent as empty strings. Attrs itself must not be
                    // null.
                    VarArray arrayKmz = vs["Attrs"].CreateArray(this.Attrs.Length);
                    for (int i = 0; i < this.Attrs.Length; ++i)
                        arrayKmz[i].Set(this.Attrs[i] == null ? "" : this.Attrs[i]);
                    break;
                case "MESH":
                    VarArray arrayMesh = vs["Attrs"].CreateArray(this.Attrs.Length);
                    for (int i = 0; i < this.Attrs.Length; ++i)
                        arrayMesh[i].Set(this.Attrs[i] == null ? "" : this.Attrs[i]);
                    vs["MeshEPSG"].Set(this.MeshEPSG);
                    vs["OffsetX"].Set(this.OffsetX);
                    vs["OffsetY"].Set(this.OffsetY);
                    vs["OffsetZ"].Set(this.OffsetZ);
                    vs["PosX"].Set(this.PosX);
                    vs["PosY"].Set(this.PosY);
                    vs["PosZ"].Set(this.PosZ);
                    vs["RotateX"].Set(this.RotateX);
                    vs["RotateY"].Set(this.RotateY);
                    vs["RotateZ"].Set(this.RotateZ);
                    vs["ScaleX"].Set(this.ScaleX);
                    vs["ScaleY"].Set(this.ScaleY);
                    vs["ScaleZ"].Set(this.ScaleZ);
                    vs["IsAbsHeight"].Set(this.IsAbsHeight);
                    break;
                case "CITYGML":
                    VarArray arrayCityGml = vs["Attrs"].CreateArray(this.Attrs.Length);
                    for (int i = 0; i < this.Attrs.Length; ++i)
                        arrayCityGml[i].Set(this.Attrs[i] == null ? "" : this.Attrs[i]);
                    vs["MeshEPSG"].Set(this.MeshEPSG);
                    break;
                case "OBJ":
                    // The coordinate type is sent as its enum index, so reordering MESH_COOR_TYPE
                    // changes the meaning.
                    vs["CoorType"].Set((int)this.CoorType);
                    vs["PosX"].Set(this.PosX);
                    vs["PosY"].Set(this.PosY);
                    vs["PosZ"].Set(this.PosZ);
                    vs["IsAbsHeight"].Set(this.IsAbsHeight);
                    vs["OffsetX"].Set(this.OffsetX);
                    vs["OffsetY"].Set(this.OffsetY);
                    vs["OffsetZ"].Set(this.OffsetZ);
                    vs["Rotate"].Set(this.Rotate);
                    vs["Scale"].Set(this.Scale);
                    vs["MeshEPSG"].Set(this.MeshEPSG);
                    break;
                case "IFC":
                    vs["MeshEPSG"].Set(this.MeshEPSG);
                    vs["OffsetX"].Set(this.OffsetX);
                    vs["OffsetY"].Set(this.OffsetY);
                    vs["OffsetZ"].Set(this.OffsetZ);
                    vs["PosX"].Set(this.PosX);
                    vs["PosY"].Set(this.PosY);
                    vs["PosZ"].Set(this.PosZ);
                    vs["RotateX"].Set(this.RotateX);
                    vs["RotateY"].Set(this.RotateY);
                    vs["RotateZ"].Set(this.RotateZ);
                    vs["IsAbsHeight"].Set(this.IsAbsHeight);
                    break;
                default:
                    // An unrecognized type returns null before FileName is set. NewEntity then
                    // rejects the source.
                    return null;
            }
            // FileName and IsLod are sent for every recognized type.
            vs["FileName"].Set(this.FileName);
            vs["IsLod"].Set(this.IsLod);
            return vs;
        }
    }
}
