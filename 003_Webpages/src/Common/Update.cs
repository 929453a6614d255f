/*
 * Creates update tasks, with a fixed task name and description, on ERA servers for a list of
 * clients. Clients are grouped by server, and the numeric server IDs form one IN list. Each
 * ERAServer row is handled by its Version: version 5 through a G1_Server connection opened for
 * that row, versions 6 and 7 through the static G2_Server connection, and any other version not at
 * all. Each server has its own try block, so one failure is logged, its connection is closed, and
 * the loop continues with the next row.
 */
using System;
using System.Linq;
using System.Data;
using System.Collections.Generic;

using Kaseya.DataAccess.ADO;
using EraApiWrapper;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class Update
    {
        public static void createUpdateTask(List<eraClient> clientList)
        {
            // An empty list returns before any database query.
            if (clientList.Count > 0)
            {
                // Get a distinct List of Servers these clients belong to
                List<eraClient> distinctServers = clientList.GroupBy(i => i.eraserverid).Select(j => j.First()).ToList();
                String serverStrings = "";
                // Query for Server Data for each distinct Server from database
                foreach (eraClient c in distinctServers)
                {
                    long serverId;
                    // Only IDs that parse as 64-bit integers are kept, in first-seen order and
                    // invariant form. Two clients on server 8 then one on server 3 give "8,3".
                    if (Int64.TryParse(c.eraserverid, out serverId))
                        serverStrings += serverId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
                }
                serverStrings = serverStrings.TrimEnd(',');
                if (serverStrings.Length == 0)
                    return;

                foreach (DataRow server in ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE [ID] IN (" + serverStrings + ")").Rows)
                {
                    switch (server["Version"].ToString())
                    {
                        case "5":
                            G1_Server era5Server = null;
                            try
                            {
                                // Version 5 expects numeric client IDs. One that fails uint.Parse
                                // throws into the catch, and that server gets no task.
                                uint[] kuids = clientList.Where(i => i.eraserverid == server["id"].ToString()).Select(j => uint.Parse(j.clientid)).ToArray();

                                // The extra true argument is passed only when the stored user name
                                // contains a backslash.
                                if (server["Username"].ToString().Contains('\\'))
                                {
                                    era5Server = new G1_Server(server["Address"].ToString(), UInt16.Parse(server["Port"].ToString()),
                                                server["Username"].ToString(), Crypto.decryptString(server["Password"].ToString(), "XXXXXXXX"), true);
                                }
                                else
                                {
                                    era5Server = new G1_Server(server["Address"].ToString(), UInt16.Parse(server["Port"].ToString()),
                                                server["Username"].ToString(), Crypto.decryptString(server["Password"].ToString(), "XXXXXXXX"));
                                }
                                era5Server.createUpdateTask(kuids, "Update Task", "Created by the Kaseya Plug-in");
                                era5Server.Disconnect();
                            }
                            catch (Exception ex)
                            {
                                // era5Server stays null if the port or password step throws, so
                                // Disconnect is only called on a constructed connection.
                                if (era5Server != null)
                                    era5Server.Disconnect();
                                Plugin.writeLog("Exception: " + ex.Message + " " + ex.StackTrace, true);
                            }
                            break;
                        case "6":
                        case "7":
                            try
                            {
                                String[] kuids = clientList.Where(i => i.eraserverid == server["id"].ToString()).Select(j => j.clientid).ToArray();

                                // When a G2_Server connection is already open, this server is
                                // skipped with a log entry. The break leaves the switch without
                                // calling Disconnect.
                                if (!G2_Server.isConnectionAlive())
                                {
                                    if (server["Username"].ToString().Contains('\\'))
                                    {
                                        G2_Server.Connect(
                                            server["Address"].ToString(),
                                            UInt16.Parse(server["Port"].ToString()),
                                            server["Username"].ToString(),
                                            Crypto.decryptString(server["Password"].ToString(), "XXXXXXXX"),
                                            true
                                        );
                                    }
                                    else
                                    {
                                        G2_Server.Connect(
                                            server["Address"].ToString(),
                                            UInt16.Parse(server["Port"].ToString()),
                                            server["Username"].ToString(),
                                            Crypto.decryptString(server["Password"].ToString(), "XXXXXXXX"),
                                            false
                                        );
                                    }
                                }
                                else
                                {
                                    Plugin.writeLog("ERA Connection already alive, suppressing update task.", true);
                                    break;
                                }

                                // G2_Server takes the client IDs as text, whereas version 5 takes
                                // them parsed as numbers.
                                G2_Server.Update.createUpdateTask(kuids, "Update Task", "Created by the Kaseya Plug-in");

                                G2_Server.Disconnect();
                            }
                             catch (Exception ex)
                             {
                                // The catch also disconnects, so a failed task still closes the
                                // connection opened above before the next row.
                                G2_Server.Disconnect();
                                Plugin.writeLog("Exception: " + ex.Message + " " + ex.StackTrace, true);
                             }
                            break;
                    }
                }
            }
        }
    }
}
