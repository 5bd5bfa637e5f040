/*
 * Writes and reads pipeline GML files. For writing, CPipelineGMLFile collects features in memory.
 * Create sets the field list, and each CreateEntity clones a geometry, reprojects it to EPSG 4326
 * when needed and stores it with its attribute array. Save then writes everything as a GML feature
 * collection in the ogr and gml namespaces. Reading goes through the native library instead: Open
 * binds the handle, and Members, TagName and Boundary query it. Each CPipelineGMLFeatureMember
 * fetches its geometry and elements as serialized blobs and parses them into GeoField values and
 * CPipelineGMLElement objects. Native buffers are copied to managed arrays and released with
 * Utility.FreeMem.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Globalization;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Holds its own list of CSHPEntity objects behind a bounds-checked indexer.
    /// </summary>
    public class CSHPEntityCollection
    {
        private List<CSHPEntity> m_Entities = new List<CSHPEntity>();

        internal CSHPEntityCollection(List<CSHPEntity> entities)
        {
            // AddRange copies the references, so later changes to the caller's list do not alter
            // this collection.
            m_Entities.AddRange(entities);
        }

        public CSHPEntity this[int index]
        {
            get
            {
                CSHPEntity shpEntity = null;

                // Out-of-range indexes, such as -1 or Count, return null instead of throwing.
                if (index < m_Entities.Count && index >= 0)
                {
                    shpEntity = m_Entities[index];
                }

                return shpEntity;
            }
        }

        public int Count
        {
            get { return m_Entities.Count; }
        }
    }

    public class CPipelineGMLFile : CFile
    {
        #region TMPC API

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 PipelineGMLFile_New();

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void PipelineGMLFile_Free(UInt64 hGMLFile);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool PipelineGMLFile_Open(UInt64 hGMLFile, string filePath);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern void PipelineGMLFile_Close(UInt64 hGMLFile);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool PipelineGMLFile_GetBoundary(
            UInt64 hGMLFile, [Out()]double[] boundary);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool PipelineGMLFile_GetTagName(
            UInt64 hDB, out IntPtr retData, ref Int32 retLength);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 PipelineGMLFile_GetFeatureMembers(UInt64 hGMLFile);

        #endregion

        /// <summary>
        /// Null until Create succeeds, and set back to null by Close. CreateEntity and Save both
        /// return false while it is null.
        /// </summary>
        protected CFieldDefineCollection m_FieldDefines;
        /// <summary>
        /// m_Geos and m_Attrs are parallel lists: entry i of each belongs to the same feature, and
        /// Save reads both by the same index.
        /// </summary>
        protected List<GeoField> m_Geos = new List<GeoField>();
        protected List<String[]> m_Attrs = new List<String[]>();

        internal CPipelineGMLFile(CGeoDatabase db)
            : base(db)
        {
            // Only the native handle is allocated here; the in-memory feature lists start empty.
            m_hFile = PipelineGMLFile_New();
        }

        /// <summary>
        /// Close also clears the pending features, so any that were never saved are dropped on
        /// finalization.
        /// </summary>
        ~CPipelineGMLFile()
        {
            Close();
            PipelineGMLFile_Free(m_hFile);
            m_hFile = 0;
        }

        /// <summary>
        /// Close runs first, so features added earlier are discarded and m_FieldDefines starts as
        /// null. Matching arrays, such as two names with two types, give two field definitions with
        /// length 0, and both null gives an empty field list. One null array or unequal lengths
        /// return false and leave m_FieldDefines null, so CreateEntity fails until a later Create
        /// succeeds.
        /// </summary>
        public Boolean Create(String[] fieldNames = null, FIELD_TYPE[] fieldTypes = null)
        {
            Boolean bResult = false;

            Close();

            if (fieldNames != null && fieldTypes != null)
            {
                if (fieldNames.Length != fieldTypes.Length)
                {
                    return bResult;
                }

                bResult = true;

                List<CFieldDefine> fieldDef = new List<CFieldDefine>();

                for (Int32 i = 0; i < fieldNames.Length; i++)
                {
                    CFieldDefine fieldItem = new CFieldDefine();
                    fieldItem.m_Name = fieldNames[i];
                    fieldItem.m_Type = fieldTypes[i];
                    fieldItem.m_Length = 0;
                    fieldDef.Add(fieldItem);
                }

                m_FieldDefines = new CFieldDefineCollection(fieldDef);
            }
            else if (fieldNames == null && fieldTypes == null)
            {
                bResult = true;

                List<CFieldDefine> fieldDef = new List<CFieldDefine>();

                m_FieldDefines = new CFieldDefineCollection(fieldDef);
            }

            return bResult;
        }

        /// <summary>
        /// Writes every pending feature to filePath as UTF-8 GML, overwriting any existing file.
        /// fileName feeds only the schema location and the feature ids, and exportEPSG sets only
        /// the srsName label. Coordinates are written as stored, which CreateEntity keeps in EPSG
        /// 4326. Returns false without opening the file when Create has not succeeded or no feature
        /// was added.
        /// </summary>
        public Boolean Save(String filePath, String fileName, String exportEPSG)
        {
            Boolean bResult = false;

            if (m_FieldDefines == null)
            {
                return bResult;
            }

            if (m_Geos.Count == 0)
            {
                return bResult;
            }

            // Any exception while writing is caught and reported only as a false result, and the
            // file may be left partly written.
            try
            {
                using (StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    writer.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    writer.WriteLine(String.Format("<ogr:FeatureCollection xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:schemaLocation=\"http://ogr.maptools.org/ {0}.xsd\" xmlns:ogr=\"http://ogr.maptools.org/\" xmlns:gml=\"http://www.opengis.net/gml\">", fileName));

                    for (Int32 i = 0; i < m_Geos.Count; i++)
                    {
                        writer.WriteLine("\t<gml:featureMember>");

                        // Geometries other than a point, polyline or polygon set keep this default
                        // tag and get no geometry block.
                        String geoTypeName = "defaultpoint";

                        GeoField geo = m_Geos[i];
                        // A feature added with null attributes is written with its geometry and
                        // no fields.
                        String[] attrs = m_Attrs[i] ?? new String[0];

                        if (geo is GeoField.GeoPoint)
                        {
                            geoTypeName = "defaultpoint";
                        }
                        else if (geo is GeoField.GeoPolyline)
                        {
                            geoTypeName = "defaultline";
                        }
                        else if (geo is GeoField.GeoPolygonSet)
                        {
                            geoTypeName = "defaultpoly";
                        }

                        // The fid joins fileName and the feature index: fileName "pipes" with i =
                        // 2 gives fid="pipes.2".
                        writer.WriteLine(String.Format("\t\t<ogr:{0} fid=\"{1}.{2}\">", geoTypeName, fileName, i));

                        if (geo is GeoField.GeoPoint)
                        {
                            GeoField.GeoPoint geoPoint = geo as GeoField.GeoPoint;

                            GeoPoint point = geoPoint.Unwrap();

                            // InvariantCulture keeps '.' as the decimal separator, so ',' appears
                            // only between x and y whatever the current culture is.
                            writer.WriteLine(String.Format(CultureInfo.InvariantCulture,
                                "\t\t\t<ogr:geometryProperty>\n" +
                                "\t\t\t\t<gml:Point srsName=\"EPSG:{0}\">\n" +
                                "\t\t\t\t\t<gml:coordinates>\n" +
                                "\t\t\t\t\t\t{1},{2}\n" +
                                "\t\t\t\t\t</gml:coordinates>\n" +
                                "\t\t\t\t</gml:Point>\n" +
                                "\t\t\t</ogr:geometryProperty>", exportEPSG, point.x, point.y));
                        }
                        else if (geo is GeoField.GeoPolyline)
                        {
                            GeoField.GeoPolyline geoPolyline = geo as GeoField.GeoPolyline;

                            GeoPolyline polyline = geoPolyline.Unwrap();

                            // The capacity of 50 characters per vertex only sizes the buffer. The
                            // whole polyline goes into a single LineString inside one
                            // MultiLineString.
                            StringBuilder sbPoints = new StringBuilder(50 * polyline.Count);

                            for (Int32 j = 0; j < polyline.Count; j++)
                            {
                                sbPoints.AppendFormat(CultureInfo.InvariantCulture, "\t\t\t\t\t\t\t\t{0},{1}\n",
                                    polyline[j].x, polyline[j].y);
                            }

                            // The coordinates are already formatted invariantly, so this
                            // String.Format only inserts strings.
                            writer.WriteLine(String.Format(
                                "\t\t\t<ogr:geometryProperty>\n" +
                                "\t\t\t\t<gml:MultiLineString srsName=\"EPSG:{0}\">\n" +
                                "\t\t\t\t\t<gml:lineStringMember>\n" +
                                "\t\t\t\t\t\t<gml:LineString>\n" +
                                "\t\t\t\t\t\t\t<gml:coordinates>\n{1}\n" +
                                "\t\t\t\t\t\t\t</gml:coordinates>\n" +
                                "\t\t\t\t\t\t</gml:LineString>\n" +
                                "\t\t\t\t\t</gml:lineStringMember>\n" +
                                "\t\t\t\t</gml:MultiLineString>\n" +
                                "\t\t\t</ogr:geometryProperty>", exportEPSG, sbPoints.ToString()));
                        }
                        else if (geo is GeoField.GeoPolygonSet)
                        {
                            GeoField.GeoPolygonSet geoPolygonSet = geo as GeoField.GeoPolygonSet;

                            GeoPolygonSet polygonSet = geoPolygonSet.Unwrap();

                            StringBuilder sbPoints = new StringBuilder(1024);
                            StringBuilder sbHoles = new StringBuilder(1024);

                            // Each hole goes inside the Polygon of the bound that holds its first
                            // vertex, or of the first bound when none does.
                            Int32[] holeOwner = polygonSet.GetHoleOwners();

                            // Each outer bound is written as its own geometryProperty holding a
                            // one-polygon MultiPolygon, so a set with three bounds yields three
                            // geometryProperty blocks in the same feature.
                            for (Int32 j = 0; j < polygonSet.Bounds.Count; j++)
                            {
                                sbPoints.Clear();
                                for (Int32 k = 0; k < polygonSet.Bounds[j].Count; k++)
                                {
                                    sbPoints.AppendFormat(CultureInfo.InvariantCulture, "\t\t\t\t\t\t\t\t\t\t{0},{1}\n",
                                        polygonSet.Bounds[j][k].x,
                                        polygonSet.Bounds[j][k].y);
                                }
                                // The first vertex is repeated at the end to close the ring, so a
                                // ring stored as 4 vertices is written as 5. This last line has no
                                // newline because the format string adds one after {1}.
                                if (polygonSet.Bounds[j].Count > 0)
                                {
                                    sbPoints.AppendFormat(CultureInfo.InvariantCulture, "\t\t\t\t\t\t\t\t\t\t{0},{1}",
                                        polygonSet.Bounds[j][0].x,
                                        polygonSet.Bounds[j][0].y);
                                }

                                // The hole text is rebuilt for each bound and includes only the
                                // holes whose owner index equals j.
                                sbHoles.Clear();
                                for (Int32 h = 0; h < polygonSet.Holes.Count; h++)
                                {
                                    if (holeOwner[h] != j)
                                        continue;
                                    sbHoles.Append(
                                        "\t\t\t\t\t\t\t<gml:innerBoundaryIs>\n" +
                                        "\t\t\t\t\t\t\t\t<gml:LinearRing>\n" +
                                        "\t\t\t\t\t\t\t\t\t<gml:coordinates>\n");
                                    for (Int32 k = 0; k < polygonSet.Holes[h].Count; k++)
                                    {
                                        sbHoles.AppendFormat(CultureInfo.InvariantCulture, "\t\t\t\t\t\t\t\t\t\t{0},{1}\n",
                                            polygonSet.Holes[h][k].x,
                                            polygonSet.Holes[h][k].y);
                                    }
                                    // Holes are closed the same way as bounds, but they keep the
                                    // trailing newline because the closing tags follow directly.
                                    if (polygonSet.Holes[h].Count > 0)
                                    {
                                        sbHoles.AppendFormat(CultureInfo.InvariantCulture, "\t\t\t\t\t\t\t\t\t\t{0},{1}\n",
                                            polygonSet.Holes[h][0].x,
                                            polygonSet.Holes[h][0].y);
                                    }
                                    sbHoles.Append(
                                        "\t\t\t\t\t\t\t\t\t</gml:coordinates>\n" +
                                        "\t\t\t\t\t\t\t\t</gml:LinearRing>\n" +
                                        "\t\t\t\t\t\t\t</gml:innerBoundaryIs>\n");
                                }

                                writer.WriteLine(String.Format(
                                    "\t\t\t<ogr:geometryProperty>\n" +
                                    "\t\t\t\t<gml:MultiPolygon srsName=\"EPSG:{0}\">\n" +
                                    "\t\t\t\t\t<gml:polygonMember>\n" +
                                    "\t\t\t\t\t\t<gml:Polygon>\n" +
                                    "\t\t\t\t\t\t\t<gml:outerBoundaryIs>\n" +
                                    "\t\t\t\t\t\t\t\t<gml:LinearRing>\n" +
                                    "\t\t\t\t\t\t\t\t\t<gml:coordinates>\n{1}\n" +
                                    "\t\t\t\t\t\t\t\t\t</gml:coordinates>\n" +
                                    "\t\t\t\t\t\t\t\t</gml:LinearRing>\n" +
                                    "\t\t\t\t\t\t\t</gml:outerBoundaryIs>\n{2}" +
                                    "\t\t\t\t\t\t</gml:Polygon>\n" +
                                    "\t\t\t\t\t</gml:polygonMember>\n" +
                                    "\t\t\t\t</gml:MultiPolygon>\n" +
                                    "\t\t\t</ogr:geometryProperty>", exportEPSG, sbPoints.ToString(), sbHoles.ToString()));

                            }
                        }

                        // Attributes are matched to field definitions by position. A field is
                        // skipped when its name or its value is an empty string. Names and values
                        // are escaped because both are placed into the markup.
                        for (Int32 j = 0; j < attrs.Length; j++)
                        {
                            if (m_FieldDefines[j].Name != String.Empty && attrs[j] != String.Empty)
                            {
                                writer.WriteLine(String.Format("\t\t\t<ogr:{0}>{1}</ogr:{0}>", ReplaceSpecialSymbol(m_FieldDefines[j].Name), ReplaceSpecialSymbol(attrs[j])));
                            }
                        }

                        // Only the tag name is taken from the arguments; it closes the element
                        // opened for this feature.
                        writer.WriteLine(String.Format("\t\t</ogr:{0}>", geoTypeName, fileName, i));

                        writer.WriteLine("\t</gml:featureMember>");
                    }

                    writer.WriteLine("</ogr:FeatureCollection>");

                    writer.Close();
                }

                bResult = true;
            }
            catch (Exception)
            { }

            return bResult;
        }

        /// <summary>
        /// Binds the native handle for reading; it does not change the pending features or the
        /// field definitions.
        /// </summary>
        public Boolean Open(string filePath)
        {
            return PipelineGMLFile_Open(m_hFile, filePath);
        }

        /// <summary>
        /// Discards the pending features and field definitions before closing the native handle, so
        /// Save must run before Close or a new Create.
        /// </summary>
        public override void Close()
        {
            m_FieldDefines = null;

            m_Geos.Clear();
            m_Attrs.Clear();

            PipelineGMLFile_Close(m_hFile);
        }

        /// <summary>
        /// Queues one feature for Save and needs a successful Create and a non-null geometry. When
        /// fields are defined, attributes must be non-null and exactly as long as the field list,
        /// so 3 fields need 3 strings. With no fields, any attributes are accepted, including null.
        /// </summary>
        public Boolean CreateEntity(GeoField geo, Int32 epsgCode = 4326, String[] attributes = null,
            String styleID = "", Serialize.VarStruct elements = null)
        {
            Boolean bResult = false;

            if (m_FieldDefines == null)
            {
                return bResult;
            }

            if (geo == null)
            {
                return bResult;
            }

            if (m_FieldDefines.Count != 0 && attributes == null)
            {
                return bResult;
            }

            if (m_FieldDefines.Count != 0 && attributes.Length != m_FieldDefines.Count)
            {
                return bResult;
            }

            // The geometry is cloned so that reprojection does not alter the caller's object.
            GeoField geo_t = geo.Clone();

            // Coordinates not already in EPSG 4326 are transformed into it. When that fails,
            // nothing is queued and false is returned.
            if (epsgCode != 4326 && !m_DB.TransferGeomety(ref geo_t, epsgCode, 4326))
            {
                return false;
            }

            m_Geos.Add(geo_t);
            // The array is stored by reference, so changes the caller makes to it before Save show
            // up in the output.
            m_Attrs.Add(attributes);

            bResult = true;

            return bResult;
        }

        public Boolean CreateEntity(GeoPoint point, Int32 epsgCode = 4326, String[] attributes = null,
            String styleID = "", Serialize.VarStruct elements = null)
        {
            return CreateEntity(GeoField.Wrap(point), epsgCode, attributes, styleID, elements);
        }

        public Boolean CreateEntity(GeoPolyline polyline, Int32 epsgCode = 4326, String[] attributes = null,
             String styleID = "", Serialize.VarStruct elements = null)
        {
            return CreateEntity(GeoField.Wrap(polyline), epsgCode, attributes, styleID, elements);
        }

        public Boolean CreateEntity(GeoPolygonSet polygonSet, Int32 epsgCode = 4326, String[] attributes = null,
             String styleID = "", Serialize.VarStruct elements = null)
        {
            return CreateEntity(GeoField.Wrap(polygonSet), epsgCode, attributes, styleID, elements);
        }

        /// <summary>
        /// Escapes the five XML special characters. '&amp;' is replaced first so the '&amp;' of
        /// entities added later is not escaped again: "a&lt;b&amp;c" becomes
        /// "a&amp;lt;b&amp;amp;c".
        /// </summary>
        private String ReplaceSpecialSymbol(String src)
        {
            return src.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Passes elements 0, 3, 2, 1 of the native array to GeoBoundary; a failed query gives a
        /// default GeoBoundary.
        /// </summary>
        public GeoBoundary Boundary
        {
            get
            {
                double[] boundary = new double[4];
                if (PipelineGMLFile_GetBoundary(m_hFile, boundary))
                {
                    return new GeoBoundary(boundary[0], boundary[3], boundary[2], boundary[1]);
                }

                return new GeoBoundary();
            }
        }

        /// <summary>
        /// Copies the native string buffer, frees it and decodes the bytes with the system default
        /// encoding. A failed query gives an empty string.
        /// </summary>
        public String TagName
        {
            get
            {
                IntPtr retData;
                Int32 length = 0;

                if (PipelineGMLFile_GetTagName(m_hFile, out retData, ref length))
                {
                    Byte[] temp = new Byte[length];

                    Marshal.Copy(retData, temp, 0, length);

                    Utility.FreeMem(retData);

                    return System.Text.Encoding.Default.GetString(temp, 0, length);
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Asks the native side for a new feature-member handle on every read and wraps it.
        /// </summary>
        public CPipelineGMLFeatureMemberCollection Members
        {
            get
            {
                return new CPipelineGMLFeatureMemberCollection(PipelineGMLFile_GetFeatureMembers(m_hFile));
            }
        }
    }

    /// <summary>
    /// Wraps one native feature-member handle together with the geometry type the collection
    /// indexer read for it.
    /// </summary>
    public class CPipelineGMLFeatureMember
    {
        #region TMPC API

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool PipelineGMLFile_GetFeatureMemberTagName(
            UInt64 hMember, out IntPtr retData, ref Int32 retLength);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool PipelineGMLFile_GetFeatureMemberGeo(
            UInt64 hMember, Int32 type, out IntPtr data, ref Int32 dataLength);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool PipelineGMLFile_GetElements(
            UInt64 hMember, out IntPtr data, ref Int32 dataLength);
        #endregion

        internal UInt64 m_hMember;
        protected GeoType m_Type = GeoType.TEXT;

        internal CPipelineGMLFeatureMember(UInt64 hMember, GeoType type)
        {
            m_hMember = hMember;
            m_Type = type;
        }

        public GeoType GeoType
        {
            get { return m_Type; }
        }

        /// <summary>
        /// Parses the Elements array of the native blob into element objects, one per entry, and
        /// frees the native buffer after parsing its managed copy. Returns null rather than an
        /// empty collection when the native call fails.
        /// </summary>
        public CPipelineGMLElementCollection Elements
        {
            get
            {
                IntPtr pData;
                Int32 dataLength = 0;

                CPipelineGMLElementCollection pelements = null;

                if (PipelineGMLFile_GetElements(m_hMember, out pData, ref dataLength))
                {
                    Byte[] data = new Byte[dataLength];

                    Marshal.Copy(pData, data, 0, dataLength);
                    Serialize.VarStruct varStruct = new Serialize.VarStruct();
                    varStruct.FromBlob(data);

                    Serialize.VarArray elements = varStruct["Elements"].GetArray();

                    List<CPipelineGMLElement> gMLElements = new List<CPipelineGMLElement>();

                    for (Int32 i = 0; i < elements.GetSize(); i++)
                    {
                        Serialize.VarStruct element = elements[i].GetStruct();

                        gMLElements.Add(CreateElement(element));
                    }

                    Utility.FreeMem(pData);

                    pelements = new CPipelineGMLElementCollection(gMLElements);
                }

                return pelements;
            }
        }

        /// <summary>
        /// Chooses the element class from the integer Type: 1 gives a point, 2 a line and 3 an
        /// area, and any other value gives a plain element that keeps GeoType TEXT. Name and Value
        /// are read for every type, and a null struct gives null.
        /// </summary>
        internal CPipelineGMLElement CreateElement(Serialize.VarStruct vs)
        {
            CPipelineGMLElement element = null;

            if (vs != null)
            {
                Int32 type = vs["Type"].GetInt32();

                if (type == 1)
                {
                    element = new CPipelineGMLElement_Point()
                    {
                        SrsName = vs["SrsName"].GetString(),
                        Geo = vs["Geo"].GetPoint()
                    };
                }
                else if (type == 2)
                {
                    element = new CPipelineGMLElement_Line()
                    {
                        SrsName = vs["SrsName"].GetString(),
                        Geo = vs["Geo"].GetPolyline()
                    };
                }
                else if (type == 3)
                {
                    element = new CPipelineGMLElement_Area()
                    {
                        SrsName = vs["SrsName"].GetString(),
                        Geo = vs["Geo"].GetPolygon()
                    };
                }
                else
                {
                    element = new CPipelineGMLElement();
                }

                element.Name = vs["Name"].GetString();
                element.Value = vs["Value"].GetString();
            }

            return element;
        }

        public String TagName
        {
            get
            {
                IntPtr pData;
                Int32 dataLength = 0;

                // Uses the same copy, free and default-encoding decode as the file-level TagName,
                // and returns an empty string on failure.
                if (PipelineGMLFile_GetFeatureMemberTagName(m_hMember, out pData, ref dataLength))
                {
                    Byte[] data = new Byte[dataLength];

                    Marshal.Copy(pData, data, 0, dataLength);

                    Utility.FreeMem(pData);

                    return System.Text.Encoding.Default.GetString(data, 0, dataLength);
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Requests the geometry for the stored type, parses the GEO entry of the returned blob
        /// into a GeoField and frees the native buffer. Returns null when the native call fails.
        /// </summary>
        public GeoField GetGeo()
        {
            GeoField geo = null;

            IntPtr pData;
            Int32 dataLength = 0;

            if (PipelineGMLFile_GetFeatureMemberGeo(m_hMember, (Int32)m_Type, out pData, ref dataLength))
            {
                Byte[] data = new Byte[dataLength];

                Marshal.Copy(pData, data, 0, dataLength);

                Serialize.VarStruct varStruct = new Serialize.VarStruct();
                varStruct.FromBlob(data);
                geo = GeoField.FromStruct(varStruct["GEO"]);

                Utility.FreeMem(pData);
            }

            return geo;
        }

        /// <summary>
        /// The typed overloads return false, leaving the ref argument untouched, when the member
        /// has no geometry or holds a different kind.
        /// </summary>
        public bool GetGeo(ref GeoPoint point)
        {
            GeoField.GeoPoint geo = GetGeo() as GeoField.GeoPoint;

            if (geo == null)
            {
                return false;
            }

            point = geo.Unwrap();

            return true;
        }

        public bool GetGeo(ref GeoPolyline line)
        {
            GeoField.GeoPolyline geo = GetGeo() as GeoField.GeoPolyline;

            if (geo == null)
            {
                return false;
            }

            line = geo.Unwrap();

            return true;
        }

        public bool GetGeo(ref GeoPolygonSet area)
        {
            GeoField.GeoPolygonSet geo = GetGeo() as GeoField.GeoPolygonSet;

            if (geo == null)
            {
                return false;
            }

            area = geo.Unwrap();

            return true;
        }
    }

    /// <summary>
    /// Each call reads through to the native library: the count is not cached, and each index
    /// access creates a new member wrapper.
    /// </summary>
    public class CPipelineGMLFeatureMemberCollection
    {
        #region TMPC API

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Int32 PipelineGMLFile_GetFeatureMemberCount(UInt64 hMembers);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern UInt64 PipelineGMLFile_GetFeatureMember(UInt64 hMembers, Int32 index);

        [System.Runtime.InteropServices.DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern Int32 PipelineGMLFile_GetFeatureMemberGeoType(UInt64 hMember);

        #endregion

        internal UInt64 m_hMembers;

        internal CPipelineGMLFeatureMemberCollection(UInt64 hMembers)
        {
            m_hMembers = hMembers;
        }

        public CPipelineGMLFeatureMember this[int index]
        {
            get
            {
                CPipelineGMLFeatureMember member = null;

                // The bounds check calls Count, which is itself a native call. An index outside 0
                // to Count - 1 returns null.
                if (index < this.Count && index >= 0)
                {
                    UInt64 hMember = PipelineGMLFile_GetFeatureMember(m_hMembers, index);

                    // The geometry type is read right after the member handle is fetched and
                    // stored in the wrapper.
                    Int32 type = PipelineGMLFile_GetFeatureMemberGeoType(hMember);

                    member = new CPipelineGMLFeatureMember(hMember, (GeoType)type);
                }

                return member;
            }
        }

        public Int32 Count
        {
            get { return PipelineGMLFile_GetFeatureMemberCount(m_hMembers); }
        }
    }

    /// <summary>
    /// Plain elements keep GeoType TEXT. Subclasses set GeoType in their constructors and add a
    /// typed geometry and an srsName.
    /// </summary>
    public class CPipelineGMLElement
    {
        public String Name = "";
        public String Value = "";

        public GeoType GeoType = GeoType.TEXT;

        internal CPipelineGMLElement() { }
    }

    public class CPipelineGMLElement_Point : CPipelineGMLElement
    {
        public GeoPoint Geo;
        public String SrsName = "";

        internal CPipelineGMLElement_Point() : base() { GeoType = GeoType.POINT; }
    }

    public class CPipelineGMLElement_Line : CPipelineGMLElement
    {
        public GeoPolyline Geo;
        public String SrsName = "";

        internal CPipelineGMLElement_Line() : base() { GeoType = GeoType.LINE; }
    }

    public class CPipelineGMLElement_Area : CPipelineGMLElement
    {
        public GeoPolygonSet Geo;
        public String SrsName = "";

        internal CPipelineGMLElement_Area() : base() { GeoType = GeoType.AREA; }
    }

    /// <summary>
    /// Keeps its own copy of the element list; the indexer returns null outside 0 to Count - 1.
    /// </summary>
    public class CPipelineGMLElementCollection
    {
        private List<CPipelineGMLElement> m_Elements = new List<CPipelineGMLElement>();

        internal CPipelineGMLElementCollection(List<CPipelineGMLElement> elements)
        {
            m_Elements.AddRange(elements);
        }

        public CPipelineGMLElement this[int index]
        {
            get
            {
                CPipelineGMLElement element = null;

                if (index < m_Elements.Count && index >= 0)
                {
                    element = m_Elements[index];
                }

                return element;
            }
        }

        public int Count
        {
            get { return m_Elements.Count; }
        }
    }
}
