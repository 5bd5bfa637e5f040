using System.Collections.Generic;
using System.Linq;

using WelvaLin.Serialize;
using WelvaLin.Geometry;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// implement the Draw functions
    /// </summary>
    public abstract class DrawBaseClass
    {
        /// <summary>
        /// Plugin initial, register plugin variables
        /// </summary>
        /// <returns></returns>
        public abstract bool Init();

        /// <summary>
        /// Plugin destroyed, release plugin used memory
        /// </summary>
        public abstract void DeInit();
        /// <summary>
        /// Get plugin supports Draw commands(not case sensitive), return strings
        /// ex: EOCAD:DXF, PATIP:PIX
        /// </summary>
        /// <returns>supports commands</returns>
        public abstract string[] GetSupportDrawCmds();

        /// <summary>
        /// Draw
        /// </summary>
        /// <param name="db">The accessing db</param>
        /// <param name="drawCmd">the implement command</param>
        /// <param name="sessionID">this access session unique ID, valid for user login session,
        /// unless the access
        /// was from(EOCSURF, STReport...) use(Draw,ListData...) this plugin</param>
        /// <param name="layerName">database layer name</param>
        /// <param name="g">drawing graphics</param>
        /// <param name="rte">client return transfer value</param>
        /// <param name="epsgNum">client return epsg number</param>
        /// <param name="drawData">drawing data: ex. color, thickness...</param>
        /// <returns>true for OK, false for Fail</returns>
        public abstract bool Draw(CGeoDatabase db, string drawCmd, string sessionID, string layerName,
            System.Drawing.Graphics g, RealTransferEngine rte, int epsgNum, VarStruct drawData);
        /// <summary>
        /// Get Layer Setting
        /// </summary>
        /// <param name="db">The accessing db</param>
        /// <param name="drawCmd">the implement command</param>
        /// <param name="layerName">the layer name to get setting</param>
        /// <param name="retParm">OUTPUT retParam</param>
        /// <returns>true for OK, false for Fail</returns>
        public abstract bool GetLayerSetting(CGeoDatabase db, string drawCmd, string layerName, out VarStruct retParm);
        /// <summary>
        /// Get Layer Boundary
        /// </summary>
        /// <param name="db">The accessing db</param>
        /// <param name="drawCmd">the implement command</param>
        /// <param name="layerName">the layer name to get boundary</param>
        /// <param name="retParm">return boundary</param>
        /// <param name="boundaryEPSG">the boundary EPSG number(ex: 3825)</param>
        /// <returns>true for OK, false for Fail</returns>
        public abstract bool GetLayerBoundary(CGeoDatabase db, string drawCmd, string layerName, out GeoBoundary retParm, out int boundaryEPSG);
    }


    /// <summary>
    /// implement the cmd(DoCmd, ListData...) functions
    /// </summary>
    public abstract class DoCmdBaseClass
    {
        /// <summary>
        /// Plugin initial, register plugin variables
        /// </summary>
        /// <returns></returns>
        public abstract bool Init();

        /// <summary>
        /// Plugin destroyed, release plugin used memory
        /// </summary>
        public abstract void DeInit();
        /// <summary>
        /// Get plugin supports cmds(not case sensitive), return strings
        /// ex: REPORT:PDF, GEER:GRID
        /// </summary>
        /// <returns>supports command</returns>
        public abstract string[] GetSupportCmds();

        /// <summary>
        /// DoCmd
        /// </summary>
        /// <param name="db">The accessing db</param>
        /// <param name="cmd">the implement command</param>
        /// <param name="sessionID">this access session unique ID, valid for user login session,
        /// unless the access
        /// was from(EOCSURF, STReport...) use(Draw,ListData...) this plugin</param>
        /// <param name="inputParm">the input parameter</param>
        /// <param name="retParm">the return parameter(result)</param>
        /// <returns>true for OK, false for Fail</returns>
        public abstract bool DoCmd(CGeoDatabase db, string cmd, string sessionID, VarStruct inputParm, out VarStruct retParm);

        /// <summary> Do command asynchronously </summary>
        /// <param name="status"> Use this object to get status(ex. Percentage, Message), check abort...info.
        /// This object is passed by reference, so it is valid outside the function.</param>
        public virtual bool DoCmdAsync(CGeoDatabase db, string cmd, string sessionID, VarStruct inputParam, int commandID, CommandStatus status)
        {
            return false;
        }

        /// <summary> Return the result of this command </summary>
        public virtual bool DoCmdAsync_GetData(CGeoDatabase db, string cmd, string sessionID, int commandID, string message, CommandStatus status, out VarStruct retParm)
        {
            retParm = null;
            return false;
        }
    }


    public class CommandStatus
    {
        /// <summary>
        /// m_Percent is stored as given and is not clamped to 0..100.
        /// </summary>
        double m_Percent; // 0~100
        internal bool m_IsAbort;

        /// <summary> Notify the brower when the abort request is sent </summary>
        public AbortHandler AbortEvent;
        public delegate void AbortHandler();

        ~CommandStatus()
        {
        }

        /// <summary> You can outside call this function <para/>
        /// You can set this by yourself(ex. timeout, user cancel...) </summary>
        public void SetAbort()
        {
            m_IsAbort = true;

            if (AbortEvent != null)
                AbortEvent();
        }

        /// <summary> Called within DoCmdAsync() </summary>
        public bool IsAbort()
        {
            return m_IsAbort;
        }


        #region message
        string m_Message = "";
        object m_progMsgLocker = new object();

        /// <summary> Called within DoCmdAsync() </summary>
        public void SetMessage(string message)
        {
            lock (m_progMsgLocker)
            {
                m_Message = message;
            }
        }
        /// <summary> You can outside call this function </summary>
        public string GetMessage()
        {
            lock (m_progMsgLocker)
            {
                return m_Message;
            }
        }
        #endregion


        #region progress
        object m_progressLocker = new object();

        /// <summary> Called within DoCmdAsync() </summary>
        public void SetProgress(double percent)
        {
            lock (m_progressLocker)
            {
                m_Percent = percent;
            }
        }

        /// <summary> You can outside call this function </summary>
        public string GetProgress()
        {
            lock (m_progressLocker)
            {
                return m_Percent.ToString();
            }
        }
        public double GetProgress_lf()
        {
            lock (m_progressLocker)
            {
                return m_Percent;
            }
        }

        #endregion


        #region data
        public VarStruct m_Data = new VarStruct();
        object m_dataLocker = new object();

        /// <summary> Called within DoCmdAsync() </summary>
        public void SetData(VarStruct data)
        {
            // m_Data is public, and direct access to it skips this lock.
            lock (m_dataLocker)
            {
                m_Data = new VarStruct();
                m_Data.FromBlob(data.ToBlob());
            }
        }

        /// <summary> You can outside call this function </summary>
        public void GetData(out VarStruct data)
        {
            lock (m_dataLocker)
            {
                data = new VarStruct();
                data.FromBlob(m_Data.ToBlob());
            }
        }
        #endregion
    }


    /// <summary>
    /// Plug-in API class for Account system.<para/>
    /// You must implement this class and compile as Plug-in module to use it.
    /// </summary>
    public abstract class AccountBaseClass
    {
        /// <summary>
        /// Plugin initial, register plugin variables
        /// </summary>
        /// <returns></returns>
        public abstract bool Init();

        /// <summary>
        /// Plugin destroyed, release plugin used memory
        /// </summary>
        public abstract void DeInit();

        /// <summary>
        /// Used to Login
        /// </summary>
        /// <returns>
        /// return true if login OK, false otherwise
        /// </returns>
        public abstract bool Login(LoginInputParameter inputData, out LoginOutputParameter outputData);
    }

    /// <summary> A snap class </summary>
    public abstract class SnapBaseClass
    {
        public abstract bool Init();

        public abstract void DeInit();

        public abstract bool GetSnapGeometry(CGeoDatabase db, string layerName, GeoPoint point, double distance, int epsgCode, out List<Geo> geos);
    }


    /// <summary> 圖層資訊，類似 HintText </summary>
    public abstract class FeatureInfoBaseClass
    {
        /// <summary> Plugin 初始化 </summary>
        public abstract bool Init();

        /// <summary> Plugin 飲構 </summary>
        public abstract void DeInit();

        /// <summary> 取得圖層資訊 </summary>
        public abstract bool GetFeatureInfo(CGeoDatabase db, string sessionID, string layerName, int epsg, GeoPoint point, double distance, out VarStruct ret);
    }
}
