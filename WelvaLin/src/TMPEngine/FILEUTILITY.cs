using System;
using WelvaLin.Serialize;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    public class FileUtility
    {
        /// <summary>
        /// 取得向量檔所有圖層資訊
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <returns>檔案所有圖層資訊<para/>
        /// {<para/>
        /// &#160; (1)Num 圖層數目<para/>
        /// &#160; (2)LayerxID 第x個圖層編號<para/>
        /// &#160; (3)LayerxName 第x個圖層名稱<para/>
        /// &#160; (4)LayerxType 第x個圖層類型<para/>
        /// &#160;&#160;&#160;&#160;0: None<para/>
        /// &#160;&#160;&#160;&#160;1: Point<para/>
        /// &#160;&#160;&#160;&#160;2: Line<para/>
        /// &#160;&#160;&#160;&#160;3: Area<para/>
        /// &#160;&#160;&#160;&#160;4: Annotation<para/>
        /// &#160;&#160;&#160;&#160;5: Table<para/>
        /// &#160;&#160;&#160;&#160;6: Mix<para/>
        /// &#160;&#160;&#160;&#160; } </returns>
        [Obsolete]
        public static VarStruct GetLayersFromDB(string filePath)
        {
            return CVectorFile.LayerInfo.ToStruct(CVectorFile.GetLayersFromDB(filePath));
        }

        /// <summary>
        /// 取得圖層欄位定義
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="layerID">圖層ID</param>
        /// <returns>圖層欄位定義</returns>
        [Obsolete]
        public static CFieldDefineCollection GetFieldDefineFromDB(string filePath, int layerID)
        {
            return CVectorFile.GetFieldDefineFromDB(filePath, layerID);
        }

        /// <summary>
        /// 取得向量檔物件屬性
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="layerID">圖層ID</param>
        /// <param name="entityID">物件ID</param>
        /// <returns>物件資料結構</returns>
        [Obsolete]
        public static VarStruct GetEntityFromDB(string filePath, int layerID, int entityID)
        {
            return CVectorFile.GetEntityFromDB(filePath, layerID, entityID).ToStruct();
        }

        /// <summary>
        /// 取得向量檔多筆物件屬性
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="layerID">圖層ID</param>
        /// <param name="entityIDList">物件ID列表</param>
        /// <returns>物件集合資料結構<para/>{ <para/>
        /// &#160; (1)Num 集合內物件數目<para/>
        /// &#160; (2).Entityx 第x個物件資料結構<para/>
        /// } </returns>
        [Obsolete]
        public static VarStruct GetEntitiesFromDB(string filePath, int layerID, int[] entityIDList)
        {
            return Entity2D.CollectionToStruct(CVectorFile.GetEntitiesFromDB(filePath, layerID, entityIDList));
        }

        /// <summary>
        /// 取得向量檔物件ID列表
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="layerID">圖層ID</param>
        /// <param name="partSQL">SQL Stirng</param>
        /// <returns>ID列表資料結構<para/>{ <para/>
        /// &#160; (1)Num 找到全部物件數目<para/>
        /// &#160; (2)Returned 傳回物件數目<para/>
        /// &#160; (3)Index0..x 傳回物件ID列表<para/>
        /// } </returns>
        [Obsolete]
        public static VarStruct GetEntityIDsBySQLFromDB(string filePath, int layerID, string partSQL)
        {
            return Entity2D.EntityIDsToStruct(CVectorFile.GetEntityIDsBySQLFromDB(filePath, layerID, partSQL));
        }

        /// <summary>
        /// HasLayerNameFromDB, Return whether the external layers vector file has the form name
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="layerName">Name</param>
        /// <returns></returns>
        [Obsolete]
        public static bool HasLayerNameFromDB(string filePath, string layerName)
        {
            return CVectorFile.HasLayerNameFromDB(filePath, layerName);
        }

        /// <summary>
        /// 取得3D檔所有圖層資訊
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <returns>3D圖層資訊。<para/>{ <para/>
        /// &#160; (1)Num 所有3D圖層數目<para/>
        /// &#160; (2)LayerxName 第X個3D圖層名稱<para/>
        /// &#160;&#160;&#160;&#160;D_Bathymetry: DEM<para/>
        /// &#160;&#160;&#160;&#160;D_Model: .cfg model層<para/>
        /// &#160;&#160;&#160;&#160;D_Vector: .shp vector文件..<para/>
        /// &#160; (3)LayerxType 第x個圖層類型<para/>
        /// &#160;&#160;&#160;&#160;Terrain:<para/>
        /// &#160;&#160;&#160;&#160;Model: <para/>
        /// &#160;&#160;&#160;&#160;Vector: <para/>
        /// } </returns>
        [Obsolete]
        public static VarStruct GetOviewLayersFromDB(string filePath)
        {
            return CFileDB.Layer3DInfo.ToStruct(CFileDB.GetOviewLayersFromDB(filePath));
        }

        /// <summary>
        /// 取得DEM圖層所用之DEM檔
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="layerName">3D圖層名稱</param>
        /// <returns>DEM file names (array)</returns>
        [Obsolete]
        public static string[] GerDemFilesFromDB(string filePath, string layerName)
        {
            return COviewLayer_Terrain.GetDemFilesFromDB(filePath, layerName);
        }


        /// <summary>
        /// 產生地理定位檔
        /// </summary>
        /// <param name="filePath">檔名包含磁碟機代號、路徑</param>
        /// <param name="boundary">邊界</param>
        /// <returns>成功否？</returns>
        [Obsolete]
        public static bool MakeGeoReference(string filePath, GeoBoundary boundary)
        {
            return CRasterLayer.MakeGeoReference(filePath, boundary);
        }
    }
}
