/*
 * Manages deployment packages on a web form: it lists the packages visible to the session, lets a
 * user create, edit, delete or share one, and builds a package's files after saving. Page_Load
 * sets three function-access flags, binds the grid on first load, and on every request adds a
 * permission-manager control whose package ID is carried in ViewState. The hidden field
 * selectedRows carries the chosen package ID into the action-bar handlers, and the edit and delete
 * handlers recheck both the function flag and the per-package DeploymentPermission. The edit
 * panel's rows are shown or hidden by the server's Version and by the chosen product. Saving runs
 * a stored procedure, then a chain of Deployment steps that stops at the first failure and
 * otherwise redirects back to the same URL.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;
using System.Data;
using Kaseya.DataAccess;
using System.Data.Common;
using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using CommonsGateway = Kaseya.Commons.DataAccess.ADO.ADOGateway;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class DeploymentPackage : System.Web.UI.Page
    {
        /// <summary>
        /// ASP.NET binds these protected fields to the markup controls with the same IDs. The tr*
        /// rows are toggled in groups so that only the inputs that apply to the chosen server and
        /// product are shown.
        /// </summary>
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected UpdatePanel UpdatePanel1;
        protected HtmlGenericControl actionBar;
        protected Button actionBarNew;
        protected Button actionBarEdit;
        protected Button actionBarDelete;
        protected Button actionBarShare;
        protected Button actionBarDeleteSubmit;
        /// <summary>
        /// Holds the selected package ID as text. The edit and delete handlers parse it with
        /// long.TryParse before querying, so a non-numeric value does nothing there.
        /// </summary>
        protected HiddenField selectedRows;
        protected Button loadProperties;
        protected UpdatePanel UpdatePanel3;
        protected Panel pnEditPackage;
        protected Label lbEditPackageHeader;
        protected TextBox tbEditPackageName;
        protected DropDownList ddlEditPackageServer;
        protected HtmlTableRow trEditPackageServerAddress;
        protected TextBox tbEditPackageServerAddress;
        protected HtmlTableRow trEditPackageAgentPort;
        protected TextBox tbEditPackageAgentPort;
        protected HtmlTableRow trEditPackageProductRow;
        protected DropDownList ddlEditPackageProduct;
        protected HtmlTableRow trEditPackageLanguage;
        protected DropDownList ddlEditPackageLanguage;
        protected HtmlTableRow trEditPackagev6License;
        protected DropDownList ddlEditPackageLicense;
        protected HtmlTableRow trEditPackagev6Cert;
        protected DropDownList ddlEditPackageCert;
        protected HtmlTableRow trEditPackagev6CertPass;
        protected TextBox tbEditPackageCertPassphrase;
        protected HtmlTableRow trEditPackagev5EAVUser;
        protected TextBox tbEditPackageEAVUser;
        protected HtmlTableRow trEditPackagev5EAVPass;
        protected TextBox tbEditPackageEAVPass;
        protected HtmlTableRow trEditPackageWindows32;
        /// <summary>
        /// Each installer hidden field holds a file name. copyUploadedInstallers looks up only the
        /// file-name part of it in the temp folder.
        /// </summary>
        protected HiddenField upEditPackageWindows32Installer;
        protected HtmlTableRow trEditPackageWindows64;
        protected HiddenField upEditPackageWindows64Installer;
        protected HtmlTableRow trEditPackageMac;
        protected HiddenField upEditPackageMacInstaller;
        /// <summary>
        /// Empty while a package is being created and set to the package ID while one is edited.
        /// The save handler picks the update or create procedure from it, and after a create it
        /// stores the new ID here.
        /// </summary>
        protected HiddenField hfEditPackageCurrentID;
        protected Button btnEditPackageSave;
        protected Button btnEditPackageCancel;
        protected HtmlGenericControl lbEditPackageError;
        protected Panel dataPanel;
        protected GridView dataGrid;
        protected PlaceHolder PlaceHolder1;

        /// <summary>
        /// Read once per page instance, so each request gets the current session. Its AppSessionId,
        /// PartitionStr and AdminId feed the access checks, the server query and the create
        /// procedure.
        /// </summary>
        AppSession appSession = ADOGateway.getAppSession();

        /// <summary>
        /// Set again in every Page_Load. ASP.NET runs Page_Load before postback event handlers, so
        /// the handlers read values computed for the current request.
        /// </summary>
        private bool funcNew { get; set; }
        private bool funcEdit { get; set; }
        private bool funcDelete { get; set; }
        protected void Page_Load(object sender, EventArgs e)
        {
            // Check user for access to plugin "Deployment/Create New" function
            funcNew = Plugin.checkFuncAccess(1380402, PluginTab.Deployment, appSession.AppSessionId);

            // Check user for access to plugin "Deployment/Edit" function
            funcEdit = Plugin.checkFuncAccess(1380403, PluginTab.Deployment, appSession.AppSessionId);

            // Check user for access to plugin "Deployment/Delete" function
            funcDelete = Plugin.checkFuncAccess(1380404, PluginTab.Deployment, appSession.AppSessionId);

            // Enable/Disable plugin functions available to user
            if (funcNew) { actionBarNew.Enabled = true; actionBarNew.Visible = true; }

            // Binds only on the first load; postbacks do not rebind. The redirects after delete
            // and save come back here as a fresh request, so the grid then shows current data.
            if (!IsPostBack)
            {
                DeploymentPackagesPermissions packagesPermissions = new DeploymentPackagesPermissions(appSession);
                DataTable dt = packagesPermissions.getPackages();
                dataGrid.DataSource = dt;
                dataGrid.DataBind();
                // Setting the header row's section to TableHeader renders it inside a thead
                // element.
                dataGrid.HeaderRow.TableSection = TableRowSection.TableHeader;
            }

            // add permisions manager object
            PermissionManager permissionManager = (PermissionManager)this.Page.LoadControl("PermissionManager.ascx");

            // deploymentId is written by the share handler. Reading it here gives the chosen
            // package to the permission manager on later postbacks.
            if (this.ViewState["deploymentId"] != null)
            {
               permissionManager.deploymentId = this.ViewState["deploymentId"].ToString();
            }
            
            this.PlaceHolder1.Controls.Add(permissionManager);
        }
      

        /// <summary>
        /// Resets the edit panel for a new package. Clearing the hidden ID makes save take the
        /// create branch. The server list is rebuilt with only "Choose One" selected, so
        /// ddlEditPackageServerChanged hides every server-dependent row until a server is picked.
        /// </summary>
        protected void actionBarNew_Click(object sender, EventArgs e)
        {
            hfEditPackageCurrentID.Value = "";
            tbEditPackageName.Text = "";
            tbEditPackageEAVUser.Text = "";
            tbEditPackageEAVPass.Text = "";
            tbEditPackageCertPassphrase.Text = "";
            tbEditPackageServerAddress.Text = "";
            // Prefills 2222 as the agent port, the same default that save and edit use when the
            // value is empty.
            tbEditPackageAgentPort.Text = "2222";
            ddlEditPackageLanguage.ClearSelection();
            lbEditPackageHeader.Text = "Create new SOLVEREN Deployment Package";
            populateERAServerDDl();
            ddlEditPackageServerChanged();
            actionBar.Visible = false;
            pnEditPackage.Visible = true;
        }

        /// <summary>
        /// Fills the edit panel from one package row joined with its server. Four conditions must
        /// all hold: a non-blank selection, a numeric ID, the edit function flag and the
        /// per-package CanEdit.
        /// </summary>
        protected void actionBarEdit_Click(object sender, EventArgs e)
        {
            long packageId;
            if (!string.IsNullOrWhiteSpace(selectedRows.Value) && long.TryParse(selectedRows.Value, out packageId) && funcEdit && new DeploymentPermission(selectedRows.Value, appSession).CanEdit)
            {
                // The join with the server table supplies Address, which is used below when the
                // package stores no server address of its own.
                DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT a.*, b.Address FROM solveren.DeploymentPackages a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID WHERE a.ID = " + packageId);
                // Any row count other than one leaves the panel hidden and clears the hidden ID.
                if (dt != null && dt.Rows.Count == 1)
                {
                    hfEditPackageCurrentID.Value = selectedRows.Value;
                    tbEditPackageName.Text = dt.Rows[0]["Name"].ToString();
                    tbEditPackageEAVUser.Text = dt.Rows[0]["EAVUser"].ToString();
                    tbEditPackageEAVPass.Text = dt.Rows[0]["EAVPass"].ToString();
                    tbEditPackageCertPassphrase.Text = dt.Rows[0]["CertPassphrase"].ToString();

                    // An empty or NULL ERAAgentPort (DBNull.ToString() gives an empty string)
                    // falls back to 2222.
                    if (string.IsNullOrEmpty(dt.Rows[0]["ERAAgentPort"].ToString()))
                    {
                        tbEditPackageAgentPort.Text = "2222";
                    }
                    else
                    {
                        tbEditPackageAgentPort.Text = dt.Rows[0]["ERAAgentPort"].ToString();
                    }
                    if (string.IsNullOrEmpty(dt.Rows[0]["Language"].ToString()))
                    {
                        // FindByValue returns null when no item has the value. IndexOf(null) then
                        // gives -1, which clears the selection instead of selecting an item.
                        ddlEditPackageLanguage.SelectedIndex = ddlEditPackageLanguage.Items.IndexOf(ddlEditPackageLanguage.Items.FindByValue("enu"));
                    }
                    else
                    {
                        ddlEditPackageLanguage.SelectedIndex = ddlEditPackageLanguage.Items.IndexOf(ddlEditPackageLanguage.Items.FindByValue(dt.Rows[0]["Language"].ToString()));
                    }
                    // The server list must be rebuilt before the stored ERAServerID can be
                    // selected. ddlEditPackageServerChanged must run after that selection, so the
                    // license, certificate and product lists exist before their values are chosen
                    // below.
                    populateERAServerDDl();
                    ddlEditPackageServer.SelectedIndex = ddlEditPackageServer.Items.IndexOf(ddlEditPackageServer.Items.FindByValue(dt.Rows[0]["ERAServerID"].ToString()));
                    ddlEditPackageServerChanged();
                    // Runs after ddlEditPackageServerChanged because that method overwrites the
                    // address box with the server's default. A stored ERAServerAddress then
                    // replaces the default, and an empty one keeps the joined Address.
                    if (string.IsNullOrEmpty(dt.Rows[0]["ERAServerAddress"].ToString()))
                    {
                        tbEditPackageServerAddress.Text = dt.Rows[0]["Address"].ToString();
                    }
                    else
                    {
                        tbEditPackageServerAddress.Text = dt.Rows[0]["ERAServerAddress"].ToString();
                    }
                    // PeerCert holds a certificate uuid. It is mapped back to the CertificateID
                    // that ddlEditPackageCert uses as its item value, and sqlQuote doubles any
                    // apostrophe inside the uuid before it goes into the literal.
                    if (!string.IsNullOrEmpty(dt.Rows[0]["PeerCert"].ToString()))
                    {
                        string certID = ADOGateway.ExecuteScalarString("SELECT TOP 1 CertificateID FROM solveren.CertificateData WHERE uuid = '" + sqlQuote(dt.Rows[0]["PeerCert"].ToString()) + "'");
                        if (!string.IsNullOrEmpty(certID))
                        {
                            ddlEditPackageCert.SelectedIndex = ddlEditPackageCert.Items.IndexOf(ddlEditPackageCert.Items.FindByValue(certID));
                        }
                    }
                    ddlEditPackageLicense.SelectedIndex = ddlEditPackageLicense.Items.IndexOf(ddlEditPackageLicense.Items.FindByValue(dt.Rows[0]["License"].ToString()));
                    ddlEditPackageProduct.SelectedIndex = ddlEditPackageProduct.Items.IndexOf(ddlEditPackageProduct.Items.FindByValue(dt.Rows[0]["Product"].ToString()));
                    // Row visibility is set here, after ddlEditPackageServerChanged has reset it.
                    // Product "2" shows the three installer rows and hides the language row; any
                    // other product hides the installer rows and shows language.
                    if (dt.Rows[0]["Product"].ToString() == "2")
                    {
                        trEditPackageWindows32.Visible = true;
                        trEditPackageWindows64.Visible = true;
                        trEditPackageMac.Visible = true;
                        trEditPackageLanguage.Visible = false;
                    }
                    else
                    {
                        trEditPackageWindows32.Visible = false;
                        trEditPackageWindows64.Visible = false;
                        trEditPackageMac.Visible = false;
                        trEditPackageLanguage.Visible = true;
                    }
                    lbEditPackageHeader.Text = "Edit SOLVEREN Deployment Package";
                    actionBar.Visible = false;
                    pnEditPackage.Visible = true;
                }
                else
                {
                    hfEditPackageCurrentID.Value = "";
                }
            }
        }

        /// <summary>
        /// Deletes the selected package only when the ID parses, the delete flag is set and
        /// DeploymentPermission allows it. The redirect reloads the page as a fresh request, so the
        /// grid rebinds without the deleted row.
        /// </summary>
        protected void actionBarDelete_Click(object sender, EventArgs e)
        {
            if (selectedRows.Value != "")
            {
                long id = 0;
                if (long.TryParse(selectedRows.Value, out id) && funcDelete && new DeploymentPermission(selectedRows.Value, appSession).CanDelete)
                {
                    Deployment.deleteDeploymentPackage(id);
                    Response.Redirect(Request.RawUrl);
                }
            }
        }

        /// <summary>
        /// Hides all three per-package buttons first, then shows each one only if it is allowed, so
        /// a cleared selection leaves none visible. Share needs only CanShare, while edit and
        /// delete need both the function flag and the per-package right.
        /// </summary>
        protected void loadProperties_Click(object sender, EventArgs e)
        {
            actionBarEdit.Enabled = false;
            actionBarEdit.Visible = false;
            actionBarDelete.Enabled = false;
            actionBarDelete.Visible = false;
            actionBarShare.Enabled = false;
            actionBarShare.Visible = false;

            if (!string.IsNullOrWhiteSpace(selectedRows.Value))
            {
                DeploymentPermission permission = new DeploymentPermission(selectedRows.Value, appSession);

                // give the share button the permission to operate
                if (permission.CanShare) { actionBarShare.Enabled = true; actionBarShare.Visible = true; }
                // check also whether the user have rights to do the edit
                if (funcEdit && permission.CanEdit) { actionBarEdit.Enabled = true; actionBarEdit.Visible = true; }

                if (funcDelete && permission.CanDelete) { actionBarDelete.Enabled = true; actionBarDelete.Visible = true; }
            }
        }

        /// <summary>
        /// Maps the product codes "0", "1" and "2" to the same labels that populateProductOptions
        /// uses. Any other value, including null, matches no case and gives an empty string.
        /// </summary>
        protected string getProductFromCode(string product)
        {
            string output = "";
            switch (product)
            {
                case "0":
                    output = "Auto select and download latest at time of deployment. (EEA for Workstations, EFSW for Servers)";
                    break;
                case "1":
                    output = "Auto select and download latest at time of deployment. (EES for Workstations, EFSW for Servers)";
                    break;
                case "2":
                    output = "Custom Deployment Package";
                    break;
            }
            return output;
        }

        /// <summary>
        /// Handles a change of server. It delegates to ddlEditPackageServerChanged so the new and
        /// edit handlers can run the same row logic without an event.
        /// </summary>
        protected void ddlEditPackageServer_SelectedIndexChanged(object sender, EventArgs e)
        {
            ddlEditPackageServerChanged();
        }

        /// <summary>
        /// Decides which edit rows show from the selected server. A blank selection, a non-numeric
        /// ID or a lookup that does not return exactly one row hides every server-dependent row. A
        /// found server fills the address box with its Address and, depending on Version, shows
        /// either the license and certificate rows, filled from that server, or the EAV user and
        /// password rows.
        /// </summary>
        private void ddlEditPackageServerChanged()
        {
            if (!string.IsNullOrWhiteSpace(ddlEditPackageServer.SelectedValue))
            {
                long serverId;
                DataTable dt = long.TryParse(ddlEditPackageServer.SelectedValue, out serverId) ? ADOGateway.InvokeSimpleQuery("SELECT ID, Name, Version, Address FROM solveren.ERAServer WHERE ID = " + serverId) : null;
                if (dt != null && dt.Rows.Count == 1)
                {
                    tbEditPackageServerAddress.Text = dt.Rows[0]["Address"].ToString();
                    
                    // Only versions "6" and "7" take this branch. Every other value, such as "5",
                    // takes the else branch with the EAV rows.
                    if (dt.Rows[0]["Version"].ToString() == "6" || dt.Rows[0]["Version"].ToString() == "7")
                    {
                        trEditPackageProductRow.Visible = true;
                        trEditPackagev6License.Visible = true;
                        trEditPackagev6Cert.Visible = true;
                        trEditPackagev6CertPass.Visible = true;
                        trEditPackageLanguage.Visible = true;

                        trEditPackageServerAddress.Visible = true;
                        trEditPackageAgentPort.Visible = true;

                        trEditPackagev5EAVUser.Visible = false;
                        trEditPackagev5EAVPass.Visible = false;
                        trEditPackageWindows32.Visible = false;
                        trEditPackageWindows64.Visible = false;
                        trEditPackageMac.Visible = false;

                        // The ID from the returned row is passed on, so the license and
                        // certificate lists come only from this server.
                        populateERALicenses(dt.Rows[0]["ID"].ToString());
                        populateERACerts(dt.Rows[0]["ID"].ToString());
                    }
                    else
                    {
                        trEditPackageProductRow.Visible = true;
                        trEditPackageLanguage.Visible = true;

                        trEditPackageServerAddress.Visible = true;
                        trEditPackageAgentPort.Visible = true;

                        trEditPackagev6License.Visible = false;
                        trEditPackagev6Cert.Visible = false;
                        trEditPackagev6CertPass.Visible = false;
                        trEditPackagev5EAVUser.Visible = true;
                        trEditPackagev5EAVPass.Visible = true;
                        trEditPackageWindows32.Visible = false;
                        trEditPackageWindows64.Visible = false;
                        trEditPackageMac.Visible = false;
                    }

                    // The product options are rebuilt for every found server, which also drops the
                    // previous product selection.
                    populateProductOptions();
                }
                else
                {
                    trEditPackageProductRow.Visible = false;
                    trEditPackagev6License.Visible = false;
                    trEditPackagev6Cert.Visible = false;
                    trEditPackagev6CertPass.Visible = false;
                    trEditPackagev5EAVUser.Visible = false;
                    trEditPackagev5EAVPass.Visible = false;
                    trEditPackageWindows32.Visible = false;
                    trEditPackageWindows64.Visible = false;
                    trEditPackageMac.Visible = false;
                    trEditPackageLanguage.Visible = false;

                    trEditPackageServerAddress.Visible = false;
                    trEditPackageAgentPort.Visible = false;

                }
            }
            else
            {
                trEditPackageProductRow.Visible = false;
                trEditPackagev6License.Visible = false;
                trEditPackagev6Cert.Visible = false;
                trEditPackagev6CertPass.Visible = false;
                trEditPackagev5EAVUser.Visible = false;
                trEditPackagev5EAVPass.Visible = false;
                trEditPackageWindows32.Visible = false;
                trEditPackageWindows64.Visible = false;
                trEditPackageMac.Visible = false;
                trEditPackageLanguage.Visible = false;

                trEditPackageServerAddress.Visible = false;
                trEditPackageAgentPort.Visible = false;
            }
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a SQL string literal, and turns
        /// null into an empty string; for example, it's becomes it''s.
        /// </summary>
        private static string sqlQuote(string value)
        {
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Rebuilds the server list for the session's partition, sorted by Name, with a leading
        /// "Choose One" item whose value is empty. Items.Clear prevents duplicates when this is
        /// called again, and AppendDataBoundItems keeps the leading item through DataBind.
        /// </summary>
        private void populateERAServerDDl()
        {
            ddlEditPackageServer.AppendDataBoundItems = true;
            ddlEditPackageServer.Items.Clear();
            ddlEditPackageServer.Items.Add(new ListItem("Choose One", ""));
            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT ID, Name FROM solveren.ERAServer WHERE PartitionID = '" + sqlQuote(appSession.PartitionStr) + "' ORDER BY Name");
            ddlEditPackageServer.DataSource = dt;
            ddlEditPackageServer.DataValueField = "ID";
            ddlEditPackageServer.DataTextField = "Name";
            ddlEditPackageServer.DataBind();
        }
        private void populateERALicenses(string eraServerId)
        {
            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT license_id, product_name + ' (' + licensed_to + ')' as 'licenseData' FROM solveren.LicenseData WHERE ERAServerID = " + eraServerId + " ORDER BY licensed_to, product_name");
            ddlEditPackageLicense.DataSource = dt;
            ddlEditPackageLicense.DataValueField = "license_id";
            ddlEditPackageLicense.DataTextField = "licenseData";
            ddlEditPackageLicense.DataBind();
        }
        /// <summary>
        /// Lists only the given server's certificates whose product is Agent, valued by
        /// CertificateID. Save and edit translate that ID to and from the uuid column.
        /// </summary>
        private void populateERACerts(string eraServerId)
        {
            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT CertificateID, description FROM solveren.CertificateData WHERE ERAServerID = " + eraServerId + " AND product = 'Agent'");
            ddlEditPackageCert.DataSource = dt;
            ddlEditPackageCert.DataValueField = "CertificateID";
            ddlEditPackageCert.DataTextField = "description";
            ddlEditPackageCert.DataBind();
        }
        /// <summary>
        /// The values "0", "1" and "2" are the codes stored in Product. Elsewhere on the page, "2"
        /// is the value that shows the installer upload rows.
        /// </summary>
        private void populateProductOptions()
        {
            ddlEditPackageProduct.Items.Clear();
            ddlEditPackageProduct.Items.Add(new ListItem("Auto select and download latest at time of deployment. (EEA for Workstations, EFSW for Servers)", "0"));
            ddlEditPackageProduct.Items.Add(new ListItem("Auto select and download latest at time of deployment. (EES for Workstations, EFSW for Servers)", "1"));
            ddlEditPackageProduct.Items.Add(new ListItem("Custom Deployment Package", "2"));
        }

        /// <summary>
        /// Validates the name and server, gathers the form, writes the package through a stored
        /// procedure and then builds its files. A blank name or server only sets an error message.
        /// A non-blank hidden ID updates that package after rechecking rights; otherwise a new
        /// package is created and its ID stored.
        /// </summary>
        protected void btnEditPackageSave_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(tbEditPackageName.Text))
            {
                if (!string.IsNullOrWhiteSpace(ddlEditPackageServer.SelectedValue))
                {
                    string packageName = tbEditPackageName.Text;
                    string eraServerId = ddlEditPackageServer.SelectedValue;
                    string eraServerAddress = tbEditPackageServerAddress.Text;
                    string eraAgentPort = tbEditPackageAgentPort.Text;
                    string selectedProduct = ddlEditPackageProduct.SelectedValue;
                    string selectedLanguage = ddlEditPackageLanguage.SelectedValue;
                    string selectedLicense = ddlEditPackageLicense.SelectedValue;
                    string peerCert = "";
                    string caCert = "";
                    string eavUser = tbEditPackageEAVUser.Text;
                    string eavPass = tbEditPackageEAVPass.Text;
                    string certPassphrase = tbEditPackageCertPassphrase.Text;

                    // An empty language or agent port falls back to "enu" or 2222, the same
                    // defaults used when the edit form loads.
                    if (string.IsNullOrWhiteSpace(selectedLanguage))
                    {
                        selectedLanguage = "enu";
                    }

                    if (string.IsNullOrWhiteSpace(eraAgentPort))
                    {
                        eraAgentPort = "2222";
                    }

                    long certificateId;
                    // A non-numeric certificate value, such as an empty selection, leaves both
                    // certificate strings empty. Otherwise the chosen certificate's uuid and
                    // issuer_uuid become the peer and CA values.
                    if (long.TryParse(ddlEditPackageCert.SelectedValue, out certificateId))
                    {
                        DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT uuid, issuer_uuid FROM solveren.CertificateData WHERE CertificateID = " + certificateId);
                        if (dt != null && dt.Rows.Count == 1)
                        {
                            peerCert = dt.Rows[0]["uuid"].ToString();
                            caCert = dt.Rows[0]["issuer_uuid"].ToString();
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(hfEditPackageCurrentID.Value))
                    {
                        // Rights are checked again at save time against the ID that came back in
                        // the hidden field, using the edit flag computed for this request.
                        if (!funcEdit || !new DeploymentPermission(hfEditPackageCurrentID.Value, appSession).CanEdit)
                        {
                            lbEditPackageError.InnerText = "You are not allowed to edit this package!";
                            return;
                        }
                        // The update takes the package ID as its first parameter and has no admin
                        // ID.
                        DbParameter[] parms = new DbParameter[]
                        {
                            CommonsGateway.CreateParameter("@PackageID", DbType.Int64, ParameterDirection.Input, hfEditPackageCurrentID.Value),
                            CommonsGateway.CreateParameter("@PackageName", DbType.String, 500, ParameterDirection.Input, packageName),
                            CommonsGateway.CreateParameter("@ERAServerID", DbType.Int64, ParameterDirection.Input, eraServerId),
                            CommonsGateway.CreateParameter("@Product", DbType.Int32, ParameterDirection.Input, selectedProduct),
                            CommonsGateway.CreateParameter("@License", DbType.String, 255, ParameterDirection.Input, selectedLicense),
                            CommonsGateway.CreateParameter("@PeerCert", DbType.String, 255, ParameterDirection.Input, peerCert),
                            CommonsGateway.CreateParameter("@CACert", DbType.String, 255, ParameterDirection.Input, caCert),
                            CommonsGateway.CreateParameter("@CertPassphrase", DbType.String, 500, ParameterDirection.Input, certPassphrase),
                            CommonsGateway.CreateParameter("@EAVUser", DbType.String, 100, ParameterDirection.Input, eavUser),
                            CommonsGateway.CreateParameter("@EAVPass", DbType.String, 100, ParameterDirection.Input, eavPass),
                            CommonsGateway.CreateParameter("@Language", DbType.String, 5, ParameterDirection.Input, selectedLanguage),
                            CommonsGateway.CreateParameter("@ERAServerAddress", DbType.String, 255, ParameterDirection.Input, eraServerAddress),
                            CommonsGateway.CreateParameter("@ERAAgentPort", DbType.Int32, ParameterDirection.Input, eraAgentPort),
                        };
                        CommonsGateway.ExecuteNonQuerySProc("solveren.spUpdateDeploymentPackage", parms);
                    }
                    else
                    {
                        // The create call has no package ID. It adds AdminID and declares
                        // @InsertedID as an output parameter that the procedure fills.
                        DbParameter[] parms = new DbParameter[]
                        {

                            CommonsGateway.CreateParameter("@PackageName", DbType.String, 500, ParameterDirection.Input, packageName),                                    
                            CommonsGateway.CreateParameter("@ERAServerID", DbType.Int64, ParameterDirection.Input, eraServerId),
                            CommonsGateway.CreateParameter("@Product", DbType.Int32, ParameterDirection.Input, selectedProduct),
                            CommonsGateway.CreateParameter("@License", DbType.String, 255, ParameterDirection.Input, selectedLicense),
                            CommonsGateway.CreateParameter("@PeerCert", DbType.String, 255, ParameterDirection.Input, peerCert),
                            CommonsGateway.CreateParameter("@CACert", DbType.String, 255, ParameterDirection.Input, caCert),
                            CommonsGateway.CreateParameter("@CertPassphrase", DbType.String, 500, ParameterDirection.Input, certPassphrase),
                            CommonsGateway.CreateParameter("@EAVUser", DbType.String, 100, ParameterDirection.Input, eavUser),
                            CommonsGateway.CreateParameter("@EAVPass", DbType.String, 100, ParameterDirection.Input, eavPass),
                            CommonsGateway.CreateParameter("@Language", DbType.String, 5, ParameterDirection.Input, selectedLanguage),
                            CommonsGateway.CreateParameter("@ERAServerAddress", DbType.String, 255, ParameterDirection.Input, eraServerAddress),
                            CommonsGateway.CreateParameter("@ERAAgentPort", DbType.Int32, ParameterDirection.Input, eraAgentPort),
                            CommonsGateway.CreateParameter("@AdminID", DbType.Int64, ParameterDirection.Input, appSession.AdminId),
                            CommonsGateway.CreateParameter("@InsertedID", DbType.Int64, ParameterDirection.Output, null)
                        };
                        CommonsGateway.ExecuteNonQuerySProc("solveren.spCreateDeploymentPackage", parms);
                        // Index 13 is @InsertedID, counting from @PackageName at index 0.
                        // Inserting or removing a parameter above it shifts this index.
                        hfEditPackageCurrentID.Value = parms[13].Value.ToString();
                    }

                    // After either branch, the ID in the hidden field drives the build steps. A
                    // value that does not parse to a positive number, for example an empty string,
                    // leaves 0 and reports that saving failed.
                    if (hfEditPackageCurrentID.Value != null)
                    {
                        long actualPackageID = 0;
                        long.TryParse(hfEditPackageCurrentID.Value, out actualPackageID);
                        if (actualPackageID > 0)
                        {
                            try
                            {
                                // Each step runs only when the previous one returned true, in this
                                // order: directory, agent certificates, config file, installer
                                // files. The failing steps that report set a message naming the
                                // step, and an exception's message is shown in the same label.
                                if (Deployment.createPackageDirectory(actualPackageID))
                                {
                                    if (Deployment.exportAgentCertificates(actualPackageID, eraServerId, peerCert, caCert))
                                    {
                                        if (Deployment.writeConfigFile(actualPackageID))
                                        {
                                            if (Deployment.prepareSOLVERENFiles(actualPackageID))
                                            {
                                                // Only the custom product copies uploaded
                                                // installers, each under a fixed target name.
                                                if (selectedProduct == "2")
                                                {
                                                    copyUploadedInstallers(upEditPackageWindows32Installer.Value, "solveren32.msi", actualPackageID);
                                                    copyUploadedInstallers(upEditPackageWindows64Installer.Value, "solveren64.msi", actualPackageID);
                                                    copyUploadedInstallers(upEditPackageMacInstaller.Value, "solveren.dmg", actualPackageID);
                                                }

                                                // Once all steps succeed, an audit line naming the
                                                // package is written and the same URL reloads, which
                                                // closes the edit panel and rebinds the grid.
                                                Plugin.writeAuditLog(appSession.AdminId.ToString(), "Deployment package " + packageName + " created/modified.");
                                                Response.Redirect(Request.RawUrl);
                                            }
                                            else
                                            {
                                                lbEditPackageError.InnerText = "Failed to copy the SOLVEREN installer executable to the package directory.";
                                            }
                                        }
                                        else
                                        {
                                            lbEditPackageError.InnerText = "Failed to create the config file.";
                                        }
                                    }
                                }
                                else
                                {
                                    lbEditPackageError.InnerText = "Unable to create package directory.";
                                }
                            }
                            catch (Exception ex)
                            {
                                lbEditPackageError.InnerText = ex.Message;
                            }
                        }
                        else
                        {
                            lbEditPackageError.InnerText = "Failed to save the package.";
                        }
                    }
                }
                else
                {
                    lbEditPackageError.InnerText = "You must specify an ERA server that your clients will check in to!";
                }
            }
            else
            {
                lbEditPackageError.InnerText = "You must specify a name for the package!";
            }
        }


        /// <summary>
        /// Copies one uploaded installer from the temp folder into the package's folder. Only the
        /// file-name part of fileName is used, so x\y\setup.msi looks for setup.msi in the temp
        /// path. For package 42 the target is the Packages\42\ folder plus destinationFileName.
        /// Empty names and missing temp files are skipped.
        /// </summary>
        protected void copyUploadedInstallers(string fileName, string destinationFileName, long packageId)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                string outputPath = System.Web.HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSASharedFiles\\SOLVEREN\\Deployment\\Packages\\" + packageId.ToString() + "\\";
                string uploadedFilePath = System.IO.Path.GetTempPath() + System.IO.Path.GetFileName(fileName);
                if (System.IO.File.Exists(uploadedFilePath))
                {
                    try
                    {
                        // Overwrite is true, so saving a package again replaces its earlier
                        // installers. The temp copy is removed after a 200 ms pause.
                        System.IO.File.Copy(uploadedFilePath, outputPath + destinationFileName, true);
                        System.Threading.Thread.Sleep(200);
                        System.IO.File.Delete(uploadedFilePath);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns to the list view without saving. The fields keep their values until New or Edit
        /// refills them.
        /// </summary>
        protected void btnEditPackageCancel_Click(object sender, EventArgs e)
        {
            actionBar.Visible = true;
            pnEditPackage.Visible = false;
        }

        /// <summary>
        /// Toggles rows when the product changes, but only once a server is chosen. Custom product
        /// "2" shows the three installer rows and hides the EAV and language rows. Any other
        /// product shows language and re-queries the server's Version: version "5" shows the EAV
        /// rows, and any other version leaves them as they were.
        /// </summary>
        protected void ddlEditPackageProduct_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(ddlEditPackageServer.SelectedValue))
            {
                if (ddlEditPackageProduct.SelectedValue == "2")
                {
                    trEditPackageWindows32.Visible = true;
                    trEditPackageWindows64.Visible = true;
                    trEditPackageMac.Visible = true;
                    trEditPackagev5EAVUser.Visible = false;
                    trEditPackagev5EAVPass.Visible = false;
                    trEditPackageLanguage.Visible = false;
                }
                else
                {
                    trEditPackageWindows32.Visible = false;
                    trEditPackageWindows64.Visible = false;
                    trEditPackageMac.Visible = false;
                    trEditPackageLanguage.Visible = true;
                    long serverId;
                    string era_version = long.TryParse(ddlEditPackageServer.SelectedValue, out serverId) ? ADOGateway.ExecuteScalarString("SELECT TOP 1 Version FROM solveren.ERAServer WHERE ID = " + serverId) : null;
                    if (era_version == "5")
                    {
                        trEditPackagev5EAVUser.Visible = true;
                        trEditPackagev5EAVPass.Visible = true;
                    }
                }
            }
        }

        /// <summary>
        /// Stores the selected ID in ViewState so later loads give it to the newly created
        /// permission manager. It also passes the ID to the instance already added in this request,
        /// since Page_Load ran before this handler with the old value.
        /// </summary>
        protected void actionBarShare_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(selectedRows.Value))
            {
                this.ViewState.Add("deploymentId", selectedRows.Value);

                // search for the control and load rows
                foreach (PermissionManager control in this.PlaceHolder1.Controls.OfType<PermissionManager>())
                {
                    control.deploymentId = selectedRows.Value;
                    control.refresh();
                }
            }            
        }
    }
}
