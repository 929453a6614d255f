/*
 * Holds the plugin's shared data types: notification definitions, ERA server connections,
 * assignment targets and deployment-package permissions. A NotificationSet groups a TriggerSet of
 * TriggerConditions, a list of ActionSets, and machine and group targets. eraServer reads one
 * server row by ID, decrypts its stored password with Crypto.decryptString and opens a connection
 * whose kind depends on the Version column; Dispose closes it, so callers wrap it in using, as
 * Deployment.exportAgentCertificates does. DeploymentPackagesPermissions lists the packages the
 * session's admin may see and creates DeploymentPermission objects, each of which computes its
 * five flags once, in its constructor, from the package owner and the permission rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    /// <summary>
    /// Has no members of its own and serves only as an outer container, so other code names these
    /// types as Classes.eraServer, Classes.DeploymentPermission and so on.
    /// </summary>
    public class Classes
    {
        /// <summary>
        /// Explicit numbers tie each member to a fixed integer, so reordering the members does not
        /// change any value.
        /// </summary>
        public enum ActionType
        {
            EMAIL = 0,
            RUNSCRIPT = 1,
            NOTIFICATION = 2,
            TICKET = 3,
            ALARM = 4,
            UPDATE = 5,
            SCAN = 6,
        }

        /// <summary>
        /// AssignmentTarget turns these two values into the display strings "Machine" and "Group".
        /// </summary>
        public enum AssignmentType
        {
            AGENT = 0,
            GROUP = 1
        }
        /// <summary>
        /// A complete notification: its triggers, the actions to run, and the machines and groups
        /// it applies to.
        /// </summary>
        public class NotificationSet
        {
            public string notificationid { get; set; }
            public string name { get; set; }
            public TriggerSet triggers { get; set; }
            public List<ActionSet> actions { get; set; }
            /// <summary>
            /// Keyed by string, so adding a second entry with an existing key through Add throws.
            /// </summary>
            public Dictionary<string,AssignmentTarget> machines { get; set; }
            public List<KaseyaTarget> groups { get; set; }

            /// <summary>
            /// notificationid starts as "0", and groups is not created here, so it stays null until
            /// a caller assigns it.
            /// </summary>
            public NotificationSet()
            {
                this.notificationid = "0";
                this.triggers = new TriggerSet();
                // The condition list is created here rather than in TriggerSet's constructor, so a
                // TriggerSet built on its own has a null triggerConditions.
                this.triggers.triggerConditions = new List<TriggerCondition>();
                this.actions = new List<ActionSet>();
                this.machines = new Dictionary<string, AssignmentTarget>();
            }
        }

        public class TriggerSet
        {
            public string name { get; set; }
            public List<TriggerCondition> triggerConditions { get; set;}

            /// <summary>
            /// Kept as a string and defaulted to "0" by the constructor below.
            /// </summary>
            public string cooldown { get; set; }

            public TriggerSet()
            {
                cooldown = "0";
            }
        }

        /// <summary>
        /// One trigger condition of four strings; the parameterless constructor leaves all four
        /// null.
        /// </summary>
        public class TriggerCondition
        {
            public string symbolid { get; set; }
            public string column { get; set; }
            public string op { get; set; }
            public string value { get; set; }

            public TriggerCondition() { }
            public TriggerCondition(string SymbolId, string Column, string Op, string Value)
            {
                this.symbolid = SymbolId;
                this.column = Column;
                this.op = Op;
                this.value = Value;
            }
        }

        /// <summary>
        /// The constructor does not set typefriendlyname, so it stays null unless it is assigned
        /// separately.
        /// </summary>
        public class ActionSet
        {
            public ActionType type { get; set; }
            public string typefriendlyname { get; set; }
            public string parameters { get; set; }
            public string formatsubject { get; set; }
            public string formatbody { get; set; }

            public ActionSet() { }
            public ActionSet(ActionType Type, string Parameters, string formatSubject,string formatBody)
            {
                this.type = Type;
                this.parameters = Parameters;
                this.formatsubject = formatSubject;
                this.formatbody = formatBody;
            }
        }

        /// <summary>
        /// A name/value option with a selected flag; note that the constructor takes Name before
        /// Value, and Selected defaults to false.
        /// </summary>
        public class KaseyaTarget
        {
            public string value { get; set; }
            public string name { get; set; }
            public bool selected { get; set; }

            public KaseyaTarget() { }
            public KaseyaTarget(string Name, string Value, bool Selected = false)
            {
                this.name = Name;
                this.value = Value;
                this.selected = Selected;
            }
        }

        /// <summary>
        /// Pairs a client ID with an ERA server ID, both as strings; there is no parameterless
        /// constructor.
        /// </summary>
        public class eraClient
        {
            public string clientid { get; set; }
            public string eraserverid { get; set; }

            public eraClient(string clientId, string eraServerId)
            {
                this.clientid = clientId;
                this.eraserverid = eraServerId;
            }
        }

        /// <summary>
        /// Owns one ERA connection for its lifetime. For Version "5" the connection is the V5Server
        /// instance. For "6" and "7" it is the static G2_Server, of which only one can be open at a
        /// time.
        /// </summary>
        public class eraServer : IDisposable
        {
            public long EraServerId { get; set; }
            private String Hostname { get; set; }
            private UInt16 Port { get; set; }
            private String Username { get; set; }
            private String Password { get; set; }
            public String Version { get; set; }
            private Boolean isDomainUser { get; set; }
            /// <summary>
            /// Set only when Version is "5"; for the other versions it stays null.
            /// </summary>
            public EraApiWrapper.G1_Server V5Server { get; set; }


            public eraServer(string eraServerId)
            {
                long serverId;
                // If the text does not parse, serverId stays 0, and the query looks up ID 0.
                long.TryParse(eraServerId, out serverId);
                DataTable server = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.ERAServer WHERE [ID] = " + serverId);
                // Exactly one row is required; zero rows, several rows or a null table all lead to
                // the exception at the end of the constructor.
                if (server != null && server.Rows.Count == 1)
                {
                    // This converts the original string again, which throws FormatException if it
                    // is not numeric.
                    this.EraServerId = Convert.ToInt64(eraServerId);
                    this.Hostname = server.Rows[0]["Address"].ToString();
                    // The stored port must fit in UInt16 (0–65535), or Convert throws
                    // OverflowException.
                    this.Port = Convert.ToUInt16(server.Rows[0]["Port"].ToString());
                    this.Username = server.Rows[0]["Username"].ToString();
                    // The column holds Crypto.encryptString output; the literal passphrase must be
                    // the same one used when the value was encrypted, or decryption fails or
                    // returns garbage.
                    this.Password = Crypto.decryptString(server.Rows[0]["Password"].ToString(), "XXXXXXXX");
                    this.Version = server.Rows[0]["Version"].ToString();
                    if (Username.Contains('\\'))
                    {
                        this.isDomainUser = true;
                    }
                    else
                    {
                        this.isDomainUser = false;
                    }

                    // connect to era
                    if (this.Version == "5")
                    {
                        try
                        {
                            // Each version-5 eraServer gets its own G1_Server instance.
                            this.V5Server = new EraApiWrapper.G1_Server(Hostname, Port, Username, Password, isDomainUser, false);
                        }
                        catch (Exception ex) { throw ex; }
                    }
                    else if (this.Version == "6" || this.Version == "7")
                    {
                        // era 6
                        try
                        {
                            // G2_Server is static, so only one version 6/7 connection exists per
                            // process; a second eraServer throws here until the first has been
                            // disposed.
                            if (EraApiWrapper.G2_Server.isConnectionAlive())
                            {
                                throw new Exception("A previous connection to an ERA server is already alive. Please wait a moment and try your request again.");
                            }
                            // Any Connection result other than Success counts as a failure.
                            if (EraApiWrapper.G2_Server.Connect(Hostname, Port, Username, Password, isDomainUser) != EraApiWrapper.G2_Server.Connection.Success)
                            {
                                throw new Exception("Connection to " + Hostname + " failed.");
                            }
                        }
                        catch (Exception ex) { throw ex; }
                    }
                    else
                    {
                        // Any other Version value, including an empty one, is rejected after the
                        // fields have been read, and no connection is opened.
                        throw new Exception("Invalid ERA Version");
                    }

                    // log successful connect
                    Plugin.writeLog("Connected to " + Hostname);
                }
                else
                {
                    // Reached for an unknown ID, an unparsable ID that maps to 0 with no such row,
                    // or duplicate rows.
                    throw new Exception("Specified ERA Server ID is not valid");
                }
            }

            /// <summary>
            /// Dispose(false) does no work, so finalization never disconnects; only an explicit
            /// Dispose releases the connection.
            /// </summary>
            ~eraServer()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// There is no disposed flag, so every call with disposing true repeats the disconnect
            /// and the log line.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // destory era
                    if (this.Version == "5") {
                        if (this.V5Server != null)
                        {
                            this.V5Server.Disconnect();
                        }
                    }
                    else if (this.Version == "6" || this.Version == "7")
                    {
                        // This closes the process-wide G2 connection, whichever eraServer opened
                        // it.
                        EraApiWrapper.G2_Server.Disconnect();
                    }

                    // log successful disconnect
                    Plugin.writeLog("Disconnected from " + Hostname);
                }
            }
        }

        /// <summary>
        /// One machine or group that a notification is assigned to.
        /// </summary>
        public class AssignmentTarget
        {
            public AssignmentType assignmentType { get; set; }
            public string assignmentTypeFriendly { get { return getAssignmentType(); } }
            public string value { get; set; }
            public string agentGuid { get; set; }

            public AssignmentTarget(string Value, string AgentGuid, AssignmentType AssignmentType)
            {
                this.assignmentType = AssignmentType;
                this.value = Value;
                this.agentGuid = AgentGuid;
            }

            /// <summary>
            /// Any integer cast to AssignmentType that is not AGENT or GROUP gives null.
            /// </summary>
            private string getAssignmentType()
            {
                switch (this.assignmentType)
                {
                    case AssignmentType.AGENT:
                        return "Machine";
                    case AssignmentType.GROUP:
                        return "Group";
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Answers package queries for the admin held in the given AppSession.
        /// </summary>
        public class DeploymentPackagesPermissions
        {
            private AppSession appSession;

            public DeploymentPackagesPermissions(AppSession AppSession)
            {
                this.appSession = AppSession;
            }

            /// <summary>
            /// A master admin gets every package. Other admins get packages they own ({0} is
            /// AdminId), packages with no owner, and packages shared with them, either by role
            /// (Type 1, RoleUserID = AdminGroupId) or directly (Type 0, RoleUserID = AdminId). The
            /// inner join drops any package whose server row is missing. Rows come back ordered by
            /// server, then name.
            /// </summary>
            public DataTable getPackages()
            {
                string query = "";

                if (appSession.IsMasterAdmin)
                {
                    query = "SELECT a.ID, a.Name, a.ERAServerID, a.Product, b.Name as 'primary_server' FROM solveren.DeploymentPackages a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID ORDER BY a.ERAServerID, a.Name";
                }
                else
                {
                    query = String.Format("SELECT a.ID, a.Name, a.ERAServerID, a.Product, b.Name as 'primary_server' FROM solveren.DeploymentPackages a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID WHERE a.AdminID = {0} OR a.AdminID IS NULL OR a.ID IN (SELECT DeploymentID FROM solveren.DeploymentPermissions WHERE (Type = 1 AND RoleUserID = {1}) OR (Type = 0 AND RoleUserID = {0})) ORDER BY a.ERAServerID, a.Name", appSession.AdminId, appSession.AdminGroupId);
                }

                Plugin.writeLog("Get Packages: " + query);

                return Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(query);
            }

            /// <summary>
            /// Each call builds a new DeploymentPermission, which runs its database query again.
            /// </summary>
            public Classes.DeploymentPermission getPackagePermission(string DeploymentId)
            {
                return new DeploymentPermission(DeploymentId, appSession);
            }

        }

        /// <summary>
        /// Read-only permission flags for one package, computed once in the constructor and never
        /// refreshed.
        /// </summary>
        public class DeploymentPermission
        {
            private Boolean canEdit { get; set; }
            private Boolean canView { get; set; }
            private Boolean canDelete { get; set; }
            private Boolean canShare { get; set; }
            private Boolean canExecute { get; set; }


            /// <summary>
            /// Stays 0 when the ID text does not parse.
            /// </summary>
            private long deploymentId;
            private AppSession appSession;

            public Boolean CanEdit { get { return canEdit; } }
            public Boolean CanView { get { return canView; } }
            public Boolean CanDelete { get { return canDelete; } }
            public Boolean CanShare { get { return canShare; } }
            public Boolean CanExecute { get { return canExecute; } }

            public DeploymentPermission(string DeploymentId, AppSession AppSession)
            {
                this.appSession = AppSession;
                long.TryParse(DeploymentId, out deploymentId);
                getPermissions();
            }

            /// <summary>
            /// Resets all five flags, then only ever turns them on, so the result is the union of
            /// every grant that applies. A master admin gets everything except share, and share
            /// only when the package has a non-empty AdminID; a package ID with no row still gets
            /// edit, view, delete and execute. For other admins, any returned row grants view and
            /// execute. Ownership grants all five, an unowned package all but share, Permission "1"
            /// adds edit, and "0" adds nothing beyond view and execute. Example: direct Permission
            /// "0" plus a role row with "1" on someone else's package gives edit, view and execute,
            /// but not delete or share.
            /// </summary>
            private void getPermissions()
            {
                this.canEdit = false;
                this.canView = false;
                this.canDelete = false;
                this.canShare = false;
                this.canExecute = false;

                // get package owner
                if (appSession.IsMasterAdmin)
                {
                    DataTable result = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(String.Format("SELECT AdminID FROM solveren.DeploymentPackages WHERE ID = {0}", deploymentId));

                    if (result != null && result.Rows.Count > 0)
                    {
                        foreach (DataRow res in result.Rows)
                        {
                            if (!String.IsNullOrEmpty(res["AdminID"].ToString())) 
                            { 
                                this.canShare = true;
                            }
                        }
                    }

                    this.canEdit = true;
                    this.canView = true;
                    this.canDelete = true;
                    this.canExecute = true;
                }
                else
                {
                    // The LEFT JOIN returns an owned or unowned package even when it has no
                    // permission rows; those rows carry a null Permission. {0} is the package, {1}
                    // the admin group, {2} the admin.
                    string script = String.Format("SELECT a.AdminID, b.Permission FROM solveren.DeploymentPackages a LEFT JOIN solveren.DeploymentPermissions b ON a.ID = b.DeploymentID WHERE (a.ID = {0} AND (AdminID = {2} OR AdminID IS NULL)) OR (a.ID = {0} AND ((b.Type = 1 AND b.RoleUserID = {1}) OR (b.Type = 0 AND b.RoleUserID = {2})))", this.deploymentId, this.appSession.AdminGroupId, this.appSession.AdminId);

                    Plugin.writeLog("Get Permissions: " + script);

                    DataTable result = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery(script);
                    if (result != null && result.Rows.Count > 0)
                    {
                        this.canView = true;
                        this.canExecute = true;
                        foreach (DataRow res in result.Rows)
                        {
                            if (res["AdminID"].ToString() == this.appSession.AdminId.ToString())
                            {
                                this.canEdit = true;
                                this.canView = true;
                                this.canDelete = true;
                                this.canShare = true;
                                this.canExecute = true;
                            }
                            else if(String.IsNullOrEmpty(res["AdminID"].ToString()))
                            {
                                this.canEdit = true;
                                this.canView = true;
                                this.canDelete = true;
                                this.canExecute = true;
                            }

                            if (res["Permission"].ToString() == "1")
                            {
                                this.canEdit = true;
                                this.canView = true;
                                this.canExecute = true;
                            }
                            if (res["Permission"].ToString() == "0")
                            {
                                this.canView = true;
                                this.canExecute = true;
                            }
                           
                        }
                    }
                }
            }
        }
       
    }
}
