/*
 * Serves sixteen named commands for a land lease widget: user accounts, contracts, parcel data,
 * history, expiry alerts and an operation log. DoCmd maps each name to one private handler. Init
 * creates the single DBManager all handlers share and fills the list GetSupportCmds hands out, so
 * Init must run before either is used. Apart from login and logout, each handler reads a token,
 * compares the level DBManager returns for it against a fixed threshold, reads its own fields,
 * then calls DBManager. Handlers that change data, and login and logout, also write an operation
 * log entry. Exceptions inside a handler's try become success false plus errMessage in retParm.
 */
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OTWidgetDoCmd
{
    /// <summary>
    /// Command plugin for the land lease widget. Every handler reads a token from the request and
    /// checks the permission level stored for it. Thresholds in this file: 1 for contracts, history
    /// and own password; 3 for parcel data and expiry alerts; 4 for the operation log; 5 for user
    /// management.
    /// </summary>
    public class OTDoCmd : DoCmdBaseClass
    {
        /// <summary>
        /// Names returned by GetSupportCmds. Each must have a matching case in DoCmd, or the
        /// command is advertised but returns false with a null retParm.
        /// </summary>
        private List<string> m_cmd = new List<string>();
        /// <summary>
        /// Shared by every handler and null until Init runs. A handler called before Init fails on
        /// its first DBManager call inside its try, so the client gets success false rather than an
        /// unhandled exception.
        /// </summary>
        private DBManager m_dbManager;

        /// <summary>
        /// Registers the command names. This must run before GetSupportCmds, which copies whatever
        /// the list holds at that moment.
        /// </summary>
        public override bool Init()
        {
            // A second Init call replaces the DBManager and appends all names again, so
            // GetSupportCmds would then list each name twice.
            m_dbManager = new DBManager();
            // Each name must match a case label in DoCmd character for character, because a C#
            // switch on a string compares with ordinal, case-sensitive equality.
            m_cmd.Add("WidgetOTLogin");
            m_cmd.Add("WidgetOTLogout");
            m_cmd.Add("AddWidgetOTUser");
            m_cmd.Add("UpdateWidgetOTUser");
            m_cmd.Add("DeleteWidgetOTUser");
            m_cmd.Add("GetWidgetOTAllUser");
            m_cmd.Add("AddWidgetOTContract");
            m_cmd.Add("UpdateWidgetOTContract");
            m_cmd.Add("GetWidgetOTAllContract");
            m_cmd.Add("DeleteWidgetOTContract");
            m_cmd.Add("UpdateWidgetOTData");
            m_cmd.Add("GetWidgetOTAllData");
            m_cmd.Add("GetWidgetOTAllHistoryData");
            m_cmd.Add("UpdateWidgetOTUserPassword");
            m_cmd.Add("GetWidgetOTAllOperationLog");
            m_cmd.Add("GetWidgetOTAllExpireAlert");

            // Nothing here can fail, so Init reports true once the sixteen names are in the list.
            return true;
        }

        /// <summary>
        /// Nothing is released here; m_dbManager and the registered names stay as they are after
        /// DeInit.
        /// </summary>
        public override void DeInit()
        {
        }

        /// <summary>
        /// Routes a command name to its handler. Handlers catch their own exceptions and always
        /// return true, so false here only means the name matched no case.
        /// </summary>
        public override bool DoCmd(CGeoDatabase db, string cmd, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            // An unknown or null cmd matches no case, and with no default label ret keeps this
            // false.
            var ret = false;
            // retParm is an out parameter, so it needs a value on every path. Null is what an
            // unmatched name leaves; each handler replaces it with its own new VarStruct.
            retParm = null;
            switch (cmd)
            {
                // Each handler receives db and sessionID, but none of the handlers below reads
                // them. Access is decided only by the token inside inputParm.
                case "WidgetOTLogin":
                    ret = WidgetOTLogin(db, sessionID, inputParm, out retParm);
                    break;

                case "WidgetOTLogout":
                    ret = WidgetOTLogout(db, sessionID, inputParm, out retParm);
                    break;

                case "AddWidgetOTUser":
                    ret = AddWidgetOTUser(db, sessionID, inputParm, out retParm);
                    break;

                case "UpdateWidgetOTUser":
                    ret = UpdateWidgetOTUser(db, sessionID, inputParm, out retParm);
                    break;

                case "DeleteWidgetOTUser":
                    ret = DeleteWidgetOTUser(db, sessionID, inputParm, out retParm);
                    break;

                case "GetWidgetOTAllUser":
                    ret = GetWidgetOTAllUser(db, sessionID, inputParm, out retParm);
                    break;

                case "AddWidgetOTContract":
                    ret = AddWidgetOTContract(db, sessionID, inputParm, out retParm);
                    break;

                case "UpdateWidgetOTContract":
                    ret = UpdateWidgetOTContract(db, sessionID, inputParm, out retParm);
                    break;

                case "GetWidgetOTAllContract":
                    ret = GetWidgetOTAllContract(db, sessionID, inputParm, out retParm);
                    break;

                case "DeleteWidgetOTContract":
                    ret = DeleteWidgetOTContract(db, sessionID, inputParm, out retParm);
                    break;

                case "UpdateWidgetOTData":
                    ret = UpdateWidgetOTData(db, sessionID, inputParm, out retParm);
                    break;

                case "GetWidgetOTAllData":
                    ret = GetWidgetOTAllData(db, sessionID, inputParm, out retParm);
                    break;

                case "GetWidgetOTAllHistoryData":
                    ret = GetWidgetOTAllHistoryData(db, sessionID, inputParm, out retParm);
                    break;

                case "UpdateWidgetOTUserPassword":
                    ret = UpdateWidgetOTUserPassword(db, sessionID, inputParm, out retParm);
                    break;

                case "GetWidgetOTAllOperationLog":
                    ret = GetWidgetOTAllOperationLog(db, sessionID, inputParm, out retParm);
                    break;

                case "GetWidgetOTAllExpireAlert":
                    ret = GetWidgetOTAllExpireAlert(db, sessionID, inputParm, out retParm);
                    break;
            }
            return ret;
        }

        public override string[] GetSupportCmds()
        {
            // Returns a copy of the list, so callers cannot change the registered commands.
            return m_cmd.ToArray();
        }

        /*** Login ***/

        private bool WidgetOTLogin(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            // retParm is created before the try so that the catch block still has an object to
            // write success and errMessage into.
            retParm = new VarStruct();
            try
            {
                // Casting null to string gives var its type. When TryGet reports false, the throw
                // ends the handler and its text becomes errMessage.
                var username = (string)null;
                if (!inputParm["username"].TryGet(ref username))
                    throw new Exception("username empty!");

                var password = (string)null;
                if (!inputParm["password"].TryGet(ref password))
                    throw new Exception("password empty!");

                // Both credentials go to DBManager together; this handler never compares the
                // password itself.
                var token = m_dbManager.GetWidgetOTUserToken(username, password);
                // A null token covers both an unknown username and a wrong password, so the caller
                // gets one message for either case.
                if (token == null)
                    throw new Exception("帳號或密碼錯誤");

                // This is the same number the other handlers compare with their thresholds (1, 3,
                // 4 or 5), so the client learns at login which commands will pass.
                var permission = m_dbManager.GetWidgetOTUserPermission(token);
                // The login is logged under the token, after the permission lookup, so the log
                // entry is tied to the account that just signed in.
                m_dbManager.LogWidgetOTOperation(token, "系統登入");

                // The result fields are set only after the log write. If LogWidgetOTOperation
                // throws, the reply is success false and has no token, even though one was found.
                retParm["success"].Set(true);
                retParm["token"].Set(token);
                retParm["permission"].Set(permission);
            }
            catch (Exception ex)
            {
                // errMessage holds either one of the handler's own texts from the throws above or
                // the message of whatever DBManager threw.
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Writes a log entry and gives the account a new token, so the old one is refused after
        /// logout and the next login hands out the new one.
        /// </summary>
        private bool WidgetOTLogout(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");

                // Logout checks no permission level; any token string that is present reaches
                // DBManager. The log entry is written before the reset, so it is made with the
                // token exactly as it arrived.
                m_dbManager.LogWidgetOTOperation(token, "系統登出");
                m_dbManager.ResetWidgetOTUserToken(token);
                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /*** WidgetOTUser ***/

        private bool AddWidgetOTUser(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // The permission test runs before any other field is read. For example, a level-4
                // token gives 4 < 5 and is refused even if name or username is missing, so the
                // permission error is reported first.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 5)
                    throw new Exception("權限不足");

                var name = (string)null;
                if (!inputParm["name"].TryGet(ref name))
                    throw new Exception("name empty!");

                var username = (string)null;
                if (!inputParm["username"].TryGet(ref username))
                    throw new Exception("username empty!");

                // Duplicate check done by loading every username and testing membership. The match
                // is exact and case-sensitive, as List.Contains is on strings.
                var list = m_dbManager.GetWidgetOTUserAllUsername();
                // This check runs before password and permission are read, so a taken username is
                // reported even when those fields are also absent.
                if (list.Contains(username))
                    throw new Exception("帳號已存在");

                var password = (string)null;
                if (!inputParm["password"].TryGet(ref password))
                    throw new Exception("password empty!");

                // The level is stored as sent, with no range check in this handler. The threshold
                // comparisons later use exactly this number.
                var permission = 0;
                if (!inputParm["permission"].TryGet(ref permission))
                    throw new Exception("permission empty!");

                // The optional fields use GetString, so a missing key is not rejected here;
                // whatever GetString yields for it is stored.
                var unit = inputParm["unit"].GetString();
                var email = inputParm["email"].GetString();
                var phone = inputParm["phone"].GetString();

                // The account is stored before the log entry is written. If logging then throws,
                // the user exists but the reply says success false.
                m_dbManager.AddWidgetOTUser(name, username, password, permission, unit, email, phone);
                m_dbManager.LogWidgetOTOperation(token, $"新增使用者: {username}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Edits an existing account by username, with permission 5. The name field is not taken,
        /// so it cannot be changed through this command.
        /// </summary>
        private bool UpdateWidgetOTUser(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                if (m_dbManager.GetWidgetOTUserPermission(token) < 5)
                    throw new Exception("權限不足");

                var username = (string)null;
                if (!inputParm["username"].TryGet(ref username))
                    throw new Exception("username empty!");

                var password = (string)null;
                // The TryGet result is ignored. If no password is sent, null is passed on to
                // UpdateWidgetOTUser.
                inputParm["password"].TryGet(ref password);

                // permission is required on every edit, so a caller changing only the email must
                // resend the account's current level.
                var permission = 0;
                if (!inputParm["permission"].TryGet(ref permission))
                    throw new Exception("permission empty!");

                // Unlike permission, these three are optional here and go to DBManager as
                // GetString gives them.
                var unit = inputParm["unit"].GetString();
                var email = inputParm["email"].GetString();
                var phone = inputParm["phone"].GetString();

                m_dbManager.UpdateWidgetOTUser(username, password, permission, unit, email, phone);
                // The log text names the target account. The acting user is tied to the entry only
                // through the token.
                m_dbManager.LogWidgetOTOperation(token, $"編輯使用者: {username}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Deletes by username, with permission 5. The log entry is written even if no account had
        /// that username.
        /// </summary>
        private bool DeleteWidgetOTUser(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                if (m_dbManager.GetWidgetOTUserPermission(token) < 5)
                    throw new Exception("權限不足");

                var username = (string)null;
                if (!inputParm["username"].TryGet(ref username))
                    throw new Exception("username empty!");

                // This handler does no existence check, unlike AddWidgetOTUser with its duplicate
                // check. The username is handed to DBManager as given.
                m_dbManager.DeleteWidgetOTUser(username);
                m_dbManager.LogWidgetOTOperation(token, $"刪除使用者: {username}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Lists all accounts for admins. Passwords are never copied into the result; only the
        /// seven listed fields are.
        /// </summary>
        private bool GetWidgetOTAllUser(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                if (m_dbManager.GetWidgetOTUserPermission(token) < 5)
                    throw new Exception("權限不足");

                // All accounts come back in one call with no paging, because the handler reads
                // nothing from the input besides the token.
                var users = m_dbManager.GetWidgetOTAllUser();
                // The array is sized to users.Count first, so each index i in the loop already
                // exists. With no accounts it has length zero and success is still true.
                var arr = retParm["result"].CreateArray(users.Count);
                for (int i = 0; i < users.Count; i++)
                {
                    var obj = arr[i].CreateStruct();
                    obj["id"].Set(users[i].id);
                    obj["name"].Set(users[i].name);
                    obj["username"].Set(users[i].username);
                    obj["permission"].Set(users[i].permission);
                    obj["unit"].Set(users[i].unit);
                    obj["email"].Set(users[i].email);
                    obj["phone"].Set(users[i].phone);
                }

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /*** WidgetOTContract ***/

        private bool AddWidgetOTContract(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // Level 1 is the lowest threshold in this class, so any token that DBManager maps
                // to at least 1 may add contracts.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 1)
                    throw new Exception("權限不足");

                // The six text fields are checked in the order contract, city, town, sect,
                // startDate, endDate, and only the first missing one is reported.
                var contract = (string)null;
                if (!inputParm["contract"].TryGet(ref contract))
                    throw new Exception("contract empty!");

                var city = (string)null;
                if (!inputParm["city"].TryGet(ref city))
                    throw new Exception("city empty!");

                var town = (string)null;
                if (!inputParm["town"].TryGet(ref town))
                    throw new Exception("town empty!");

                var sect = (string)null;
                if (!inputParm["sect"].TryGet(ref sect))
                    throw new Exception("sect empty!");

                // Dates stay strings. No parsing or start-before-end check happens here, so
                // whatever format arrives is passed on.
                var startDate = (string)null;
                if (!inputParm["startDate"].TryGet(ref startDate))
                    throw new Exception("startDate empty!");

                var endDate = (string)null;
                if (!inputParm["endDate"].TryGet(ref endDate))
                    throw new Exception("endDate empty!");

                // geo is the only optional field when adding a contract.
                var geo = inputParm["geo"].GetString();

                // The contract is stored before the log write, so a failed log write leaves the
                // row in place while the reply says success false.
                m_dbManager.AddWidgetOTContract(contract, city, town, sect, startDate, endDate, geo);
                m_dbManager.LogWidgetOTOperation(token, $"新增契約: {contract}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Edits a contract by its numeric id. Only the id is required, and every other field is
        /// read with GetString, so omitted fields are passed on as well.
        /// </summary>
        private bool UpdateWidgetOTContract(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // Editing needs the same level 1 as adding, listing or deleting contracts.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 1)
                    throw new Exception("權限不足");

                // The -1 start value is only a placeholder. A missing id throws before it is used.
                var id = -1;
                // Contracts are identified by this integer id, the same id that
                // GetWidgetOTAllContract returns for each row.
                if (!inputParm["id"].TryGet(ref id))
                    throw new Exception("id empty!");

                var contract = inputParm["contract"].GetString();
                var city = inputParm["city"].GetString();
                var town = inputParm["town"].GetString();
                var sect = inputParm["sect"].GetString();
                var startDate = inputParm["startDate"].GetString();
                var endDate = inputParm["endDate"].GetString();
                var geo = inputParm["geo"].GetString();

                m_dbManager.UpdateWidgetOTContract(id, contract, city, town, sect, startDate, endDate, geo);
                // The log records the row id, not the contract name, since the name may have been
                // omitted or changed.
                m_dbManager.LogWidgetOTOperation(token, $"編輯契約: 流水號-{id}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns every contract row from GetWidgetOTAllContract. An empty table yields a result
        /// array of length zero and success true.
        /// </summary>
        private bool GetWidgetOTAllContract(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                if (m_dbManager.GetWidgetOTUserPermission(token) < 1)
                    throw new Exception("權限不足");

                var contracts = m_dbManager.GetWidgetOTAllContract();
                var arr = retParm["result"].CreateArray(contracts.Count);
                for (int i = 0; i < contracts.Count; i++)
                {
                    var obj = arr[i].CreateStruct();
                    // The row keys are the input keys of AddWidgetOTContract plus id. A row can
                    // therefore be edited by the client and sent back to UpdateWidgetOTContract as
                    // it is.
                    obj["id"].Set(contracts[i].id);
                    obj["contract"].Set(contracts[i].contract);
                    obj["city"].Set(contracts[i].city);
                    obj["town"].Set(contracts[i].town);
                    obj["sect"].Set(contracts[i].sect);
                    obj["startDate"].Set(contracts[i].startDate);
                    obj["endDate"].Set(contracts[i].endDate);
                    obj["geo"].Set(contracts[i].geo);
                }

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Deletes a contract by integer id at level 1, the same level as adding one. The log entry
        /// follows whenever DeleteWidgetOTContract returns without throwing, whether or not a row
        /// matched.
        /// </summary>
        private bool DeleteWidgetOTContract(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                if (m_dbManager.GetWidgetOTUserPermission(token) < 1)
                    throw new Exception("權限不足");

                var id = -1;
                if (!inputParm["id"].TryGet(ref id))
                    throw new Exception("id empty!");

                m_dbManager.DeleteWidgetOTContract(id);
                m_dbManager.LogWidgetOTOperation(token, $"刪除契約: 流水號-{id}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /*** WidgetOTData ***/

        private bool UpdateWidgetOTData(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // Editing parcel data needs level 3, higher than the level 1 that editing the
                // contract itself needs.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 3)
                    throw new Exception("權限不足");

                // Only id is required. Every other parcel field is read without a presence check.
                var id = -1;
                if (!inputParm["id"].TryGet(ref id))
                    throw new Exception("id empty!");

                var landNo = inputParm["landNo"].GetString();
                // area and landUnitPrice are read with GetDouble, so they reach DBManager as
                // numbers rather than text; what GetDouble gives for a missing key is what gets
                // stored.
                var area = inputParm["area"].GetDouble();
                var taxNo = inputParm["taxNo"].GetString();
                var houseTaxNo = inputParm["houseTaxNo"].GetString();
                var landUnitPrice = inputParm["landUnitPrice"].GetDouble();

                // The record is written before the log entry, following the same order as the
                // other editing handlers.
                m_dbManager.UpdateWidgetOTData(id, landNo, area, taxNo, houseTaxNo, landUnitPrice);
                m_dbManager.LogWidgetOTOperation(token, $"編輯資料: 流水號-{id}");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Lists rows joining contract dates with parcel tax fields, with permission 3.
        /// </summary>
        private bool GetWidgetOTAllData(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                if (m_dbManager.GetWidgetOTUserPermission(token) < 3)
                    throw new Exception("權限不足");

                // Each row carries contract, startDate and endDate beside the parcel fields. Its
                // id is the value UpdateWidgetOTData takes to choose a record.
                var datas = m_dbManager.GetWidgetOTAllData();
                var arr = retParm["result"].CreateArray(datas.Count);
                for (int i = 0; i < datas.Count; i++)
                {
                    var obj = arr[i].CreateStruct();
                    // The parcel keys written here match the input keys of UpdateWidgetOTData, so
                    // a row can be edited and sent back with the same names.
                    obj["id"].Set(datas[i].id);
                    obj["contract"].Set(datas[i].contract);
                    obj["startDate"].Set(datas[i].startDate);
                    obj["endDate"].Set(datas[i].endDate);
                    obj["landNo"].Set(datas[i].landNo);
                    obj["area"].Set(datas[i].area);
                    obj["taxNo"].Set(datas[i].taxNo);
                    obj["houseTaxNo"].Set(datas[i].houseTaxNo);
                    obj["landUnitPrice"].Set(datas[i].landUnitPrice);
                }

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Same shape as GetWidgetOTAllContract but with rows from GetWidgetOTAllHistoryData. It
        /// needs only permission 1.
        /// </summary>
        private bool GetWidgetOTAllHistoryData(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // History is readable at level 1, while the current parcel data in
                // GetWidgetOTAllData needs level 3.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 1)
                    throw new Exception("權限不足");

                var contracts = m_dbManager.GetWidgetOTAllHistoryData();
                // With no history rows the result array has length zero and success is still true.
                var arr = retParm["result"].CreateArray(contracts.Count);
                for (int i = 0; i < contracts.Count; i++)
                {
                    var obj = arr[i].CreateStruct();
                    obj["id"].Set(contracts[i].id);
                    obj["contract"].Set(contracts[i].contract);
                    obj["city"].Set(contracts[i].city);
                    obj["town"].Set(contracts[i].town);
                    obj["sect"].Set(contracts[i].sect);
                    obj["startDate"].Set(contracts[i].startDate);
                    obj["endDate"].Set(contracts[i].endDate);
                    obj["geo"].Set(contracts[i].geo);
                }

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /*** WidgetOTUserPassword ***/

        private bool UpdateWidgetOTUserPassword(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // Level 1 is enough because the change reaches only the account behind the token.
                // Both the old-password check and the update are keyed by token, not by a username
                // from the input.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 1)
                    throw new Exception("權限不足");

                var oldPassword = (string)null;
                if (!inputParm["oldPassword"].TryGet(ref oldPassword))
                    throw new Exception("oldPassword empty!");

                var newPassword = (string)null;
                if (!inputParm["newPassword"].TryGet(ref newPassword))
                    throw new Exception("newPassword empty!");

                // This check comes after both inputs are read, so missing input is reported before
                // a wrong old password.
                if (!m_dbManager.CheckWidgetOTUserOldPassword(token, oldPassword))
                    throw new Exception("舊密碼錯誤");

                // The new password is passed on as sent. This handler checks neither its length
                // nor whether it differs from the old one.
                m_dbManager.UpdateWidgetOTUserPassword(token, newPassword);
                // The entry is written only after the update returns, so a refused old password or
                // a failed update leaves no log entry.
                m_dbManager.LogWidgetOTOperation(token, "修改密碼");

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /*** WidgetOT ***/

        private bool GetWidgetOTAllOperationLog(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // Level 4 sits between parcel access (3) and user management (5), so a level-4
                // token can read the log but cannot manage accounts.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 4)
                    throw new Exception("權限不足");

                // All log rows come back in one call; the handler takes no filter or paging input
                // besides the token.
                var logs = m_dbManager.GetWidgetOTAllOperationLog();
                var arr = retParm["result"].CreateArray(logs.Count);
                for (int i = 0; i < logs.Count; i++)
                {
                    var obj = arr[i].CreateStruct();
                    obj["id"].Set(logs[i].id);
                    // Each entry carries a username rather than a token, although
                    // LogWidgetOTOperation is always given a token when an entry is written.
                    obj["username"].Set(logs[i].username);
                    obj["operation"].Set(logs[i].operation);
                    obj["time"].Set(logs[i].time);
                }

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns contracts chosen by GetWidgetOTAllExpireAlert, with permission 3. Which rows
        /// count as expiring is decided there, not here.
        /// </summary>
        private bool GetWidgetOTAllExpireAlert(CGeoDatabase db, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            retParm = new VarStruct();
            try
            {
                var token = (string)null;
                if (!inputParm["token"].TryGet(ref token))
                    throw new Exception("token empty!");
                // Expiry alerts need level 3, while the full contract list needs only level 1.
                if (m_dbManager.GetWidgetOTUserPermission(token) < 3)
                    throw new Exception("權限不足");

                var contracts = m_dbManager.GetWidgetOTAllExpireAlert();
                // The array is sized to the count DBManager returns. When no contract qualifies,
                // result has length zero and success is still true.
                var arr = retParm["result"].CreateArray(contracts.Count);
                for (int i = 0; i < contracts.Count; i++)
                {
                    var obj = arr[i].CreateStruct();
                    // The eight keys match those of GetWidgetOTAllContract, so the client can
                    // treat alert rows like contract rows, including sending their id back to
                    // UpdateWidgetOTContract.
                    obj["id"].Set(contracts[i].id);
                    obj["contract"].Set(contracts[i].contract);
                    obj["city"].Set(contracts[i].city);
                    obj["town"].Set(contracts[i].town);
                    obj["sect"].Set(contracts[i].sect);
                    obj["startDate"].Set(contracts[i].startDate);
                    obj["endDate"].Set(contracts[i].endDate);
                    obj["geo"].Set(contracts[i].geo);
                }

                retParm["success"].Set(true);
            }
            catch (Exception ex)
            {
                retParm["success"].Set(false);
                retParm["errMessage"].Set(ex.Message);
            }

            return true;
        }
    }
}
