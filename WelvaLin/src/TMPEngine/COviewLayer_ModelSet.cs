/*
 * Wraps a native model-set layer handle so callers can read its field schema and run SQL and
 * spatial queries. Each spatial query serializes its geometry into a VarStruct under the key GEO
 * and copies that blob into unmanaged memory. It then calls the native search with m_hLayer and
 * wraps the returned handle in a CEntityFetcher before freeing the buffer. The field schema is
 * fetched once and then cached.
 */
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using System;
using System.Runtime.InteropServices;

namespace WelvaLin.TMPEngine
{
	public class COviewLayer_ModelSet : COviewQueryableLayer
	{
		internal COviewLayer_ModelSet(CGeoDatabase db, ulong hLayer)
			: base(db, hLayer)
		{
		}

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool OVLayer_ModelSet_GetFieldDefine(ulong hLayer, out IntPtr data, ref int dataLength);

		/// <summary>
		/// Cache for FieldDefine; stays null until a native fetch succeeds with matching name and
		/// type counts.
		/// </summary>
		private CFieldDefineCollection m_Collection;

		public override CFieldDefineCollection FieldDefine
		{
			get
			{
                if (m_Collection == null)
                {
					IntPtr targetData;
					int targetLength = 0;
					// The native call fills targetData with an engine-allocated blob and
					// targetLength with its size; on failure nothing is parsed or freed, the
					// getter returns null, and the next access tries again.
					if (OVLayer_ModelSet_GetFieldDefine(m_hLayer, out targetData, ref targetLength))
					{
						byte[] _ArrayTarget = new byte[targetLength];
						Marshal.Copy(targetData, _ArrayTarget, 0, targetLength);
						VarStruct _StructTarget = new VarStruct();
						_StructTarget.FromBlob(_ArrayTarget);
						VarArray fieldNames = _StructTarget["FIELDNAMES"].GetArray();
						VarArray fieldTypes = _StructTarget["FIELDTYPES"].GetArray();
						// Names and types are parallel arrays paired by index; with 3 names and 2
						// types, for example, no collection is built, so the getter returns null
						// and repeats the native call next time.
						if (fieldNames.GetSize() == fieldTypes.GetSize())
						{
                            System.Collections.Generic.List<CFieldDefine> lst = new System.Collections.Generic.List<CFieldDefine>();
							for (int i = 0; i < fieldNames.GetSize(); i++)
							{
								CFieldDefine fd = new CFieldDefine();
								fd.m_Name = fieldNames[i].GetString();
								// The stored integer is cast straight to FIELD_TYPE, so engine
								// codes must match that enum's values.
								fd.m_Type = (FIELD_TYPE)(fieldTypes[i].GetInt32());
								lst.Add(fd);
							}
							m_Collection = new CFieldDefineCollection(lst);
						}
						// Released whether or not a collection was built, and only after the
						// managed copy has been parsed.
						Utility.FreeMem(targetData);
					}
				}
				return m_Collection;
			}
		}

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern ulong OVLayer_ModelSet_SearchBySQL(ulong hLayer, string sql);
		public override CEntityFetcher SearchBySQL(string sql)
		{
			// The returned native handle is handed to the fetcher unchanged.
			return new CEntityFetcher(OVLayer_ModelSet_SearchBySQL(m_hLayer, sql));
		}

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		static extern ulong OVLayer_ModelSet_SearchByDistance(ulong hLayer, int epsgCode, IntPtr geo, int length, Double distance, string sql);
		public override CEntityFetcher SearchByDistance(int epsgCode, GeoPoint p, Double distance, string sql = null)
		{
			VarStruct vs = new VarStruct();
			vs["GEO"].Set(p);
			byte[] buf = vs.ToBlob();
			int l = buf.Length;
			// The engine takes a pointer and length rather than a managed array, so the blob goes
			// into unmanaged memory first.
			IntPtr pBuf = Marshal.AllocHGlobal(l);
			Marshal.Copy(buf, 0, pBuf, l);
			CEntityFetcher rtn = new CEntityFetcher(OVLayer_ModelSet_SearchByDistance(m_hLayer, epsgCode, pBuf, l, distance, sql));
			// Freed only after the native call has returned and the fetcher is built.
			Marshal.FreeHGlobal(pBuf);
			return rtn;
		}
		/// <summary>
		/// Same sequence as the point overload; only the geometry stored under GEO differs, and all
		/// three overloads share one native entry point.
		/// </summary>
		public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolyline pl, Double distance, string sql = null)
		{
			VarStruct vs = new VarStruct();
			vs["GEO"].Set(pl);
			byte[] buf = vs.ToBlob();
			int l = buf.Length;
			IntPtr pBuf = Marshal.AllocHGlobal(l);
			Marshal.Copy(buf, 0, pBuf, l);
			CEntityFetcher rtn = new CEntityFetcher(OVLayer_ModelSet_SearchByDistance(m_hLayer, epsgCode, pBuf, l, distance, sql));
			Marshal.FreeHGlobal(pBuf);
			return rtn;
		}
		public override CEntityFetcher SearchByDistance(int epsgCode, GeoPolygonSet pgs, Double distance, string sql = null)
		{
			VarStruct vs = new VarStruct();
			vs["GEO"].Set(pgs);
			byte[] buf = vs.ToBlob();
			int l = buf.Length;
			IntPtr pBuf = Marshal.AllocHGlobal(l);
			Marshal.Copy(buf, 0, pBuf, l);
			CEntityFetcher rtn = new CEntityFetcher(OVLayer_ModelSet_SearchByDistance(m_hLayer, epsgCode, pBuf, l, distance, sql));
			Marshal.FreeHGlobal(pBuf);
			return rtn;
		}

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		static extern ulong OVLayer_ModelSet_SearchByInclude(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);
		/// <summary>
		/// Finds entities contained by the polygon set, using the same serialize, copy, call and
		/// free sequence as the distance searches.
		/// </summary>
		public override CEntityFetcher SearchByInclude(int epsgCode, GeoPolygonSet pgs, string sql = null)
		{
			VarStruct vs = new VarStruct();
			vs["GEO"].Set(pgs);
			byte[] buf = vs.ToBlob();
			int l = buf.Length;
			IntPtr pBuf = Marshal.AllocHGlobal(l);
			Marshal.Copy(buf, 0, pBuf, l);
			CEntityFetcher rtn = new CEntityFetcher(OVLayer_ModelSet_SearchByInclude(m_hLayer, epsgCode, pBuf, l, sql));
			Marshal.FreeHGlobal(pBuf);
			return rtn;
		}

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		static extern ulong OVLayer_ModelSet_SearchByIntersect(ulong hLayer, int epsgCode, IntPtr geo, int length, string sql);
		/// <summary>
		/// Same sequence, but matches entities intersecting the polygon set.
		/// </summary>
		public override CEntityFetcher SearchByIntersect(int epsgCode, GeoPolygonSet pgs, string sql = null)
		{
			VarStruct vs = new VarStruct();
			vs["GEO"].Set(pgs);
			byte[] buf = vs.ToBlob();
			int l = buf.Length;
			IntPtr pBuf = Marshal.AllocHGlobal(l);
			Marshal.Copy(buf, 0, pBuf, l);
			CEntityFetcher rtn = new CEntityFetcher(OVLayer_ModelSet_SearchByIntersect(m_hLayer, epsgCode, pBuf, l, sql));
			Marshal.FreeHGlobal(pBuf);
			return rtn;
		}

	}
}
