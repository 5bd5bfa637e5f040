/*
 * Keeps the widget's users, rental contracts and operation log in one SQLite file under the
 * machine-wide application data folder. The constructor creates the folder, the file and any
 * missing tables, then opens one connection and keeps it in m_connection. Every other method runs
 * its own parameterized command on that same connection. Users are found by username for
 * administration and by a GUID token for per-caller work: a token is read from username and
 * password, then used for permission lookups, logging and password changes. Contracts are split by
 * end date into current, expiring-soon and history lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Linq;
using System.Text;

namespace OTWidgetDoCmd
{
    /// <summary>
    /// Declared without an access modifier, so only code in this assembly can construct it; each
    /// instance opens its own connection to the same file.
    /// </summary>
    class DBManager
    {
        /// <summary>
        /// Opened once in the constructor and never closed in this class, so it stays open for the
        /// object's lifetime and every query below depends on that.
        /// </summary>
        SQLiteConnection m_connection;

        public DBManager()
        {
            // CommonApplicationData is shared by all accounts on the machine, so every user of it
            // reads and writes the same database file.
            string strDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"WelvaLin\OTWidget\");
            string strFileName = "project.DB";
            string strPath = Path.Combine(strDirPath, strFileName);

            // CreateDirectory does nothing when the folder already exists, so this line can run on
            // every start.
            Directory.CreateDirectory(strDirPath);

            // Only a missing file is created, so an existing database and its rows are kept as
            // they are.
            if (File.Exists(strPath) == false)
            {
                //檔案不存在，建立db檔。
                SQLiteConnection.CreateFile(strPath);
            }

            m_connection = new SQLiteConnection(string.Format("Data Source={0}", strPath));
            m_connection.Open(); //一定要執行開啟資料庫才能查詢資料表

            //取得所有table
            //如果沒找到就新增
            List<string> tables = GetAllTable();

            //使用者資訊
            if (false == tables.Contains("ot_widget_user"))
            {
                //建立使用者資訊
                string strSqlCreateUserTable = "CREATE TABLE IF NOT EXISTS ot_widget_user " +
                    "(" +
                    "id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
                    "name TEXT NOT NULL, " +
                    "username TEXT NOT NULL UNIQUE, " +
                    "password TEXT NOT NULL, " +
                    "permission INTEGER NOT NULL, " +
                    "unit TEXT NOT NULL, " +
                    "email TEXT NOT NULL, " +
                    "phone TEXT NOT NULL, " +
                    "token TEXT NOT NULL" +
                    ")";
                // The statement also carries IF NOT EXISTS, so running it against an existing
                // table would not fail.
                using (SQLiteCommand cmd = new SQLiteCommand(strSqlCreateUserTable, m_connection))
                {
                    cmd.ExecuteNonQuery();
                }

                // The starting account is inserted only in the same pass that creates the table.
                // If the table already exists, even with no rows left in it, no account is added,
                // so deleting every user is not undone on the next start.
                string strSqlInsert = "INSERT INTO ot_widget_user (name, username, password, permission, unit, email, phone, token) VALUES (@name, @username, @password, @permission, @unit, @email, @phone, @token)";
                using (SQLiteCommand cmd = new SQLiteCommand(strSqlInsert, m_connection))
                {
                    cmd.Parameters.AddWithValue("@name", "admin");
                    cmd.Parameters.AddWithValue("@username", "admin");
                    cmd.Parameters.AddWithValue("@password", "admin");
                    // The starting account gets permission 5; GetWidgetOTUserPermission hands the
                    // stored number back unchanged.
                    cmd.Parameters.AddWithValue("@permission", 5);
                    cmd.Parameters.AddWithValue("@unit", "admin");
                    cmd.Parameters.AddWithValue("@email", "");
                    cmd.Parameters.AddWithValue("@phone", "");
                    // Guid.ToString() gives the hyphenated 36-character form. The token column has
                    // no UNIQUE rule, so distinct tokens rest on each GUID being new.
                    cmd.Parameters.AddWithValue("@token", Guid.NewGuid().ToString());
                    cmd.ExecuteNonQuery();
                }
            }

            //租約資訊
            if (false == tables.Contains("ot_widget_contract"))
            {
                //建立租約資訊
                string strSqlCreateUserTable = "CREATE TABLE IF NOT EXISTS ot_widget_contract " +
                    "(" +
                    "id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
                    "contract TEXT NOT NULL, " +
                    "city TEXT NOT NULL, " +
                    "town TEXT NOT NULL, " +
                    "sect TEXT NOT NULL, " +
                    "start_date TEXT NOT NULL, " +
                    "end_date TEXT NOT NULL, " +
                    "geo TEXT NOT NULL, " +
                    "land_no TEXT DEFAULT '', " +
                    "tax_no TEXT DEFAULT '', " +
                    "house_tax_no TEXT DEFAULT '', " +
                    "area REAL DEFAULT 0, " +
                    "land_unit_price REAL DEFAULT 0" +
                    ")";

                // Only the first eight columns are required. land_no, tax_no and house_tax_no
                // default to an empty string and area and land_unit_price to 0, which is what
                // AddWidgetOTContract leaves in them until UpdateWidgetOTData sets them.
                using (SQLiteCommand cmd = new SQLiteCommand(strSqlCreateUserTable, m_connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            // 新增共用操作紀錄 
            if (false == tables.Contains("ot_widget_operation_log"))
            {
                //建立操作紀錄 
                string strSqlCreateUserTable = "CREATE TABLE IF NOT EXISTS ot_widget_operation_log " +
                    "(" +
                    "id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
                    "username TEXT NOT NULL, " +
                    "operation TEXT NOT NULL, " +
                    "operation_time TEXT NOT NULL" +
                    ")";

                // The log stores the username as text rather than a user id, so entries keep their
                // name after that user is deleted.
                using (SQLiteCommand cmd = new SQLiteCommand(strSqlCreateUserTable, m_connection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reads table names from sqlite_master. On a freshly created file the list is empty, so
        /// the constructor creates every table and seeds the starting account.
        /// </summary>
        List<string> GetAllTable()
        {
            List<string> tables = new List<string>();
            string strSqlGetAllTables = "SELECT name FROM sqlite_master Where Type='table'";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlGetAllTables, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        tables.Add(r["name"].ToString());
                    }
                }
            }
            return tables;
        }

        /// <summary>
        /// The token is resolved to a username first, so an unknown or replaced token throws before
        /// anything is written.
        /// </summary>
        public void LogWidgetOTOperation(string token, string operation)
        {
            string username = GetWidgetOTUsernameFromToken(token);
            if (username == null)
            {
                throw new Exception("unknown user");
            }

            string strSqlInsert = "INSERT INTO ot_widget_operation_log (username, operation, operation_time) VALUES (@username, @operation, @operation_time)";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlInsert, m_connection))
            {
                cmd.Parameters.AddWithValue("@username", username);
                cmd.Parameters.AddWithValue("@operation", operation);
                // DateTime.Now.ToString() writes local time in the current culture's default
                // format, so the text in operation_time depends on the machine's regional
                // settings.
                cmd.Parameters.AddWithValue("@operation_time", DateTime.Now.ToString());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the permission stored for the token's user, or -1 when no row has that token, as
        /// after ResetWidgetOTUserToken. If several rows shared a token, the last one read would
        /// win.
        /// </summary>
        public int GetWidgetOTUserPermission(string token)
        {
            int permission = -1;
            string strSqlQuery = "SELECT permission FROM ot_widget_user WHERE token=@token";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                cmd.Parameters.AddWithValue("@token", token);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        permission = r.GetInt32(r.GetOrdinal("permission"));
                    }
                }
            }
            return permission;
        }

        /// <summary>
        /// Returns every username in the order SQLite reads them; an empty table gives an empty
        /// list.
        /// </summary>
        public List<string> GetWidgetOTUserAllUsername()
        {
            List<string> usernames = new List<string>();

            string strSqlQuery = "SELECT username FROM ot_widget_user";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        usernames.Add(r.GetString(r.GetOrdinal("username")));
                    }
                }
            }

            return usernames;
        }

        /// <summary>
        /// Returns the user's token when both username and password match one row, or null when
        /// nothing matches. SQLite's = on TEXT is case-sensitive, so both must match exactly. The
        /// token stays the same across calls until ResetWidgetOTUserToken replaces it.
        /// </summary>
        public string GetWidgetOTUserToken(string username, string password)
        {
            string token = null;
            string strSqlQuery = "SELECT token FROM ot_widget_user WHERE username=@username AND password=@password";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                cmd.Parameters.AddWithValue("@username", username);
                cmd.Parameters.AddWithValue("@password", password);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        token = r.GetString(r.GetOrdinal("token"));
                    }
                }
            }
            return token;
        }

        /// <summary>
        /// Maps a token back to its username, or null when none matches; LogWidgetOTOperation turns
        /// that null into its exception.
        /// </summary>
        public string GetWidgetOTUsernameFromToken(string token)
        {
            string username = null;
            string strSqlQuery = "SELECT username FROM ot_widget_user WHERE token=@token";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                cmd.Parameters.AddWithValue("@token", token);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        username = r.GetString(r.GetOrdinal("username"));
                    }
                }
            }
            return username;
        }

        /// <summary>
        /// Adds a user with a newly generated token. Because username is UNIQUE, an existing name
        /// makes the insert fail with an exception instead of creating a second row.
        /// </summary>
        public void AddWidgetOTUser(string name, string username, string password, int permission, string unit, string email, string phone)
        {
            string strSqlInsert = "INSERT INTO ot_widget_user (name, username, password, permission, unit, email, phone, token) VALUES (@name, @username, @password, @permission, @unit, @email, @phone, @token)";

            using (SQLiteCommand cmd = new SQLiteCommand(strSqlInsert, m_connection))
            {
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@username", username);
                cmd.Parameters.AddWithValue("@password", password);
                cmd.Parameters.AddWithValue("@permission", permission);
                cmd.Parameters.AddWithValue("@unit", unit);
                cmd.Parameters.AddWithValue("@email", email);
                cmd.Parameters.AddWithValue("@phone", phone);
                cmd.Parameters.AddWithValue("@token", Guid.NewGuid().ToString());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes a user's settings, found by username. A null password keeps the stored one; any
        /// other value, even an empty string, replaces it. name and token are never changed here,
        /// and a username that matches no row changes nothing and raises no error.
        /// </summary>
        public void UpdateWidgetOTUser(string username, string password, int permission, string unit, string email, string phone)
        {
            if (password == null)
            {
                string strSqlUpdate = "UPDATE ot_widget_user SET permission=@permission, unit=@unit, email=@email, phone=@phone WHERE username=@username";
                using (SQLiteCommand cmd = new SQLiteCommand(strSqlUpdate, m_connection))
                {
                    cmd.Parameters.AddWithValue("@permission", permission);
                    cmd.Parameters.AddWithValue("@unit", unit);
                    cmd.Parameters.AddWithValue("@email", email);
                    cmd.Parameters.AddWithValue("@phone", phone);
                    cmd.Parameters.AddWithValue("@username", username);
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                string strSqlUpdate = "UPDATE ot_widget_user SET password=@password, permission=@permission, unit=@unit, email=@email, phone=@phone WHERE username=@username";
                using (SQLiteCommand cmd = new SQLiteCommand(strSqlUpdate, m_connection))
                {
                    cmd.Parameters.AddWithValue("@password", password);
                    cmd.Parameters.AddWithValue("@permission", permission);
                    cmd.Parameters.AddWithValue("@unit", unit);
                    cmd.Parameters.AddWithValue("@email", email);
                    cmd.Parameters.AddWithValue("@phone", phone);
                    cmd.Parameters.AddWithValue("@username", username);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes by username. The token goes with the row, so later calls with it get -1 from
        /// GetWidgetOTUserPermission and an exception from LogWidgetOTOperation.
        /// </summary>
        public void DeleteWidgetOTUser(string username)
        {
            string strSqlDelete = "DELETE FROM ot_widget_user WHERE username=@username";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlDelete, m_connection))
            {
                cmd.Parameters.AddWithValue("@username", username);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every user into OTUserStruct. SELECT * also fetches password and token, but
        /// neither is copied, so the returned list carries neither.
        /// </summary>
        public List<OTUserStruct> GetWidgetOTAllUser()
        {
            List<OTUserStruct> users = new List<OTUserStruct>();

            string strSqlQuery = "SELECT * FROM ot_widget_user";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        users.Add(new OTUserStruct{
                            id = r.GetInt32(r.GetOrdinal("id")),
                            name = r.GetString(r.GetOrdinal("name")),
                            username = r.GetString(r.GetOrdinal("username")),
                            permission = r.GetInt32(r.GetOrdinal("permission")),
                            unit = r.GetString(r.GetOrdinal("unit")),
                            email = r.GetString(r.GetOrdinal("email")),
                            phone = r.GetString(r.GetOrdinal("phone")),
                        });
                    }
                }
            }

            return users;
        }

        /// <summary>
        /// Inserts only the main contract fields; the land and tax columns take their defaults. The
        /// listing queries pass end_date through SQLite's date(), so it must be text date() can
        /// read, such as YYYY-MM-DD. Otherwise date() yields NULL and the contract appears in none
        /// of the lists.
        /// </summary>
        public void AddWidgetOTContract(string contract, string city, string town, string sect, string startDate, string endDate, string geo)
        {
            string strSqlInsert = "INSERT INTO ot_widget_contract (contract, city, town, sect, start_date, end_date, geo) VALUES (@contract, @city, @town, @sect, @start_date, @end_date, @geo)";

            using (SQLiteCommand cmd = new SQLiteCommand(strSqlInsert, m_connection))
            {
                cmd.Parameters.AddWithValue("@contract", contract);
                cmd.Parameters.AddWithValue("@city", city);
                cmd.Parameters.AddWithValue("@town", town);
                cmd.Parameters.AddWithValue("@sect", sect);
                cmd.Parameters.AddWithValue("@start_date", startDate);
                cmd.Parameters.AddWithValue("@end_date", endDate);
                cmd.Parameters.AddWithValue("@geo", geo);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates the main fields by id and leaves the land and tax columns untouched; an id that
        /// matches no row changes nothing.
        /// </summary>
        public void UpdateWidgetOTContract(int id, string contract, string city, string town, string sect, string startDate, string endDate, string geo)
        {
            string strSqlUpdate = "UPDATE ot_widget_contract SET contract=@contract, city=@city, town=@town, sect=@sect, start_date=@start_date, end_date=@end_date, geo=@geo WHERE id=@id";

            using (SQLiteCommand cmd = new SQLiteCommand(strSqlUpdate, m_connection))
            {
                cmd.Parameters.AddWithValue("@contract", contract);
                cmd.Parameters.AddWithValue("@city", city);
                cmd.Parameters.AddWithValue("@town", town);
                cmd.Parameters.AddWithValue("@sect", sect);
                cmd.Parameters.AddWithValue("@start_date", startDate);
                cmd.Parameters.AddWithValue("@end_date", endDate);
                cmd.Parameters.AddWithValue("@geo", geo);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }
        
        /// <summary>
        /// Current contracts: those whose end date is today or later. A contract ending today is
        /// still listed here and moves to GetWidgetOTAllHistoryData the next day.
        /// </summary>
        public List<OTContractStruct> GetWidgetOTAllContract()
        {
            List<OTContractStruct> contracts = new List<OTContractStruct>();

            // The 'localtime' modifier makes "now" the machine's local date rather than UTC, so
            // the cut-off moves at local midnight.
            string strSqlQuery = "SELECT id, contract, city, town, sect, start_date, end_date, geo FROM ot_widget_contract WHERE date(end_date) >= date('now', 'localtime')";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        contracts.Add(new OTContractStruct
                        {
                            id = r.GetInt32(r.GetOrdinal("id")),
                            contract = r.GetString(r.GetOrdinal("contract")),
                            city = r.GetString(r.GetOrdinal("city")),
                            town = r.GetString(r.GetOrdinal("town")),
                            sect = r.GetString(r.GetOrdinal("sect")),
                            startDate = r.GetString(r.GetOrdinal("start_date")),
                            endDate = r.GetString(r.GetOrdinal("end_date")),
                            geo = r.GetString(r.GetOrdinal("geo"))
                        });
                    }
                }
            }

            return contracts;
        }

        /// <summary>
        /// Removes one contract by id; no other table refers to contracts, so no other rows change.
        /// </summary>
        public void DeleteWidgetOTContract(int id)
        {
            string strSqlDelete = "DELETE FROM ot_widget_contract WHERE id=@id";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlDelete, m_connection))
            {
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sets only the land and tax columns of one contract. Parameters are matched by name, so
        /// the order in which they are added need not follow the SQL.
        /// </summary>
        public void UpdateWidgetOTData(int id, string landNo, double area, string taxNo, string houseTaxNo, double landUnitPrice)
        {
            string strSqlUpdate = "UPDATE ot_widget_contract SET land_no=@land_no, tax_no=@tax_no, house_tax_no=@house_tax_no, area=@area, land_unit_price=@land_unit_price WHERE id=@id";

            using (SQLiteCommand cmd = new SQLiteCommand(strSqlUpdate, m_connection))
            {
                cmd.Parameters.AddWithValue("@land_no", landNo);
                cmd.Parameters.AddWithValue("@area", area);
                cmd.Parameters.AddWithValue("@tax_no", taxNo);
                cmd.Parameters.AddWithValue("@house_tax_no", houseTaxNo);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.Parameters.AddWithValue("@land_unit_price", landUnitPrice);

                cmd.ExecuteNonQuery();
            }
        }


        /// <summary>
        /// Uses the same date filter as GetWidgetOTAllContract, so both lists cover the same
        /// current contracts. Rows not yet passed through UpdateWidgetOTData come back with empty
        /// strings and 0.
        /// </summary>
        public List<OTDataStruct> GetWidgetOTAllData()
        {
            List<OTDataStruct> data = new List<OTDataStruct>();

            string strSqlQuery = "SELECT id, contract, start_date, end_date, land_no, area, tax_no, house_tax_no, land_unit_price FROM ot_widget_contract WHERE date(end_date) >= date('now', 'localtime')";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        data.Add(new OTDataStruct
                        {
                            id = r.GetInt32(r.GetOrdinal("id")),
                            contract = r.GetString(r.GetOrdinal("contract")),
                            startDate = r.GetString(r.GetOrdinal("start_date")),
                            endDate = r.GetString(r.GetOrdinal("end_date")),
                            landNo = r.GetString(r.GetOrdinal("land_no")),
                            taxNo = r.GetString(r.GetOrdinal("tax_no")),
                            houseTaxNo = r.GetString(r.GetOrdinal("house_tax_no")),
                            area = r.GetDouble(r.GetOrdinal("area")),
                            landUnitPrice = r.GetDouble(r.GetOrdinal("land_unit_price"))
                        });
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// History is the complement by date: end date strictly before today. Every contract whose
        /// end_date date() can read lands in exactly one of the current and history lists.
        /// </summary>
        public List<OTContractStruct> GetWidgetOTAllHistoryData()
        {
            List<OTContractStruct> contracts = new List<OTContractStruct>();

            string strSqlQuery = "SELECT id, contract, city, town, sect, start_date, end_date, geo FROM ot_widget_contract WHERE date(end_date) < date('now', 'localtime')";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        contracts.Add(new OTContractStruct
                        {
                            id = r.GetInt32(r.GetOrdinal("id")),
                            contract = r.GetString(r.GetOrdinal("contract")),
                            city = r.GetString(r.GetOrdinal("city")),
                            town = r.GetString(r.GetOrdinal("town")),
                            sect = r.GetString(r.GetOrdinal("sect")),
                            startDate = r.GetString(r.GetOrdinal("start_date")),
                            endDate = r.GetString(r.GetOrdinal("end_date")),
                            geo = r.GetString(r.GetOrdinal("geo"))
                        });
                    }
                }
            }

            return contracts;
        }



        /// <summary>
        /// Returns true when the token and the given password belong to the same row; counting the
        /// rows read turns any match into true.
        /// </summary>
        public bool CheckWidgetOTUserOldPassword(string token, string oldPassword)
        {
            int count = 0;
            string strSqlQuery = "SELECT id FROM ot_widget_user WHERE token=@token AND password=@password";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                cmd.Parameters.AddWithValue("@token", token);
                cmd.Parameters.AddWithValue("@password", oldPassword);
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        count++;
                    }
                }
            }
            return (count > 0);
        }

        /// <summary>
        /// Sets the new password for the token's user without checking the old one; that check
        /// lives in CheckWidgetOTUserOldPassword. The token is not changed, so it keeps working
        /// afterwards.
        /// </summary>
        public void UpdateWidgetOTUserPassword(string token, string newPassword)
        {
            string strSqlUpdate = "UPDATE ot_widget_user SET password=@password WHERE token=@token";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlUpdate, m_connection))
            {
                cmd.Parameters.AddWithValue("@token", token);
                cmd.Parameters.AddWithValue("@password", newPassword);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Gives the account a new token, so the one it had stops working.
        /// </summary>
        public void ResetWidgetOTUserToken(string token)
        {
            // The old token is matched and replaced in one statement. The new value is not
            // returned; it can be read back through GetWidgetOTUserToken with the username and
            // password. A token that matches no row changes nothing.
            string strSqlUpdate = "UPDATE ot_widget_user SET token=@newToken WHERE token=@token";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlUpdate, m_connection))
            {
                cmd.Parameters.AddWithValue("@token", token);
                cmd.Parameters.AddWithValue("@newToken", Guid.NewGuid().ToString());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns at most the 50 newest entries, newest first; older rows stay in the table but
        /// are not read.
        /// </summary>
        public List<OTLogStruct> GetWidgetOTAllOperationLog()
        {
            List<OTLogStruct> logs = new List<OTLogStruct>();

            // AUTOINCREMENT ids only grow, so ordering by id descending reverses insertion order.
            string strSqlQuery = "SELECT * FROM ot_widget_operation_log ORDER BY id DESC LIMIT 50";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        logs.Add(new OTLogStruct
                        {
                            id = r.GetInt32(r.GetOrdinal("id")),
                            username = r.GetString(r.GetOrdinal("username")),
                            operation = r.GetString(r.GetOrdinal("operation")),
                            time = r.GetString(r.GetOrdinal("operation_time"))
                        });
                    }
                }
            }

            return logs;
        }

        /// <summary>
        /// Contracts ending within the next 30 days, today included: the end date must not have
        /// passed, and today must be on or after the date 30 days before it.
        /// </summary>
        public List<OTContractStruct> GetWidgetOTAllExpireAlert()
        {
            List<OTContractStruct> expireAlert = new List<OTContractStruct>();

            // With end_date 30 days ahead, date(end_date, '-30 days') is today and the row is
            // listed. At 31 days ahead it is tomorrow and the row is left out. A contract ending
            // today passes both tests and is listed.
            string strSqlQuery = "SELECT id, contract, city, town, sect, start_date, end_date, geo FROM ot_widget_contract WHERE date(end_date) >= date('now', 'localtime') AND date('now', 'localtime') >= date(end_date, '-30 days')";
            using (SQLiteCommand cmd = new SQLiteCommand(strSqlQuery, m_connection))
            {
                using (SQLiteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        expireAlert.Add(new OTContractStruct
                        {
                            id = r.GetInt32(r.GetOrdinal("id")),
                            contract = r.GetString(r.GetOrdinal("contract")),
                            city = r.GetString(r.GetOrdinal("city")),
                            town = r.GetString(r.GetOrdinal("town")),
                            sect = r.GetString(r.GetOrdinal("sect")),
                            startDate = r.GetString(r.GetOrdinal("start_date")),
                            endDate = r.GetString(r.GetOrdinal("end_date")),
                            geo = r.GetString(r.GetOrdinal("geo"))
                        });
                    }
                }
            }

            return expireAlert;
        }
    }
}
