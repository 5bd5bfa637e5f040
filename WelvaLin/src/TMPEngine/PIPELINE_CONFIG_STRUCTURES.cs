/*
 * Holds configuration records for a conversion step. Six classes pair a connection string (ODBC or
 * TNS) with a user name, a password, a SHPName and a source EPSG code, split into pipeline,
 * manhole and equipment kinds. The EPSG code goes to each class's base constructor. Three structs
 * hold styling rules: a regex with a color, a unit name with a scale factor, and a regex with
 * texture paths and metallic and roughness factors.
 */
using System.Drawing;


namespace WelvaLin.TMPEngine
{
    public class PIPELINE_SQLSERVER_SRC : PIPELINE_SRC_COMMON
    {
        public string ODBC;
        public string UserName;
        public string Password;
        public string SHPName;

        /// <summary>
        /// Only srcShpEpsg goes to the base constructor. The other four arguments are stored
        /// exactly as given, with no null check, unlike the struct constructors below.
        /// </summary>
        public PIPELINE_SQLSERVER_SRC(string odbc, string userName, string password, string shpName, int srcShpEpsg) : base(srcShpEpsg)
        {
            ODBC = odbc;
            SHPName = shpName;
            UserName = userName;
            Password = password;
        }
    }

    public class MANHOLE_SQLSERVER_SRC : MANHOLE_SRC_COMMON
    {
        public string ODBC;
        public string UserName;
        public string Password;
        public string SHPName;

        public MANHOLE_SQLSERVER_SRC(string odbc, string userName, string password, string shpName, int srcShpEpsg) : base(srcShpEpsg)
        {
            ODBC = odbc;
            SHPName = shpName;
            UserName = userName;
            Password = password;
        }
    }

    public class EQUIPMENT_SQLSERVER_SRC : EQUIPMENT_SRC_COMMON
    {
        public string ODBC;
        public string UserName;
        public string Password;
        public string SHPName;

        /// <summary>
        /// Same shape as the pipeline and manhole variants; only the base class differs.
        /// </summary>
        public EQUIPMENT_SQLSERVER_SRC(string odbc, string userName, string password, string shpName, int srcShpEpsg) : base(srcShpEpsg)
        {
            ODBC = odbc;
            SHPName = shpName;
            UserName = userName;
            Password = password;
        }
    }


    public class PIPELINE_ORACLE_SRC : PIPELINE_SRC_COMMON
    {
        public string TNS;
        public string UserName;
        public string Password;
        public string SHPName;

        /// <summary>
        /// Mirrors the ODBC variant, but TNS holds the connection target instead of ODBC.
        /// </summary>
        public PIPELINE_ORACLE_SRC(string tns, string userName, string password, string shpName, int srcShpEpsg) : base(srcShpEpsg)
        {
            TNS = tns;
            SHPName = shpName;
            UserName = userName;
            Password = password;
        }
    }

    public class MANHOLE_ORACLE_SRC : MANHOLE_SRC_COMMON
    {
        public string TNS;
        public string UserName;
        public string Password;
        public string SHPName;

        public MANHOLE_ORACLE_SRC(string tns, string userName, string password, string shpName, int srcShpEpsg) : base(srcShpEpsg)
        {
            TNS = tns;
            SHPName = shpName;
            UserName = userName;
            Password = password;
        }
    }

    public class EQUIPMENT_ORACLE_SRC : EQUIPMENT_SRC_COMMON
    {
        public string TNS;
        public string UserName;
        public string Password;
        public string SHPName;

        public EQUIPMENT_ORACLE_SRC(string tns, string userName, string password, string shpName, int srcShpEpsg) : base(srcShpEpsg)
        {
            TNS = tns;
            SHPName = shpName;
            UserName = userName;
            Password = password;
        }
    }

    public struct TYPE_GROUP
    {
        public string Name; //color mapping name
        public string Regex; //regular expression
        /// <summary>
        /// Color is a System.Drawing value type, so unlike the two strings it needs no null
        /// handling.
        /// </summary>
        public Color Color;

        public TYPE_GROUP(string name, string regex, Color color)
        {
            // Null becomes an empty string, so fields set through this constructor are never null.
            // A default-constructed TYPE_GROUP still has null strings.
            this.Name = name == null ? "" : name;
            this.Regex = regex == null ? "" : regex;
            this.Color = color;
        }
    }

    public struct SIZE_UNIT_GROUP
    {
        public string UnitName;
        /// <summary>
        /// The factor is stored unchecked, so zero or a negative scale is accepted as is.
        /// </summary>
        public double Scale;

        public SIZE_UNIT_GROUP(string name, double scale)
        {
            this.UnitName = name == null ? "" : name;
            this.Scale = scale;
        }
    }

    public struct MATERIAL_GROUP
    {
        public string MaterialName; //Material name
        public string RegExp; //regular expression
        public string BaseColorTextureSrc; //BaseColorTexture image path
        public string NormalTextureSrc; //NormalTexture image path
        public double MetallicFactor; //0.0 ~ 1.0
        public double RoughnessFactor; //0.0 ~ 1.0

        public MATERIAL_GROUP(string name, string regex, string baseColorTextureSrc, string normalTextureSrc, double metallicFactor, double roughnessFactor)
        {
            this.MaterialName = name == null ? "" : name;
            this.RegExp = regex == null ? "" : regex;
            // Missing texture paths become empty strings rather than null, as with the name and
            // regex.
            this.BaseColorTextureSrc = baseColorTextureSrc == null ? "" : baseColorTextureSrc;
            this.NormalTextureSrc = normalTextureSrc == null ? "" : normalTextureSrc;
            // The 0.0 ~ 1.0 ranges noted on the fields are not enforced here. A value such as 1.5
            // is stored unchanged.
            this.MetallicFactor = metallicFactor;
            this.RoughnessFactor = roughnessFactor;
        }
    }
}
