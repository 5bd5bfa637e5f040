using WelvaLin.Serialize;

namespace WelvaLin.TMPEngine
{
    /// <summary>
    /// Login input parameter, pass to the function
    /// Login(LoginInputParameter inputData, out LoginOutputParameter outputData)
    /// </summary>
    public class LoginInputParameter
    {
        private readonly CGeoDatabase m_DB;
        private readonly CGroupCollection m_Groups;

        /// <summary>
        /// Groups are read once at construction time, so the Groups property shows the database as
        /// it was at login.
        /// </summary>
        internal LoginInputParameter(CGeoDatabase db)
        {
            m_DB = db;
            m_Groups = m_DB.GetGroups();

        }


        public SERVICE_TYPE ServiceType { get; set; }

        /// <summary>
        ///  目標文件名稱(Url)，Full qualified 檔名
        /// </summary>
        public string LayerName { get; set; } = "";

        /// <summary>
        /// 使用者名稱
        /// </summary>
        public string Username { get; set; } = "";

        /// <summary>
        /// 密碼
        /// </summary>
        public string Password { get; set; } = "";

        /// <summary>
        /// 使用者 Ip
        /// </summary>
        public string Ip { get; set; } = "";

        /// <summary>
        /// Login 時 Plugin 給的 session ID
        /// </summary>
        public string SessionID { get; set; } = "";

        /// <summary>
        /// Get Groups
        /// </summary>
        public CGroupCollection Groups { get { return m_Groups; } }
    }

    /// <summary>
    /// Login output parameter, must set when call the function
    /// Login(LoginInputParameter inputData, out LoginOutputParameter outputData)
    /// </summary>
    public class LoginOutputParameter
    {
        /// <summary>
        /// 允許使用哪個群組(CanLogin 設為 True 時有意義)
        /// </summary>
        public string GroupName { get; set; } = "";
        /// <summary>
        /// true 允許此次登入, false, 不允許此次登入
        /// </summary>
        public bool CanLogin { get; set; } = false;
        /// <summary>
        /// Message from the login plugin
        /// </summary>
        public string Memo { get; set; } = "";
    }
}
