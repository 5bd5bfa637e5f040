/*
 * Exposes the toilet widget's project store as named commands through DoCmdBaseClass. Init builds
 * the DBManager, which opens the database and restarts polling, and records the command names that
 * GetSupportCmds reports. DoCmd then routes each call by exact name to a handler, which reads
 * arguments from inputParm, calls DBManager and fills retParm. The create, project and history
 * handlers catch errors and report them as success false with errMessage, returning true either
 * way.
 */
using System.Collections.Generic;
using System.Linq;
using WelvaLin.TMPEngine;
using WelvaLin.Serialize;

namespace SmartPublicToiletWidgetDoCmd
{
    public class SmartPublicToiletDoCmd : DoCmdBaseClass
    {
        public override bool Init()
        {
            // Building DBManager here means the database file, tables and pollers are set up when
            // the plugin initializes, not on the first command.
            m_dbManager = new DBManager();

            m_cmd.Add("CreateWidgetSmartToiletProject");
            m_cmd.Add("DeleteWidgetSmartToiletProject");
            m_cmd.Add("GetWidgetAllSmartToiletProjectName");
            m_cmd.Add("GetWidgetSmartToiletProject");
            m_cmd.Add("GetWidgetSmartPublicToiletHistory");

            return true;
        }
        public override void DeInit()
        { }
        /// <summary>
        /// Lists exactly the names registered in Init; DoCmd's switch must use the same strings.
        /// </summary>
        public override string[] GetSupportCmds()
        {
            return m_cmd.ToArray();
        }

        /// <summary>
        /// An unrecognised cmd leaves success false and retParm null.
        /// </summary>
        public override bool DoCmd(CGeoDatabase db, string cmd, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            bool success = false;
            retParm = null;

            switch (cmd)
            {
                case "CreateWidgetSmartToiletProject":
                    success = CreateWidgetSmartToiletProject(db, sessionID, inputParm, out retParm);
                    break;
                case "DeleteWidgetSmartToiletProject":
                    success = DeleteWidgetSmartToiletProject(db, sessionID, inputParm, out retParm);
                    break;
                case "GetWidgetAllSmartToiletProjectName":
                    success = GetWidgetAllSmartToiletProjectName(db, sessionID, inputParm, out retParm);
                    break;
                case "GetWidgetSmartToiletProject":
                    success = GetWidgetSmartToiletProject(db, sessionID, inputParm, out retParm);
                    break;
                case "GetWidgetSmartPublicToiletHistory":
                    success = GetWidgetSmartPublicToiletHistory(db, sessionID, inputParm, out retParm);
                    break;
            }
            return success;
        }

        /// <summary>
        /// Returns the names under ret as an array sized to the list, which is empty when there are
        /// no projects. This handler sets no success field and catches nothing.
        /// </summary>
        bool GetWidgetAllSmartToiletProjectName(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();

            List<string> projects = m_dbManager.GetWidgetAllSmartToiletProjectName();
            VarArray projectsVa = retParm["ret"].CreateArray(projects.Count);
            for (int i = 0; i < projects.Count; i++)
            {
                projectsVa[i].Set(projects[i]);
            }
            return true;
        }

        private bool CreateWidgetSmartToiletProject(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                // success is set true up front and overwritten in the catch. Any exception below,
                // including the validation throws, therefore ends as success false with its
                // message.
                retParm["success"].Set(true);
                //名稱
                string projectName = inputParm["projectName"].GetString();
                if (projectName == "")
                {
                    throw new System.Exception("projectName empty");
                }

                //更新時間
                double updateFrequency = inputParm["updateFrequency"].GetDouble();

                //輸入
                VarArray apiVa = inputParm["api"].GetArray();
               
                // Checked before writing so that a duplicate name gets this message. The UNIQUE
                // column would also reject it, but as a database exception.
                if (m_dbManager.GetWidgetAllSmartToiletProjectName().Contains(projectName))
                {
                    throw new System.Exception("名稱重複");
                }

                string location = inputParm["location"].GetString();
                if (location == "")
                {
                    throw new System.Exception("location empty");
                }
                // Stores the project and starts polling each api; updateFrequency is stored as
                // given.
                m_dbManager.CreateWidgetSmartToiletProject(projectName, updateFrequency, apiVa, location);
            }
            catch (System.Exception e)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(e.Message);
            }
            return true;
        }

        /// <summary>
        /// There is no try here: an exception from the database reaches the caller instead of a
        /// success false reply. An unknown name still answers success true.
        /// </summary>
        private bool DeleteWidgetSmartToiletProject(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();

            string projectName = inputParm["name"].GetString();
            m_dbManager.DeleteWidgetSmartToiletProject(projectName);
            retParm["success"].Set(true);
            return true;
        }

        bool GetWidgetSmartToiletProject(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                retParm["success"].Set(true);
                string name = inputParm["name"].GetString();
                if (name == "")
                {
                    throw new System.Exception("name empty");
                }

                // An unknown name yields the struct's default values, and the reply still says
                // success true.
                SmartPublicToiletStruct project = m_dbManager.GetWidgetSmartPublicToiletProject(name);
                retParm["updateFrequency"].Set(project.updateFrequency);
                retParm["api"].Set(project.api);
                retParm["location"].Set(project.location);
            }
            catch (System.Exception e)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Returns at most 30 points for one api of one project, oldest first, each as a struct
        /// with value and date.
        /// </summary>
        bool GetWidgetSmartPublicToiletHistory(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                retParm["success"].Set(true);
                string projectName = inputParm["projectName"].GetString();
                if (projectName == "")
                {
                    throw new System.Exception("name empty");
                }

                string apiName = inputParm["apiName"].GetString();
                if(apiName == "")
                {
                    throw new System.Exception("apiName empty");
                }

                List<SmartPublicToiletHistoryStruct> history = m_dbManager.GetWidgetSmartPublicToiletHistory(projectName, apiName);
                VarArray dataArray = retParm["data"].CreateArray(history.Count);
                for (int i = 0; i < history.Count; i++)
                {
                    VarStruct apiStruct = dataArray[i].CreateStruct();
                    apiStruct["value"].Set(history[i].value);
                    apiStruct["date"].Set(history[i].date);
                }
            }
            catch (System.Exception e)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(e.Message);
            }
            return true;
        }

        /// <summary>
        /// Filled once by Init and read by GetSupportCmds.
        /// </summary>
        List<string> m_cmd = new List<string>();
        DBManager m_dbManager;
    }

    /// <summary>
    /// Carries one project row; api is the JSON text stored when the project was created.
    /// </summary>
    internal class SmartPublicToiletStruct
    {
        public string api { get; set; }
        public double updateFrequency { get; set; }
        public string location { get; set; }
    }

    /// <summary>
    /// One history point; date is the stored time_record read back as text.
    /// </summary>
    internal class SmartPublicToiletHistoryStruct
    {
        public string value { get; set; }
        public string date { get; set; }
    }
}
