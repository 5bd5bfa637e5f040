/*
 * Wraps a native road-network manager from TileMapEngine_64.dll, built from a vector layer's
 * handle and a serialized search option. Each call packs its inputs into a VarStruct, turns it
 * into a blob, copies the blob to unmanaged memory for the native call, and frees that memory
 * right after. Isochrone results come back as a native buffer that is parsed into a VarStruct and
 * then freed. Path searches return a native handle wrapped in CNetworkPathFetcher. Dispose
 * releases the manager handle.
 */
using System;
using System.Runtime.InteropServices;
using WelvaLin.Geometry;
using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
	public class CNetworkManager : IDisposable
	{
		/// <summary>
		/// Native manager handle. The constructor throws if the native side returns zero, so a
		/// constructed instance holds a nonzero handle.
		/// </summary>
		internal ulong m_hNetworkManager = 0;
		/// <summary>
		/// Kept so SearchPath can pass the layer's handle to the native search along with the
		/// manager handle.
		/// </summary>
		private CVectorLayer_Base m_VectorLayer = null;

		public enum NetworkSource
		{
			Nlsc,
			Osm,
		}

		//行駛模式
		public enum TransportMode
        {
			/// <summary>
			/// These numeric values also serve as speed limits: the TransportMode overload of
			/// CreateSpeedModeNetworkSearchOption passes (int)transportMode to SetSpeedLimit, so
			/// Car gives 120.
			/// </summary>
			Walking = 5,
			Motorcycle = 80,
			Car = 120,
        }

		//快取模式
		public enum CacheMode
		{
			/// <summary>
			/// 不使用快取，跑演算法用
			/// </summary>
			NoCache,

			/// <summary>
			/// 快取於記憶體中，給App送路網圖資用。此模式從手機或瀏覽器發出request時會避免資料太大
			/// 將圖資以Gzip方式傳到適合裝置
			/// 若沒有快取過，將會在第一次快取圖資時長時間阻塞
			/// 兩個以上的request也會阻塞直到第一次快取成功
			/// </summary>
			RamCache,
		}

		public enum IsochroneResultType
		{
			ConvexHull,

			ExtendPolyline,
		}

		/// <summary>
		/// Chooses the NLSC or OSM option source, then applies the given speed limit. Any enum
		/// value other than Nlsc or Osm returns null instead of an option.
		/// </summary>
		public static NetworkSearchOption CreateSpeedModeNetworkSearchOption(NetworkSource networkSource, double speedLimit)
		{
			SpeedModeOptionGenerator.ISource source;
			switch (networkSource)
			{
				case NetworkSource.Nlsc:
					source = new SpeedModeOptionGenerator.NLSCSource();
					break;

				case NetworkSource.Osm:
					source = new SpeedModeOptionGenerator.OSMSource();
					break;

				default: return null;
			}

			var generator = new SpeedModeOptionGenerator(source);
			generator.SetSpeedLimit(speedLimit);
			return generator.CreateOption();
		}


		/// <summary>
		/// Works like the overload above, but takes the speed limit from the enum's numeric value
		/// and also records the mode. For example, Motorcycle calls SetSpeedLimit(80) and then
		/// SetTransportMode(Motorcycle).
		/// </summary>
		public static NetworkSearchOption CreateSpeedModeNetworkSearchOption(NetworkSource networkSource, TransportMode transportMode)
		{
			SpeedModeOptionGenerator.ISource source;
			switch (networkSource)
			{
				case NetworkSource.Nlsc:
					source = new SpeedModeOptionGenerator.NLSCSource();
					break;

				case NetworkSource.Osm:
					source = new SpeedModeOptionGenerator.OSMSource();
					break;

				default: return null;
			}

			var generator = new SpeedModeOptionGenerator(source);
			generator.SetSpeedLimit((int)transportMode);
			generator.SetTransportMode(transportMode);
			return generator.CreateOption();
		}

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		static extern ulong NetworkManager_New(ulong hVectorLayer, int cacheMode, IntPtr pOptionData, int optionDataLength);

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool NetworkManager_Free(ulong hNetworkManager);

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		private static extern bool NetworkManager_CreateIsochrone(ulong hNetworkManager, IntPtr pParamData, int paramDataLength,
			out IntPtr pRetData, ref int retDataLength);

		/// <summary>
		/// The option is serialized to a blob and copied into unmanaged memory. That memory lives
		/// only for the NetworkManager_New call.
		/// </summary>
		public CNetworkManager(CVectorLayer_Base vectorLayer, CacheMode cacheMode, NetworkSearchOption netWorkSearchOption)
		{
			this.m_VectorLayer = vectorLayer;

			VarStruct varData = netWorkSearchOption.ToVarStruct();
			byte[] blob = varData.ToBlob();
			IntPtr pOptionData = Marshal.AllocHGlobal(blob.Length);
			Marshal.Copy(blob, 0, pOptionData, blob.Length);

			this.m_hNetworkManager = NetworkManager_New(vectorLayer.m_hLayer, (int)cacheMode, pOptionData, blob.Length);
			// Freed before the handle check, so the unmanaged copy is released whether creation
			// succeeds or fails.
			Marshal.FreeHGlobal(pOptionData);

			if (this.m_hNetworkManager == 0)
				throw (new Exception("This layer does not have road network table"));
		}

		/// <summary>
		/// 建立Isochrone
		/// </summary>
		/// <param name="epsg">路網圖層的epsg code</param>
		/// <param name="beginPos">起點</param>
		/// <param name="totalCastLimit">最大路網長度(或是時限)</param>
		/// <param name="resultType">圈出結果的方式：1. ConvexHull 2. 路網為骨架緩衝(ExtendPolyline)</param>
		/// <param name="polylines">到每個端點為止的上限路線</param>
		/// <param name="polygonSet">圈出來的範圍</param>
		/// <param name="errorRange">路網圖層匹配起點時的搜尋緩衝範圍，單位與圖層一致(吃進epsg code轉換後的單位，如公尺則輸入數值為(公尺))</param>
		public bool CreateIsochrone(int epsg, GeoPoint beginPos, double totalCastLimit, IsochroneResultType resultType,
			out GeoPolyline[] polylines, out GeoPolygonSet polygonSet, double extendRatio = 0.2, double errorRange = 1000)
		{
			// Builds the parameter record from named fields. resultType is stored as its int
			// value, ConvexHull as 0 and ExtendPolyline as 1.
			VarStruct varParam = new VarStruct();
			varParam["epsg"].Set(epsg);
			varParam["beginPos"].Set(beginPos);
			varParam["totalCastLimit"].Set(totalCastLimit);
			varParam["resultType"].Set((int)resultType);
			varParam["extendRatio"].Set(extendRatio);
			varParam["errorRange"].Set(errorRange);

			byte[] blob = varParam.ToBlob();
			IntPtr pParamData = Marshal.AllocHGlobal(blob.Length);
			Marshal.Copy(blob, 0, pParamData, blob.Length);

			int retDataLength = 0;
			IntPtr pRetData;

			// The output buffer is parsed below whatever bRet is. bRet is only handed back to the
			// caller at the end.
			bool bRet = NetworkManager_CreateIsochrone(this.m_hNetworkManager, pParamData, blob.Length, out pRetData, ref retDataLength);
			Marshal.FreeHGlobal(pParamData);


			VarStruct varStruct = new VarStruct();
			varStruct.FromBlob(pRetData, retDataLength);

			// The native result buffer is released once FromBlob has read it into varStruct.
			Utility.FreeMem(pRetData);

			//get polyline, get polygon
			VarArray pts = varStruct["polylines"].GetArray();
			// Sized from the returned "polylines" array, so an empty array yields a zero-length
			// result.
			polylines = new GeoPolyline[pts.GetSize()];

			for (int i = 0; i < pts.GetSize(); i++)
			{
				polylines[i] = pts[i].GetPolyline();
			}

			polygonSet = varStruct["polygonSet"].GetPolygon();
			return bRet;
		}

		/// <summary>
		/// 建立Isochrone. 時速製圖法(產出為時間上線，而非距離上線)
		/// </summary>
		/// <param name="epsg">路網圖層的epsg code</param>
		/// <param name="beginPos">起點</param>
		/// <param name="timeLimit">時間上限(秒數)</param>
		/// <param name="resultType">圈出結果的方式：1. ConvexHull 2. 路網為骨架緩衝(ExtendPolyline)</param>
		/// <param name="polylines">到每個端點為止的上限路線</param>
		/// <param name="polygonSet">圈出來的範圍</param>
		/// <param name="errorRange">路網圖層匹配起點時的搜尋緩衝範圍，單位與圖層一致(吃進epsg code轉換後的單位，如公尺則輸入數值為(公尺))</param>
		public bool CreateIsochrone_SpeedMode(int epsg, GeoPoint beginPos, double timeLimit, IsochroneResultType resultType,
			out GeoPolyline[] polylines, out GeoPolygonSet polygonSet, double extendRatio = 0.2, double errorRange = 1000)
        {
			// Divides the seconds limit by 60 before forwarding it as totalCastLimit. For example,
			// 1800 seconds becomes 30.
			return CreateIsochrone(epsg, beginPos, timeLimit / 60, resultType, out polylines, out polygonSet, extendRatio, errorRange);
        }

		[DllImport("TileMapEngine_64.dll", CharSet = CharSet.Ansi)]
		static extern ulong NetworkManager_SearchNetworkPath(ulong hVectorLayer, ulong hNetworkManager, IntPtr pParamData, int paramDataLength);

		/// <summary>
		/// 搜尋起點至終點的路線，以LineString回傳
		/// </summary>
		/// <param name="epsgCode">path的epsg code. 路網內部會自動幫你轉換</param>
		/// <param name="beginPoint">起點</param>
		/// <param name="endPoint">終點</param>
		/// <param name="errorRange">匹配起點和終點到路網時的搜尋範圍</param>
		public CNetworkPathFetcher SearchPath(int epsgCode, GeoPoint beginPoint, GeoPoint endPoint, double errorRange = 100)
		{
			VarStruct varParam = new VarStruct();
			varParam["epsgCode"].Set(epsgCode);
			varParam["beginPoint"].Set(beginPoint);
			varParam["endPoint"].Set(endPoint);
			varParam["errorRange"].Set(errorRange);

			byte[] blob = varParam.ToBlob();
			int paramDataLength = blob.Length;

			IntPtr pParamData = Marshal.AllocHGlobal(paramDataLength);
			Marshal.Copy(blob, 0, pParamData, paramDataLength);


			// A zero handle means no path was produced. The method then frees the parameter memory
			// and returns null.
			ulong hNetworkPathFetcher = NetworkManager_SearchNetworkPath(this.m_VectorLayer.m_hLayer, this.m_hNetworkManager, pParamData, paramDataLength);
			if (hNetworkPathFetcher == 0)
			{
				Marshal.FreeHGlobal(pParamData);
				return null;
			}

			CNetworkPathFetcher networkPathFetcher = new CNetworkPathFetcher(hNetworkPathFetcher);

			// The parameter memory is freed on this path too, so it is released in both the
			// success and null cases.
			Marshal.FreeHGlobal(pParamData);

			return networkPathFetcher;
		}

		#region IDisposable 成員
		/// <summary>
		/// Releases the native manager. The bool result of NetworkManager_Free is not used.
		/// </summary>
		public void Dispose()
		{
			NetworkManager_Free(this.m_hNetworkManager);
		}
		#endregion
	}
}
