/*
 * Exposes the feature members of a GML file held by a native handle, and converts each member's
 * geometry into managed types. A member is only a file handle plus an index, and each property or
 * GetGeo call fetches fresh data from native code. That data is a VarStruct blob whose GEOS array
 * holds point, polyline or polygon values and whose ATTRS array holds attribute strings. Elements
 * turns the blob into typed CGMLElement subclasses inside a read-only CGMLElementCollection. The
 * GetGeo overloads append the matching geometries to a list the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using WelvaLin.Serialize;
using System.Runtime.InteropServices;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    public class CGMLFeatureMemberCollection
    {
        internal ulong m_hGMLFile = 0;
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int GMLFile_GetFeatureMemberCount(UInt64 hGMLFile);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern UInt64 GMLFile_GetFeatureMember(UInt64 hGMLFile, int index);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        static extern int GMLFile_GetFeatureMemberGeoType(UInt64 hMember);

        internal CGMLFeatureMemberCollection(UInt64 hGMLFile)
        {
            m_hGMLFile = hGMLFile;
        }

        /// <summary>
        /// Returns null for an out-of-range index. Count is a native call, so every lookup queries
        /// the file again. Each hit builds a new lightweight member object rather than returning a
        /// cached one.
        /// </summary>
        public CGMLFeatureMember this[int index]
        {
            get
            {
                CGMLFeatureMember fm = null;
                if (index < Count && index >= 0)
                {
                    fm = new CGMLFeatureMember(m_hGMLFile, index);
                }

                return fm;
            }
        }

        public int Count
        {
            get
            {
                return GMLFile_GetFeatureMemberCount(m_hGMLFile);
            }
        }
    }

    public class CGMLFeatureMember
    {
        internal ulong m_hGMLFile = 0;
        internal int m_Index = 0;

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool GMLFile_GetFeatureMemberTagName(ulong hGMLFile, out IntPtr retData, ref int retLength);

        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
        private static extern bool GMLFile_GetFeatureMemberGeo(UInt64 hGMLFile, int index, out IntPtr data, ref int dataLength);

        internal CGMLFeatureMember(UInt64 hGMLFile, int index)
        {
            m_hGMLFile = hGMLFile;
            m_Index = index;
        }

        /// <summary>
        /// Each read fetches and parses the member's blob again, so callers should keep the
        /// returned collection instead of reading this property in a loop. If the fetch fails, the
        /// result is an empty collection.
        /// </summary>
        public CGMLElementCollection Elements
        {
            get
            {
                List<CGMLElement> es = new List<CGMLElement>();
                List<string> attrs = new List<string>();

                IntPtr ptr;
                int ptrLength = 0;
                if (GMLFile_GetFeatureMemberGeo(m_hGMLFile, m_Index, out ptr, ref ptrLength))
                {
                    byte[] data = new byte[ptrLength];
                    Marshal.Copy(ptr, data, 0, ptrLength);
                    // The native buffer is freed as soon as it has been copied, because parsing
                    // only touches the managed copy.
                    Utility.FreeMem(ptr);

                    VarStruct vs = new VarStruct();
                    vs.FromBlob(data);

                    VarArray gs = vs["GEOS"].GetArray();
                    for (int i = 0; i < gs.GetSize(); i++)
                    {
                        // Only the Point, Polyline and Polygon data types become elements. Any
                        // other value in GEOS is passed over without an entry, so the element
                        // count can be lower than the GEOS size.
                        switch (gs[i].GetDataType())
                        {
                            case VarDataType.Point:
                                {
                                    es.Add(new CGMLElement_Point() {Geo = gs[i].GetPoint() });
                                    break;
                                }
                            case VarDataType.Polyline:
                                {
                                    es.Add(new CGMLElement_Line() { Geo = gs[i].GetPolyline() });
                                    break;
                                }
                            case VarDataType.Polygon:
                                {
                                    es.Add(new CGMLElement_Area() { Geo = gs[i].GetPolygon() });
                                    break;
                                }
                        }
                    }

                    VarArray attrs_array = vs["ATTRS"].GetArray();
                    for (int i = 0; i < attrs_array.GetSize(); i++)
                    {
                        attrs.Add(attrs_array[i].GetString());
                    }
                }

                return new CGMLElementCollection(es, attrs);
            }
        }

        /// <summary>
        /// Decodes the returned bytes with the system default ANSI code page, which matches the
        /// ANSI marshalling used for strings in this code. Returns an empty string if the native
        /// call fails.
        /// </summary>
        public string TagName
        {
            get
            {
                IntPtr ptr;
                int ptrLength = 0;
                if (GMLFile_GetFeatureMemberTagName(m_hGMLFile, out ptr, ref ptrLength))
                {
                    byte[] data = new byte[ptrLength];
                    Marshal.Copy(ptr, data, 0, ptrLength);
                    Utility.FreeMem(ptr);
                    return Encoding.Default.GetString(data, 0, ptrLength);
                }

                return "";
            }
        }

        /// <summary>
        /// Appends one GeoField per GEOS entry, whatever its type, to the caller's list without
        /// clearing it first. The return value is the native fetch result. The list must not be
        /// null.
        /// </summary>
        public bool GetGeo(ref List<GeoField> geos)
        {
            bool rt = false;
            IntPtr ptr;
            int ptrLength = 0;
            rt = GMLFile_GetFeatureMemberGeo(m_hGMLFile, m_Index, out ptr, ref ptrLength);
            if (rt)
            {
                byte[] data = new byte[ptrLength];
                Marshal.Copy(ptr, data, 0, ptrLength);
                Utility.FreeMem(ptr);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);

                
                VarArray gs = vs["GEOS"].GetArray();
                for (int i=0; i<gs.GetSize(); i++)
                {
                    geos.Add(GeoField.FromStruct(gs[i]));
                }
            }

            return rt;
        }

        /// <summary>
        /// Appends only the Point entries and skips the rest. As with the other overloads, items
        /// already in the list are kept, and true means only that the fetch succeeded, even if
        /// nothing was added.
        /// </summary>
        public bool GetGeo(ref List<GeoPoint> points)
        {
            bool rt = false;
            IntPtr ptr;
            int ptrLength = 0;
            rt = GMLFile_GetFeatureMemberGeo(m_hGMLFile, m_Index, out ptr, ref ptrLength);
            if (rt)
            {
                byte[] data = new byte[ptrLength];
                Marshal.Copy(ptr, data, 0, ptrLength);
                Utility.FreeMem(ptr);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);


                VarArray gs = vs["GEOS"].GetArray();
                for (int i = 0; i < gs.GetSize(); i++)
                {
                    VarValue vv = gs[i];
                    if (vv.GetDataType() == VarDataType.Point)
                    {
                        points.Add(vv.GetPoint());
                    }
                }
            }

            return rt;
        }

        /// <summary>
        /// Appends only the Polyline entries to the caller's list.
        /// </summary>
        public bool GetGeo(ref List<GeoPolyline> lines)
        {
            bool rt = false;
            IntPtr ptr;
            int ptrLength = 0;
            rt = GMLFile_GetFeatureMemberGeo(m_hGMLFile, m_Index, out ptr, ref ptrLength);
            if (rt)
            {
                byte[] data = new byte[ptrLength];
                Marshal.Copy(ptr, data, 0, ptrLength);
                Utility.FreeMem(ptr);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);


                VarArray gs = vs["GEOS"].GetArray();
                for (int i = 0; i < gs.GetSize(); i++)
                {
                    VarValue vv = gs[i];
                    if (vv.GetDataType() == VarDataType.Polyline)
                    {
                        lines.Add(vv.GetPolyline());
                    }
                }
            }

            return rt;
        }

        /// <summary>
        /// Appends only the Polygon entries to the caller's list.
        /// </summary>
        public bool GetGeo(ref List<GeoPolygonSet> areas)
        {
            bool rt = false;
            IntPtr ptr;
            int ptrLength = 0;
            rt = GMLFile_GetFeatureMemberGeo(m_hGMLFile, m_Index, out ptr, ref ptrLength);
            if (rt)
            {
                byte[] data = new byte[ptrLength];
                Marshal.Copy(ptr, data, 0, ptrLength);
                Utility.FreeMem(ptr);

                VarStruct vs = new VarStruct();
                vs.FromBlob(data);


                VarArray gs = vs["GEOS"].GetArray();
                for (int i = 0; i < gs.GetSize(); i++)
                {
                    VarValue vv = gs[i];
                    if (vv.GetDataType() == VarDataType.Polygon)
                    {
                        areas.Add(vv.GetPolygon());
                    }
                }
            }

            return rt;
        }
    }
    /// <summary>
    /// The base element defaults to the TEXT type. Each geometry subclass sets its own type in its
    /// constructor, so GeoType tells callers which subclass to cast to. Elements leaves Name and
    /// Value at their empty defaults.
    /// </summary>
    public class CGMLElement
    {
        public string Name = "";
        public string Value = "";
        public GeoType GeoType = GeoType.TEXT;

        public CGMLElement()
        {

        }
    }

    public class CGMLElement_Point : CGMLElement
    {
        public GeoPoint Geo;
        public string SrsName = "";

        public CGMLElement_Point()
        {
            this.GeoType = GeoType.POINT;
        }
    }

    public class CGMLElement_Line : CGMLElement
    {
        public GeoPolyline Geo;
        public string SrsName = "";

        public CGMLElement_Line()
        {
            this.GeoType = GeoType.LINE;
        }
    }

    public class CGMLElement_Area : CGMLElement
    {
        public GeoPolygonSet Geo;
        public string SrsName = "";

        public CGMLElement_Area()
        {
            this.GeoType = GeoType.AREA;
        }
    }

    /// <summary>
    /// Copies both input lists, so later changes to the caller's lists do not show through. The
    /// attributes are stored alongside the elements.
    /// </summary>
    public class CGMLElementCollection
    {
        List<CGMLElement> m_Elements = new List<CGMLElement>();
        List<string> m_Attributes = new List<string>();

        internal CGMLElementCollection(List<CGMLElement> elements, List<string> attributes)
        {
            m_Elements.AddRange(elements);
            m_Attributes.AddRange(attributes);
        }

        /// <summary>
        /// Returns null for an out-of-range index instead of throwing.
        /// </summary>
        public CGMLElement this[int index]
        {
            get
            {
                CGMLElement elm = null;
                if (index < m_Elements.Count && index >= 0)
                {
                    elm = m_Elements[index];
                }

                return elm;
            }
        }

        /// <summary>
        /// Counts elements only. The stored attributes are not included.
        /// </summary>
        public int Count
        {
            get
            {
                return m_Elements.Count;
            }
        }
    }


}
