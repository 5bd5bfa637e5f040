/*
 * Builds a KML file in memory and writes it in a single pass. Create resets all state and sets the
 * attribute schema. CreateEntity appends a geometry, reprojected to EPSG:4326, with its attribute
 * values, style id and extra tags. Modify replaces single slots, and AddStyle fills a map of named
 * styles. Save requires a prior Create and at least one entity; it writes the document tags, the
 * Schema, one Placemark per entity and then the Style elements. Close and every Create discard all
 * entities and styles.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CKMLFile : CFile
	{
		#region Property and member variables

		/// <summary>
		/// Property. Get or set KML document.
		/// </summary> 
		public VarStruct Document
		{
			set { m_Doc = value; }
			get { return m_Doc; }
		}

		/// <summary>
		/// Property. Get the filed define collection.
		/// </summary>
		public CFieldDefineCollection FieldDefines
		{
			get { return m_FieldDefines; }
		}
		#endregion

		/// <summary>
		/// Null until Create succeeds; CreateEntity and Save both return false while it is null.
		/// </summary>
		protected CFieldDefineCollection m_FieldDefines;

		protected VarStruct m_Doc = new VarStruct();

		/// <summary>
		/// These four lists are parallel: index i of each describes the same Placemark, and
		/// CreateEntity appends to all four together so their counts stay equal.
		/// </summary>
		protected List<GeoField> m_Geos = new List<GeoField>();
		protected List<string[]> m_Attrs = new List<string[]>();
		protected List<string> m_Styles = new List<string>();
		protected List<VarStruct> m_Elements = new List<VarStruct>();

		/// <summary>
		/// Style id mapped to a struct whose keys become sub-style tags; Save reads each key's
		/// value as a nested struct of tag/value pairs.
		/// </summary>
		protected Dictionary<string, VarStruct> m_StyleMap = new Dictionary<string, VarStruct>();

		internal CKMLFile(CGeoDatabase db) : base(db)
		{
		}

		~CKMLFile()
		{
			// Clears managed lists and maps only; no file is written on finalization.
			Close();
		}

		#region Create method

		public bool Create(string[] fieldNames = null, FIELD_TYPE[] fieldTypes = null)
		{
			bool ret = false;

			// Runs before validation, so even a rejected Create leaves the object empty with
			// m_FieldDefines null.
			this.Close();

			// Both arrays null means an empty schema, and entities may then be added without
			// attributes.
			if (fieldNames == null && fieldTypes == null) {
				ret = true;
			}
			else if (fieldNames != null && fieldTypes != null &&
			         fieldNames.Length == fieldTypes.Length) {
				ret = true;
			}

			if (ret) {
				List<CFieldDefine> fields = new List<CFieldDefine>();
				if (fieldNames != null && fieldTypes != null) {
					for (int i = 0; i < fieldNames.Length; i++) {
						CFieldDefine field = new CFieldDefine();
						field.m_Name = fieldNames[i];
						field.m_Type = fieldTypes[i];
						field.m_Length = 0;
						fields.Add(field);
					}
				}
				this.m_FieldDefines = new CFieldDefineCollection(fields);
			}

			return ret;
		}

		public bool CreateEntity(GeoField geo, int epsgCode = 4326, string[] attributes = null,
		                         string styleID = "", VarStruct elements = null)
		{
			bool ret = false;
			if (m_FieldDefines == null) {
				return ret;
			}
			if (geo == null) {
				return ret;
			}
			// With a non-empty schema, attributes must be given and match the field count, e.g. 3
			// fields need exactly 3 strings.
			if (m_FieldDefines.Count != 0 && attributes == null) {
				return ret;
			}
			if (m_FieldDefines.Count != 0 && attributes.Length != m_FieldDefines.Count) {
				return ret;
			}
			// KML coordinates are WGS 84 longitude/latitude, so other codes are reprojected first;
			// on failure nothing is appended to any list.
			if (epsgCode != 4326) {
				if (!m_DB.TransferGeomety(ref geo, epsgCode, 4326)) {
					return ret;
				}
			}
			this.m_Geos.Add(geo);
			this.m_Attrs.Add(attributes);
			this.m_Styles.Add(styleID);
			this.m_Elements.Add(elements);
			ret = true;
			return ret;
		}

		public bool CreateEntity(Geometry.GeoPoint point, int epsgCode = 4326,
		                         string[] attributes = null, string styleID = "", VarStruct elements = null)
		{
			// Wraps the geometry in a GeoField and passes it to the general overload.
			return CreateEntity(GeoField.Wrap(point), epsgCode, attributes, styleID, elements);
		}

		public bool CreateEntity(Geometry.GeoPolyline polyline, int epsgCode = 4326,
		                         string[] attributes = null, string styleID = "", VarStruct elements = null)
		{
			return CreateEntity(GeoField.Wrap(polyline), epsgCode, attributes, styleID, elements);
		}

		public bool CreateEntity(Geometry.GeoPolygonSet polygonSet, int epsgCode = 4326,
		                         string[] attributes = null, string styleID = "", VarStruct elements = null)
		{
			return CreateEntity(GeoField.Wrap(polygonSet), epsgCode, attributes, styleID, elements);
		}


		#endregion

		public override void Close()
		{
			// Resets the document tags and the style map as well as the entities.
			m_Doc = new VarStruct();
			m_FieldDefines = null;
			this.m_Geos.Clear();
			this.m_Attrs.Clear();
			this.m_Styles.Clear();
			this.m_StyleMap.Clear();
			this.m_Elements.Clear();
		}

		public bool Save(string filePath)
		{
			bool ret = false;
			// Returns false without opening the file when there is no schema or no entity.
			if (m_FieldDefines == null)
				return ret;
			if (m_Geos.Count == 0)
				return ret;

			try {
				using (var sw = new System.IO.StreamWriter(filePath, false, Encoding.UTF8))
				{
					sw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
					sw.WriteLine(
						"<kml xmlns=\"http://www.opengis.net/kml/2.2\" xmlns:gx=\"http://www.google.com/kml/ext/2.2\" xmlns:kml=\"http://www.opengis.net/kml/2.2\" xmlns:atom=\"http://www.w3.org/2005/Atom\">");
					sw.WriteLine("<Document>");

					// Document keys become raw child tags, and their values are escaped.
					var keys = m_Doc.GetAllKeys();
					// Keys are written as tag names without escaping; only the values go through
					// ReplaceSpecialSymbol.
					if (keys != null && keys.Length > 0) {
						foreach (var key in keys)
						{
							sw.WriteLine($"\t<{key}>{ReplaceSpecialSymbol(m_Doc[key].GetString())}</{key}>");
						}
					}

					if (m_FieldDefines.Count > 0)
					{
						sw.WriteLine("\t<Schema name=\"\" id=\"FieldDefines\">");
						for (int i = 0; i < m_FieldDefines.Count; i++)
						{
							// Any field type other than INTEGER or DOUBLE is written as string.
							string typeStr = "string";
							if (m_FieldDefines[i].Type == FIELD_TYPE.INTEGER) {
								typeStr = "int";
							}
							else if (m_FieldDefines[i].Type == FIELD_TYPE.DOUBLE) {
								typeStr = "double";
							}
							else if (m_FieldDefines[i].Type == FIELD_TYPE.STRING) {
								typeStr = "string";
							}
							// The display name holds bold markup written as escaped text
							// (&lt;b&gt;).
							sw.WriteLine(
								$"\t\t<SimpleField type=\"{typeStr}\" name=\"{ReplaceSpecialSymbol(m_FieldDefines[i].Name)}\"><displayName>&lt;b&gt;{ReplaceSpecialSymbol(m_FieldDefines[i].Name)}&lt;/b&gt;</displayName></SimpleField>");
						}
						sw.WriteLine("\t</Schema>");
					}

					for (int i = 0; i < m_Geos.Count; i++)
					{
						sw.WriteLine("\t<Placemark>");
						// Tag, ex:<name>???</name>
						if (m_Elements[i] != null)
						{
							var elementKeys = m_Elements[i].GetAllKeys();
							if (elementKeys != null && elementKeys.Length > 0)
							{
								foreach (var key in elementKeys)
								{
									sw.WriteLine($"\t\t<{key}>{ReplaceSpecialSymbol(m_Elements[i][key].GetString())}</{key}>");
								}
							}
						}
						// Attribute
						string[] values = m_Attrs[i];
						// A null attribute array produces no ExtendedData for this Placemark.
						if (values != null)
						{
							sw.WriteLine("\t\t<ExtendedData>");
							sw.WriteLine("\t\t\t<SchemaData schemaUrl=\"#FieldDefines\">");
							for (int j = 0; j < values.Length; j++)
							{
								sw.WriteLine(
									$"\t\t\t\t<SimpleData name=\"{ReplaceSpecialSymbol(m_FieldDefines[j].Name)}\">{ReplaceSpecialSymbol(values[j])}</SimpleData>");
							}
							sw.WriteLine("\t\t\t</SchemaData>");
							sw.WriteLine("\t\t</ExtendedData>");
						}
						// Dispatches on the wrapped geometry type; a GeoField that is not a point,
						// polyline or polygon set gets no geometry element.
						GeoField geo = m_Geos[i];
						{
							GeoField.GeoPoint p = geo as GeoField.GeoPoint;
							if (p != null)
							{
								sw.WriteLine("\t\t<Point>");
								var point = p.Unwrap();
								// InvariantCulture keeps '.' as the decimal mark so commas only
								// separate values; KML reads each tuple as
								// longitude,latitude,altitude.
								sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "\t\t\t<coordinates>{0},{1},{2}</coordinates>", point.x, point.y, point.z));
								sw.WriteLine("\t\t</Point>");
							}
							else
							{
								GeoField.GeoPolyline l = geo as GeoField.GeoPolyline;
								if (l != null)
								{
									sw.WriteLine("\t\t<LineString>");
									sw.WriteLine("\t\t\t<coordinates>");
									var polyline = l.Unwrap();
									// Capacity is a size guess of about 50 characters per vertex.
									var sb = new StringBuilder(50 * polyline.Count);
									for (int j = 0; j < polyline.Count; j++)
										sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1},{2},{3}", j == 0 ? "" : " ", polyline[j].x, polyline[j].y, polyline[j].z);
									sw.WriteLine($"\t\t\t\t{sb.ToString()}");
									sw.WriteLine("\t\t\t</coordinates>");
									sw.WriteLine("\t\t</LineString>");
								}
								else
								{
									GeoField.GeoPolygonSet a = geo as GeoField.GeoPolygonSet;
									if (a != null)
									{
										var polygon = a.Unwrap();
										var sb = new StringBuilder(1024);
										// Each bound ring is written inside the outerBoundaryIs of its own
										// Polygon; several Polygons are grouped in one MultiGeometry, and
										// each hole goes to the Polygon whose ring holds it.
										int polyCount = polygon.Bounds.Count > 1 ? polygon.Bounds.Count : 1;
										// As used below, holeOwner[j] is the index of the bound
										// ring that holds hole j.
										int[] holeOwner = polygon.GetHoleOwners();
										if (polyCount > 1)
											sw.WriteLine("\t\t<MultiGeometry>");
										for (int n = 0; n < polyCount; n++)
										{
											sw.WriteLine("\t\t<Polygon>");
											if (n < polygon.Bounds.Count)
											{
												sw.WriteLine("\t\t\t<outerBoundaryIs>");
												sw.WriteLine("\t\t\t\t<LinearRing>");
												sw.WriteLine("\t\t\t\t\t<coordinates>");
												sb.Clear();
												for (int k = 0; k < polygon.Bounds[n].Count; k++)
													sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1},{2},{3}", k == 0 ? "" : " ", polygon.Bounds[n][k].x, polygon.Bounds[n][k].y, polygon.Bounds[n][k].z);
												// 首尾相同點
												if (polygon.Bounds[n].Count > 0)
													sb.AppendFormat(CultureInfo.InvariantCulture, " {0},{1},{2}", polygon.Bounds[n][0].x, polygon.Bounds[n][0].y, polygon.Bounds[n][0].z);
												// A ring of points A, B, C is written as "A B C A",
												// since the first point is repeated to close it.
												sw.WriteLine("\t\t\t\t\t\t{0}", sb.ToString());
												sw.WriteLine("\t\t\t\t\t</coordinates>");
												sw.WriteLine("\t\t\t\t</LinearRing>");
												sw.WriteLine("\t\t\t</outerBoundaryIs>");
											}
											// innerBoundaryIs is written only when at least one
											// hole belongs to Polygon n, so no empty element
											// appears.
											if (System.Array.IndexOf(holeOwner, n) >= 0)
											{
												sw.WriteLine("\t\t\t<innerBoundaryIs>");
												for (int j = 0; j < polygon.Holes.Count; j++)
												{
													if (holeOwner[j] != n)
														continue;
													sw.WriteLine("\t\t\t\t<LinearRing>");
													sw.WriteLine("\t\t\t\t\t<coordinates>");
													sb.Clear();
													for (int k = 0; k < polygon.Holes[j].Count; k++)
														sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1},{2},{3}", k == 0 ? "" : " ", polygon.Holes[j][k].x, polygon.Holes[j][k].y, polygon.Holes[j][k].z);

													// 首尾相同點
													if (polygon.Holes[j].Count > 0)
														sb.AppendFormat(CultureInfo.InvariantCulture, " {0},{1},{2}", polygon.Holes[j][0].x, polygon.Holes[j][0].y, polygon.Holes[j][0].z);

													sw.WriteLine("\t\t\t\t\t\t{0}", sb.ToString());
													sw.WriteLine("\t\t\t\t\t</coordinates>");
													sw.WriteLine("\t\t\t\t</LinearRing>");
												}
												sw.WriteLine("\t\t\t</innerBoundaryIs>");
											}
											sw.WriteLine("\t\t</Polygon>");
										}
										if (polyCount > 1)
											sw.WriteLine("\t\t</MultiGeometry>");
									}
								}
							}
							// An empty id writes no styleUrl; otherwise the '#' prefix makes it a
							// reference to a Style id in this document, and the id is not checked
							// against m_StyleMap.
							if (m_Styles[i] != "")
								sw.WriteLine($"\t\t<styleUrl>#{m_Styles[i]}</styleUrl>");

							sw.WriteLine("\t</Placemark>");
						}
					}

					// StyleMap
					foreach (var id in m_StyleMap.Keys)
					{
						// Style ids and sub-style keys are written without escaping.
						sw.WriteLine($"\t<Style id=\"{id}\">");
						{
							var styles = m_StyleMap[id].GetAllKeys();
							foreach (string key in styles)
							{
								// Entries that do not hold a nested struct are skipped.
								var style = m_StyleMap[id][key].GetStruct();
								if (style != null)
								{
									sw.WriteLine($"\t\t<{key}>");
									var styleInfos = style.GetAllKeys();
									foreach (var styleInfo in styleInfos)
										sw.WriteLine($"\t\t\t<{styleInfo}>{ReplaceSpecialSymbol(style[styleInfo].GetString())}</{styleInfo}>");
									sw.WriteLine($"\t\t</{key}>");
								}
							}
						}
						sw.WriteLine("\t</Style>");
					}
					sw.WriteLine("</Document>");
					sw.WriteLine("</kml>");

					sw.Close();
					// Only reached when every write succeeded.
					ret = true;
				}
			}
			catch (System.Exception) {
			}

			// Stays false when an exception was caught, and a file that was already created may be
			// left partly written.
			return ret;
		}

		private string ReplaceSpecialSymbol(string src)
		{
			// '&' is replaced first so the entities added by the later replacements are not
			// escaped again, e.g. "<a&b>" becomes "&lt;a&amp;b&gt;".
			return src.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;")
				.Replace("\"", "&quot;");
		}

		#region Style method

		public bool AddStyle(string id, VarStruct style)
		{
			bool ret = false;
			// Blank or whitespace-only ids, null styles and ids already present are rejected;
			// replacing a style goes through Modify(string, VarStruct).
			if (id.Trim() == "")
				return ret;
			if (style == null)
				return ret;
			if (m_StyleMap.ContainsKey(id))
				return ret;
			m_StyleMap.Add(id, style);
			ret = true;
			return ret;
		}

		public bool RemoveStyle(string id)
		{
			// Placemarks that reference the removed id keep their styleUrl.
			return m_StyleMap.Remove(id);
		}

		public VarStruct GetStyle(string id)
		{
			VarStruct ret = null;
			// On a miss TryGetValue leaves ret null, so an unknown id returns null.
			m_StyleMap.TryGetValue(id, out ret);
			return ret;
		}

		public string[] GetAllStyleID()
		{
			// Returns a new array, so later changes to the map do not affect it.
			return System.Linq.Enumerable.ToArray<string>(m_StyleMap.Keys);
		}
		#endregion


		#region Modify

		public int Count
		{
			// Number of entities; it equals the count of all four parallel lists.
			get { return m_Geos.Count; }
		}

		public bool Modify(int index, GeoField geo, int epsgCode = 4326)
		{
			bool ret = false;
			if (index >= 0 && m_Geos.Count > index) {
				// Works on geo.Clone() and stores it only after reprojection succeeds, so a failed
				// transform leaves slot index unchanged.
				var g = geo.Clone();
				if (epsgCode != 4326) {
					if (!m_DB.TransferGeomety(ref g, epsgCode, 4326)) {
						return ret;
					}
				}
				m_Geos[index] = g;
				ret = true;
			}
			return ret;
		}

		public bool Modify(int index, Geometry.GeoPoint geo, int epsgCode = 4326)
		{
			return Modify(index, GeoField.Wrap(geo), epsgCode);
		}

		public bool Modify(int index, Geometry.GeoPolyline geo, int epsgCode = 4326)
		{
			return Modify(index, GeoField.Wrap(geo), epsgCode);
		}

		public bool Modify(int index, Geometry.GeoPolygonSet geo, int epsgCode = 4326)
		{
			return Modify(index, GeoField.Wrap(geo), epsgCode);
		}



		public bool Modify(int index, string[] attrs)
		{
			bool ret = false;
			// Replaces the values without checking their length against the schema.
			if (index >= 0 && m_Attrs.Count > index) {
				m_Attrs[index] = attrs;
				ret = true;
			}
			return ret;
		}

		public bool Modify(int index, VarStruct elements)
		{
			bool ret = false;
			// The bound is checked against m_Attrs, which has the same count as m_Elements because
			// both grow together.
			if (index >= 0 && m_Attrs.Count > index) {
				m_Elements[index] = elements;
				ret = true;
			}

			return ret;
		}

		public bool Modify(int index, string styleID)
		{
			bool ret = false;
			if (index >= 0 && m_Styles.Count > index) {
				m_Styles[index] = styleID;
				ret = true;
			}
			return ret;
		}

		public bool Modify(string id, VarStruct style)
		{
			bool ret = false;
			// Only an existing id is replaced; unknown ids return false instead of being added as
			// AddStyle would do.
			if (m_StyleMap.ContainsKey(id)) {
				m_StyleMap[id] = style;
				ret = true;
			}
			return ret;
		}
		#endregion


	}
}
