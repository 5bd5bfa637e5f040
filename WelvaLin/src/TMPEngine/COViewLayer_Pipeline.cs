/*
 * Implements the queryable layer operations for pipeline layers through engine entry points
 * specific to that kind of layer. The field schema is read once from the engine and cached. Each
 * spatial search serializes its geometry into a `VarStruct` blob under the key "GEO", copies the
 * blob into unmanaged memory, and passes the pointer and byte length to the engine. The returned
 * native result handle is wrapped in a `CEntityFetcher`.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace WelvaLin.TMPEngine
{
    public class COviewLayer_Pipeline : COviewQueryableLayer
    {
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] static extern bool OVLayer_Pipeline_GetFieldDefine(ulong hLayer, out IntPtr data, ref int dataLength);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] extern static ulong OVLayer_Pipeline_SearchBySQL(ulong hLayer, String sql);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] extern static ulong OVLayer_Pipeline_SearchByDistance(ulong hLayer, int epsgCode, IntPtr geo, int length, double distance, String sql);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] extern static ulong OVLayer_Pipeline_SearchByInclude(ulong hLayer, int epsgCode, IntPtr geo, int length, String sql);
        [DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)] extern static ulong OVLayer_Pipeline_SearchByIntersect(ulong hLayer, int epsgCode, IntPtr geo, int length, String sql);

        /// <summary>
        /// Stays null until a schema has been built successfully, so a failed or mismatched read is
        /// retried on the next access.
        /// </summary>
        private CFieldDefineCollection m_Collection = null;
        internal COviewLayer_Pipeline(CGeoDatabase db, ulong hLayer) : base(db, hLayer)
        {
        }
        public override CFieldDefineCollection FieldDefine
        {
            get
            {
                if (m_Collection == null)
                {
                    int length = 0;
                    // The engine returns a blob holding two parallel arrays, "FIELDNAMES" and
                    // "FIELDTYPES"; entry i of each describes field i.
                    if (OVLayer_Pipeline_GetFieldDefine(m_hLayer, out IntPtr p, ref length))
                    {
                        byte[] array = new byte[length];
                        Marshal.Copy(p, array, 0, length);
                        var var = new Serialize.VarStruct();
                        var.FromBlob(array);
                        var vFieldName = var["FIELDNAMES"].GetArray();
                        var vFieldType = var["FIELDTYPES"].GetArray();
                        // If the two arrays differ in length, no collection is built and the
                        // property returns null, though the native buffer is still freed below.
                        if (vFieldName.GetSize() == vFieldType.GetSize())
                        {
                            var list = new List<CFieldDefine>();
                            // For example, names ["ID", "DIAM"] with types [t0, t1] become two
                            // `CFieldDefine` entries in that order, each type cast to
                            // `FIELD_TYPE`.
                            for (int i = 0; i < vFieldName.GetSize(); i++)
                            {
                                var f = new CFieldDefine();
                                f.m_Name = vFieldName[i].GetString();
                                f.m_Type = (FIELD_TYPE)vFieldType[i].GetInt32();
                                list.Add(f);
                            }
                            m_Collection = new CFieldDefineCollection(list);
                        }
                        Utility.FreeMem(p);
                    }
                }
                return m_Collection;
            }
        }
        public override CEntityFetcher SearchBySQL(string sql)
        {
            // `sql` is passed straight through as an ANSI string; the engine's returned handle is
            // the only state the fetcher receives.
            return new CEntityFetcher(OVLayer_Pipeline_SearchBySQL(m_hLayer, sql));
        }
        public override CEntityFetcher SearchByDistance(int epsgCode, WelvaLin.Geometry.GeoPoint p, double distance, string sql = null)
        {
            // Point, polyline and polygon-set overloads differ only in the geometry stored under
            // "GEO"; the engine distinguishes them from the blob, not from the entry point.
            var var = new Serialize.VarStruct();
            var["GEO"].Set(p);
            var buff = var.ToBlob();
            int length = buff.Length;
            IntPtr v = Marshal.AllocHGlobal(length);
            Marshal.Copy(buff, 0, v, length);
            var f = new CEntityFetcher(OVLayer_Pipeline_SearchByDistance(m_hLayer, epsgCode, v, length, distance, sql));
            // Freed once the native call has returned, because the fetcher holds only the result
            // handle and not this buffer.
            Marshal.FreeHGlobal(v);
            return f;
        }
        public override CEntityFetcher SearchByDistance(int epsgCode, WelvaLin.Geometry.GeoPolyline pl, double distance, string sql = null)
        {
            var var = new Serialize.VarStruct();
            var["GEO"].Set(pl);
            var buff = var.ToBlob();
            int length = buff.Length;
            IntPtr v = Marshal.AllocHGlobal(length);
            Marshal.Copy(buff, 0, v, length);
            var f = new CEntityFetcher(OVLayer_Pipeline_SearchByDistance(m_hLayer, epsgCode, v, length, distance, sql));
            Marshal.FreeHGlobal(v);
            return f;
        }
        public override CEntityFetcher SearchByDistance(int epsgCode, WelvaLin.Geometry.GeoPolygonSet pgs, double distance, string sql = null)
        {
            var var = new Serialize.VarStruct();
            var["GEO"].Set(pgs);
            var buff = var.ToBlob();
            int length = buff.Length;
            IntPtr v = Marshal.AllocHGlobal(length);
            Marshal.Copy(buff, 0, v, length);
            var f = new CEntityFetcher(OVLayer_Pipeline_SearchByDistance(m_hLayer, epsgCode, v, length, distance, sql));
            Marshal.FreeHGlobal(v);
            return f;
        }
        public override CEntityFetcher SearchByInclude(int epsgCode, WelvaLin.Geometry.GeoPolygonSet pgs, string sql = null)
        {
            var var = new Serialize.VarStruct();
            var["GEO"].Set(pgs);
            var buff = var.ToBlob();
            int length = buff.Length;
            IntPtr v = Marshal.AllocHGlobal(length);
            Marshal.Copy(buff, 0, v, length);
            // Finds entities contained by the polygon set, with `sql` as an optional extra filter.
            var f = new CEntityFetcher(OVLayer_Pipeline_SearchByInclude(m_hLayer, epsgCode, v, length, sql));
            Marshal.FreeHGlobal(v);
            return f;
        }
        public override CEntityFetcher SearchByIntersect(int epsgCode, WelvaLin.Geometry.GeoPolygonSet pgs, string sql = null)
        {
            var var = new Serialize.VarStruct();
            var["GEO"].Set(pgs);
            var buff = var.ToBlob();
            int length = buff.Length;
            IntPtr v = Marshal.AllocHGlobal(length);
            Marshal.Copy(buff, 0, v, length);
            // Finds entities that intersect the polygon set; the buffer handling is the same as in
            // the other searches.
            var f = new CEntityFetcher(OVLayer_Pipeline_SearchByIntersect(m_hLayer, epsgCode, v, length, sql));
            Marshal.FreeHGlobal(v);
            return f;
        }
    }
}
