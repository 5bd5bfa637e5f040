/*
 * Wraps a native GML file handle from TileMapEngine_64.dll. The constructor allocates the handle,
 * and Create or Open binds it to a file. Each CreateEntity call serializes a geometry and its
 * attribute strings into one VarStruct blob and hands it to the native writer. Boundary, Members
 * and FieldDefineCollection read back what the handle holds. Field definitions are kept on the
 * managed side in m_FieldDefines: Create sets them from the caller's arrays, and Open sets them
 * from the blob the native side returns. The finalizer closes and frees the handle.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
    public class CGMLFile : CFile
    {
        #region TMPC API

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 GMLFile_New();

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void GMLFile_Free(UInt64 hGMLFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Boolean GMLFile_Create(UInt64 hGMLFile, 
            String filePath, String layerName, String[] fieldNames, Int32[] fieldTypes, Int32 fieldCount);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Boolean GMLFile_Open(UInt64 hGMLFile, String filePath);
        
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void GMLFile_Close(UInt64 hGMLFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Boolean GMLFile_CreateEntity(UInt64 hGMLFile,
            [In] Byte[] pData, Int32 dataLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Boolean GMLFile_GetBoundary(
            UInt64 hGMLFile, [Out()]double[] boundary);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 GMLFile_GetFeatureMembers(UInt64 hGMLFile);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Boolean GMLFile_GetFields(UInt64 hGMLFile, out IntPtr retData, ref Int32 retLength);

        #endregion

        protected CFieldDefineCollection m_FieldDefines;
        protected List<object> m_Geos = new List<object>();
        protected List<String[]> m_Attrs = new List<String[]>();

        public CGMLFile(CGeoDatabase db)
            : base(db)
        {
            // Called before GMLFile_New, the first call made into the native library.
            Utility.LoadProductLibraryDlls();
            this.m_hFile = GMLFile_New();
        }

        /// <summary>
        /// Closes, then frees the native handle when the object is collected; m_hFile is zeroed
        /// after the free.
        /// </summary>
        ~CGMLFile()
        {
            this.Close();
            GMLFile_Free(this.m_hFile);
            this.m_hFile = 0;
        }

        public Boolean Create(String filePath, String layerName, String[] fieldNames = null, FIELD_TYPE[] fieldTypes = null)
        {
            // Compares the nullable lengths. Both arrays null gives null == null and goes on with
            // no fields. Only one null, or lengths such as 3 and 2, return false before anything
            // is closed or created.
            if ((fieldNames?.Length) != (fieldTypes?.Length))
            {
                return false;
            }

            // Names and types are paired by position; when both arrays are absent, m_FieldDefines
            // keeps whatever value it already had.
            if (fieldNames != null && fieldTypes != null)
            {
                this.m_FieldDefines =
                    new CFieldDefineCollection(
                        fieldNames.Zip(fieldTypes, (name, type) => new CFieldDefine
                        {
                            m_Name = name,
                            m_Type = type
                        }).ToList()
                    );
            }

            // Closes any file the handle had open before the native create. Close here only
            // touches the native side, so the field definitions just built are kept.
            this.Close();

            // A null path or layer becomes an empty string, and missing field arrays become empty
            // arrays with a count of 0. Types are passed as their integer enum values.
            return GMLFile_Create(
                this.m_hFile,
                filePath ?? "",
                layerName ?? "",
                fieldNames ?? new string[] { },
                fieldTypes?.Select(type => (int)type).ToArray() ?? new int[] { },
                fieldNames?.Length ?? 0
            );
        }

        /// <summary>
        /// Opens an existing file, then asks the native side for its field list. A failed
        /// GMLFile_Open returns false, but a failed field query still returns true and leaves
        /// m_FieldDefines as it was.
        /// </summary>
        public Boolean Open(String filePath)
        {
            bool result = GMLFile_Open(this.m_hFile, filePath);
            if (!result)
            {
                return false;
            }

            IntPtr pData;
            Int32 dataLength = 0;

            if (GMLFile_GetFields(this.m_hFile, out pData, ref dataLength))
            {
                Byte[] data = new Byte[dataLength];

                // The native buffer is copied into managed memory and then released with
                // Utility.FreeMem, so only the managed copy is used afterwards.
                Marshal.Copy(pData, data, 0, dataLength);
                Utility.FreeMem(pData);

                VarStruct varStruct = new VarStruct();
                varStruct.FromBlob(data);

                // The blob holds an ATTRS array with one struct per field, in field order; each
                // struct has a TYPE integer and a NAME string.
                VarArray attrs = varStruct["ATTRS"].GetArray();

                var fieldDefines = new List<CFieldDefine>();

                for (Int32 i = 0; i < attrs.GetSize(); i++)
                {
                    VarStruct attr = attrs[i].GetStruct();

                    fieldDefines.Add(new CFieldDefine
                    {
                        m_Type = (FIELD_TYPE)attr["TYPE"].GetInt32(),
                        m_Name = attr["NAME"].GetString()
                    });
                }

                this.m_FieldDefines = new CFieldDefineCollection(fieldDefines);
            }

            return true;
        }

        public override void Close()
        {
            GMLFile_Close(this.m_hFile);
        }

        /// <summary>
        /// Writes the attribute strings as the ATTRS array of vs. A null array still writes an
        /// empty ATTRS array, so the key is always present. For example, two attributes give an
        /// ATTRS array of size 2 holding them in order.
        /// </summary>
        private void InitAttributes(VarStruct vs, String[] attributes)
        {
            if (vs == null)
            {
                return;
            }

            if (attributes != null)
            {
                VarArray vsEAttrs = vs["ATTRS"].CreateArray(attributes.Length);

                for (Int32 i = 0; i < vsEAttrs.GetSize(); i++)
                {
                    vsEAttrs[i].Set(attributes[i]);
                }
            }
            else
            {
                vs["ATTRS"].CreateArray(0);
            }
        }

        /// <summary>
        /// Serializes the geometry under GEO and the attributes under ATTRS into one blob and
        /// passes its bytes and length to the native writer. A null geometry returns false without
        /// any native call.
        /// </summary>
        public Boolean CreateEntity(GeoField geo, String[] attributes = null)
        {
            if (geo == null)
            {
                return false;
            }

            VarStruct vs = new VarStruct();

            geo.SetStruct(vs["GEO"]);

            InitAttributes(vs, attributes);

            Byte[] innerData = vs.ToBlob();

            return GMLFile_CreateEntity(this.m_hFile, innerData, innerData.Length);
        }

        /// <summary>
        /// The typed overloads wrap their geometry in a GeoField and share the path above.
        /// </summary>
        public Boolean CreateEntity(GeoPoint point, String[] attributes = null)
        {
            return CreateEntity(GeoField.Wrap(point), attributes);
        }

        public Boolean CreateEntity(GeoPolyline polyline, String[] attributes = null)
        {
            return CreateEntity(GeoField.Wrap(polyline), attributes);
        }

        public Boolean CreateEntity(GeoPolygonSet polygonSet, String[] attributes = null)
        {
            return CreateEntity(GeoField.Wrap(polygonSet), attributes);
        }

        /// <summary>
        /// Fills four doubles from the native side and passes them to GeoBoundary in the order 0,
        /// 3, 2, 1. A failed query gives a default GeoBoundary.
        /// </summary>
        public GeoBoundary Boundary
        {
            get
            {
                double[] boundary = new double[4];
                if (GMLFile_GetBoundary(this.m_hFile, boundary))
                {
                    return new GeoBoundary(boundary[0], boundary[3], boundary[2], boundary[1]);
                }

                return new GeoBoundary();
            }
        }

        /// <summary>
        /// Builds a new collection object on each read, passing it the file handle.
        /// </summary>
        public CGMLFeatureMemberCollection Members
        {
            get
            {
                return new CGMLFeatureMemberCollection(m_hFile);
            }
        }

        /// <summary>
        /// Null until Create is given both field arrays or Open reads a field list.
        /// </summary>
        public CFieldDefineCollection FieldDefineCollection
        {
            get
            {
                return m_FieldDefines;
            }
        }
    }
}
