/*
 * Starts activation tasks with a given license identifier for a list of clients, but only on ERA
 * servers whose stored version is 6 or 7. Clients are grouped by server ID, and the numeric IDs
 * become one IN list for the ERAServer query. Each returned row supplies the address, port, user
 * name and stored password for a connection through the static G2_Server. The task is created only
 * if no G2_Server connection was already open. The connection is closed after the task or after an
 * exception, so one server's failure is logged and the loop moves on to the next server.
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
    public class Activate
    {
        public static void createActivationTask(List<eraClient> clientList, String licenseUuid)
        {
            if (clientList.Count > 0)
            {
                // Get a distinct List of Servers these clients belong to
                List<eraClient> distinctServers = clientList.GroupBy(i => i.eraserverid).Select(j => j.First()).ToList();
                String serverStrings = "";
                // Query for Server Data for each distinct Server from database
                foreach (eraClient c in distinctServers)
                {
                    long serverId;
                    // Only IDs that parse as 64-bit integers go into the list, rewritten in
                    // invariant form, so the IN list holds only digits and commas. Clients on
                    // servers "3" and "8" give "3,8".
                    if (Int64.TryParse(c.eraserverid, out serverId))
                        serverStrings += serverId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",";
                }
                serverStrings = serverStrings.TrimEnd(',');
                // If no client had a numeric server ID, no query is sent.
                if (serverStrings.Length == 0)
                    return;

                foreach (DataRow server in ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE [ID] IN (" + serverStrings + ") AND (Version = 6 or Version = 7)").Rows)
                {
                    try
                    {
                        // Picks this row's clients by comparing each client's server ID text with
                        // the row's ID text.
                        String[] kuids = clientList.Where(i => i.eraserverid == server["id"].ToString()).Select(j => j.clientid).ToArray();
                        // An already open connection is not reused. This server is skipped with a
                        // log entry, and continue moves to the next row without disconnecting.
                        if (!G2_Server.isConnectionAlive())
                        {
                            // The final Connect argument is true only when the stored user name
                            // contains a backslash.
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
                            Plugin.writeLog("ERA Connection already alive, suppressing activation task.", true);
                            continue;
                        }
                        G2_Server.Activation.createActivationTask(kuids, "Activation Task", "Created by Kaseya Plug-in", licenseUuid);
                        G2_Server.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        G2_Server.Disconnect();
                        Plugin.writeLog("Exception: " + ex.Message + " " + ex.StackTrace, true);
                    }
                }
            }
        }
    }
}
