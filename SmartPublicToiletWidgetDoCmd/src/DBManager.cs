/*
 * Keeps the widget's SQLite store and ties it to background polling. The constructor opens one
 * connection and keeps it for the object's lifetime, creates the project, api and history tables
 * if they are absent, and then restarts a poller for every stored api row, so polling resumes
 * after a restart. Creating a project writes its project row and api rows in one transaction and
 * starts pollers only after the commit. Deleting a project stops its pollers and then removes its
 * rows from all three tables. Each poll result is appended to history by
 * WriteWidgetSmartPublicToiletHistory, which also trims old rows, and readers get the newest 30
 * points per api.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;

namespace SmartPublicToiletWidgetDoCmd
{
    internal class DBManager
    {
        public DBManager()
        {
            // The database lives under the machine-wide application data folder, not a per-user
            // one, so every account on the machine sees the same projects.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) ,"WelvaLin", "SmartPublicToiletWidget");
            string name = "project.DB";
            string path = Path.Combine(dir, name);

            // CreateDirectory returns without error when the folder already exists, so this runs
            // on every start. CreateFile is reached only for a missing file, which leaves an
            // existing database alone.
            Directory.CreateDirectory(dir);
            if (!File.Exists(path))
            {
                SQLiteConnection.CreateFile(path);
            }

            // This one open connection is shared by every method below, including the history
            // writes made from poller callbacks.
            m_connection = new SQLiteConnection("Data Source=" + path);
            m_connection.Open();
            // Table names are read once here. The CREATE statements also say IF NOT EXISTS, so
            // either check alone leaves an existing table and its rows untouched.
            List<string> tables = GetAllTable();
            if (!tables.Contains("smart_public_toilet_widget_project"))
            {
                // api holds the project's whole api list as JSON text, the same list that is also
                // split into rows of smart_public_toilet_widget_api. name is UNIQUE, so inserting
                // a second project with the same name fails.
                string sql = @"
                CREATE TABLE IF NOT EXISTS smart_public_toilet_widget_project (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    name TEXT NOT NULL UNIQUE,
                    update_frequency NUMERIC NOT NULL,
                    api TEXT NOT NULL,
                    location TEXT NOT NULL
                    )";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            if (!tables.Contains("smart_public_toilet_widget_api"))
            {
                // There is one row per polled endpoint, linked to its project by project_name text
                // rather than by id; delete and lookups match on that name. An empty body makes
                // the poller send GET, any other body sends POST.
                string sql = @"
                CREATE TABLE IF NOT EXISTS smart_public_toilet_widget_api (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    project_name TEXT NOT NULL,
                    api_name TEXT NOT NULL,
                    url TEXT NOT NULL,
                    body TEXT NOT NULL
                    )";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            if (!tables.Contains("smart_public_toilet_widget_history"))
            {
                // Each accepted poll response adds a row here. value is the response JSON and
                // time_record the local write time, which both the 24-hour trim and the newest-30
                // query compare on.
                string sql = @"
                CREATE TABLE IF NOT EXISTS smart_public_toilet_widget_history (
                    id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                    project_name TEXT NOT NULL,
                    api_name TEXT NOT NULL,
                    value TEXT NOT NULL,
                    time_record DATETIME NOT NULL
                    )";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // This must run after the tables exist because it reads the api table; a brand-new
            // database has no api rows and starts no pollers.
            InitSmartPublicToiletLongPolling();
        }

        /// <summary>
        /// Lists table names from sqlite_master, where SQLite records every schema object; the Type
        /// filter drops indexes, views and triggers.
        /// </summary>
        List<string> GetAllTable()
        {
            List<string> tables = new List<string>();

            using (SQLiteCommand command = new SQLiteCommand("SELECT name FROM sqlite_master Where Type='table'", m_connection))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tables.Add(reader["name"].ToString());
                    }
                }
            }
            return tables;
        }

        /// <summary>
        /// Starts one poller per stored api row, keyed as project name, dash, api name; project "A"
        /// with api "door" gives "A-door". Create builds the same key and Delete aborts by it. Each
        /// poller waits 600000 ms, which is 10 minutes, between requests, and every valid JSON
        /// answer is written to history.
        /// </summary>
        void InitSmartPublicToiletLongPolling()
        {
            string sql = @"SELECT * FROM smart_public_toilet_widget_api";

            using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    int colIdxProjectName = reader.GetOrdinal("project_name");
                    int colIdxApiName = reader.GetOrdinal("api_name");
                    int colIdxUrl = reader.GetOrdinal("url");
                    int colIdxBody = reader.GetOrdinal("body");

                    while (reader.Read())
                    {
                        // These are locals declared inside the loop, so each callback captures its
                        // own row's names and not the reader.
                        string projectName = reader.GetString(colIdxProjectName);
                        string apiName = reader.GetString(colIdxApiName);
                        string url = reader.GetString(colIdxUrl);
                        string body = reader.GetString(colIdxBody);
                        m_longPollingManager.Add($"{projectName}-{apiName}", url, body, 600000, (result) => {
                            WriteWidgetSmartPublicToiletHistory(projectName, apiName, result);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns names in the order SQLite yields them; an empty table gives an empty list.
        /// </summary>
        public List<string> GetWidgetAllSmartToiletProjectName()
        {
            List<string> projects = new List<string>();
            string sql = @"SELECT name FROM smart_public_toilet_widget_project";

            using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        projects.Add(reader["name"].ToString());
                    }
                }
            }
            return projects;
        }

        /// <summary>
        /// apiVa is read as an array of structs with name, url and body entries. Any exception
        /// before Commit leaves the transaction uncommitted, and disposing it rolls back both the
        /// project row and the api rows already inserted.
        /// </summary>
        public void CreateWidgetSmartToiletProject(string projectName, double updateFrequency, WelvaLin.Serialize.VarArray apiVa, string location)
        {
            {
                string sql = @"INSERT INTO smart_public_toilet_widget_project (name, update_frequency, api, location) VALUES (@name, @updateFrequency, @api, @location)";
                string transactionsSql = "INSERT INTO smart_public_toilet_widget_api (project_name, api_name, url, body) VALUES (@projectName, @apiName, @url, @body)";
                // Pollers are only collected inside the loop and are started after Commit, so no
                // endpoint is polled, and no history is written, for a project whose rows were
                // rolled back.
                List<Action> pollers = new List<Action>();

                using (SQLiteTransaction transaction = m_connection.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                    {
                        command.Parameters.AddWithValue("@name", projectName);
                        command.Parameters.AddWithValue("@updateFrequency", updateFrequency);
                        command.Parameters.AddWithValue("@api", apiVa.ToJson());
                        command.Parameters.AddWithValue("@location", location);
                        command.ExecuteNonQuery();
                    }

                    for (int i = 0; i < apiVa.GetSize(); i++)
                    {
                        WelvaLin.Serialize.VarStruct apiStruct = apiVa[i].GetStruct();
                        string apiName = apiStruct["name"].GetString();
                        string url = apiStruct["url"].GetString();
                        string body = apiStruct["body"].GetString();

                        using (SQLiteCommand command = new SQLiteCommand(transactionsSql, m_connection))
                        {
                            command.Parameters.AddWithValue("@projectName", projectName);
                            command.Parameters.AddWithValue("@apiName", apiName);
                            command.Parameters.AddWithValue("@url", url);
                            command.Parameters.AddWithValue("@body", body);
                            command.ExecuteNonQuery();
                        }

                        // The key repeats the startup format so that Delete can find this poller
                        // later. LongPollingManager.Add throws if the key is already registered.
                        pollers.Add(() => m_longPollingManager.Add($"{projectName}-{apiName}", url, body, 600000, (result) => {
                            WriteWidgetSmartPublicToiletHistory(projectName, apiName, result);
                        }));
                    }
                    transaction.Commit();
                    foreach (Action poller in pollers)
                    {
                        poller();
                    }
                }
            }
        }

        /// <summary>
        /// Pollers are aborted first, using the api names still in the table, because the keys
        /// cannot be rebuilt once the api rows are gone. Then the project row, its api rows and all
        /// its history are deleted; an unknown name deletes nothing.
        /// </summary>
        public void DeleteWidgetSmartToiletProject(string projectName)
        {
            List<string> apiNames = GetSmartPublicToiletApiName(projectName);
            foreach(string apiName in apiNames)
            {
                m_longPollingManager.Abort($"{projectName}-{apiName}");
            }

            {
                string sql = @"DELETE FROM smart_public_toilet_widget_project WHERE name=@name";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.Parameters.AddWithValue("@name", projectName);
                    command.ExecuteNonQuery();
                }
            }
            {
                string sql = @"DELETE FROM smart_public_toilet_widget_api WHERE project_name=@projectName";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.Parameters.AddWithValue("@projectName", projectName);
                    command.ExecuteNonQuery();
                }
            }
            {
                string sql = @"DELETE FROM smart_public_toilet_widget_history WHERE project_name=@projectName";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.Parameters.AddWithValue("@projectName", projectName);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// name is UNIQUE, so the loop reads at most one row. For an unknown name the struct comes
        /// back with null strings and a frequency of 0 rather than an error.
        /// </summary>
        public SmartPublicToiletStruct GetWidgetSmartPublicToiletProject(string projectName)
        {
            string sql = @"SELECT update_frequency, api, location FROM smart_public_toilet_widget_project WHERE name=@name";
            SmartPublicToiletStruct project = new SmartPublicToiletStruct();

            using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
            {
                command.Parameters.AddWithValue("@name", projectName);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        project.updateFrequency = reader.GetDouble(reader.GetOrdinal("update_frequency"));
                        project.api = reader.GetString(reader.GetOrdinal("api"));
                        project.location = reader.GetString(reader.GetOrdinal("location"));
                    }
                }
            }

            return project;
        }

        /// <summary>
        /// Called from poller callbacks for every accepted response. The trim runs on every write
        /// and covers all projects. The table is therefore pruned back to about the last 24 hours
        /// whenever any api records a value; at one poll per 10 minutes that is about 144 rows per
        /// api.
        /// </summary>
        void WriteWidgetSmartPublicToiletHistory(string projectName, string apiName, string value)
        {
            // 寫入新歷史
            {
                string sql = @"INSERT INTO smart_public_toilet_widget_history (project_name, api_name, value, time_record) VALUES (@projectName, @apiName, @value, @time_record)";

                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.Parameters.AddWithValue("@projectName", projectName);
                    command.Parameters.AddWithValue("@apiName", apiName);
                    command.Parameters.AddWithValue("@value", value);
                    // DateTime.Now is local time, matching the 'localtime' modifier in the cutoff
                    // below.
                    command.Parameters.AddWithValue("@time_record", DateTime.Now);
                    command.ExecuteNonQuery();
                }
            }

            // 刪掉超過 24hr 的歷史
            {
                // The cutoff is local time 24 hours back, so a row written at 09:00 is removed by
                // the first write after 09:00 the next day.
                string sql = @"DELETE FROM smart_public_toilet_widget_history WHERE time_record < datetime('now', 'localtime', '-24 hours')";
                using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The inner query takes the 30 newest rows for this api and the outer one reorders them
        /// oldest first. With 45 rows in the last day, rows 16 to 45 come back in time order. date
        /// is the stored time_record read back as text.
        /// </summary>
        public List<SmartPublicToiletHistoryStruct> GetWidgetSmartPublicToiletHistory(string projectName, string apiName)
        {
            List<SmartPublicToiletHistoryStruct> history = new List<SmartPublicToiletHistoryStruct>();
            string sql = @"SELECT * FROM (SELECT value, time_record
                                          FROM smart_public_toilet_widget_history
                                          WHERE project_name=@projectName AND api_name=@apiName
                                          ORDER BY time_record DESC
                                          LIMIT 30)
                           ORDER BY time_record ASC";

            using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
            {
                command.Parameters.AddWithValue("@projectName", projectName);
                command.Parameters.AddWithValue("@apiName", apiName);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        history.Add(new SmartPublicToiletHistoryStruct() {
                            value = reader.GetString(reader.GetOrdinal("value")),
                            date = reader.GetString(reader.GetOrdinal("time_record")),
                        });
                    }
                }
            }

            return history;
        }

        /// <summary>
        /// Used by Delete to rebuild poller keys. Nothing makes api names unique within a project,
        /// so repeated names come back repeated.
        /// </summary>
        public List<string> GetSmartPublicToiletApiName(string projectName)
        {
            List<string> apiNames = new List<string>();
            string sql = @"SELECT api_name FROM smart_public_toilet_widget_api WHERE project_name=@projectName";

            using (SQLiteCommand command = new SQLiteCommand(sql, m_connection))
            {
                command.Parameters.AddWithValue("@projectName", projectName);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        apiNames.Add(reader.GetString(reader.GetOrdinal("api_name")));
                    }
                }
            }

            return apiNames;
        }

        /// <summary>
        /// The single connection opened in the constructor; every query and write goes through it.
        /// </summary>
        SQLiteConnection m_connection;
        /// <summary>
        /// Holds every poller started by this class. It is a field initializer, so it already
        /// exists when the constructor body calls InitSmartPublicToiletLongPolling.
        /// </summary>
        LongPollingManager m_longPollingManager = new LongPollingManager();
    }
}
