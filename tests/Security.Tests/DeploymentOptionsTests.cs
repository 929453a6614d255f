/*
 * Each test drives the running site through the Site helper's GET and post-back calls, then checks
 * the page that comes back together with the database rows and the files on disk. The areas
 * covered are deployment packages (created, edited, deleted and shared, and reached by a second
 * administrator), the plug-in options page (state, saving to the plug-in's web.config, repairs,
 * and match resets per partition), feedback, and uploads. Rows are seeded or altered through the
 * gateway before a test acts. Every test that changes seed rows, funcAccess entries, files or
 * web.config puts them back in a finally block, so later tests still find the seed. A test that
 * rewrites web.config must wait in Options until the site has restarted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Kaseya.DataAccess.ADO;
using Xunit;
using static Security.Tests.Site;

namespace Security.Tests
{
    // deployment packages, plug-in options, feedback and uploads through the running site; files are read from the
    // site's folder $SITE_DIR (start.sh's default <repo>/.site)
    public class DeploymentOptionsTests
    {
        /// <summary>
        /// Both paths are fixed once, when the class is first used, so setting SITE_DIR after that
        /// has no effect.
        /// </summary>
        static readonly string SiteDir = Environment.GetEnvironmentVariable("SITE_DIR") ?? Path.Combine(Site.Root, ".site");
        static readonly string Www = Path.Combine(SiteDir, "www");

        static string PackageDir(long id)
        {
            // For id 42 this gives
            // <SiteDir>/www/ManagedFiles/VSASharedFiles/SOLVEREN/Deployment/Packages/42, the
            // folder whose config.ini and installer files the package tests read and Drop removes.
            return Path.Combine(Www, "ManagedFiles", "VSASharedFiles", "SOLVEREN", "Deployment", "Packages", id.ToString());
        }

        static string Option(string page, string select)
        {
            // Takes the value of the first option after the opening tag of the named select, which
            // is what the page put at the top of that drop-down. A page without that select gives
            // an empty string, because the group of a failed match has an empty Value.
            return Regex.Match(page, "<select name=\"" + select + "\"[^>]*>\\s*<option[^>]*value=\"([^\"]*)\"").Groups[1].Value;
        }

        static DataRow Package(string name)
        {
            // Gives null unless exactly one package has the name, so a missing package and a
            // duplicated name look the same to callers; the Assert.Null checks after a delete rely
            // on this.
            DataTable dt = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.DeploymentPackages WHERE Name = '" + name + "'");
            return dt.Rows.Count == 1 ? dt.Rows[0] : null;
        }

        static void Drop(string name)
        {
            DataRow row = Package(name);
            // A package that was never created, or was already deleted by the test, leaves nothing
            // to do, so every finally block can call Drop whatever happened.
            if (row == null) return;
            // The permissions are removed before their package, so no permission row is left
            // naming an ID that no longer exists.
            ADOGateway.Execute("DELETE FROM solveren.DeploymentPermissions WHERE DeploymentID = " + row["ID"]);
            ADOGateway.Execute("DELETE FROM solveren.DeploymentPackages WHERE ID = " + row["ID"]);
            string dir = PackageDir(Convert.ToInt64(row["ID"]));
            // The folder is deleted with everything in it, since the site's save writes
            // config.ini, certificates and installers there.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // the edit panel of a new package for the server (New, then the server's drop-down posts back)
        static Site NewPackage(int serverId, string product = null)
        {
            var site = new Site();
            site.Get("DeploymentPackage.aspx");
            site.PostBack("", F("actionBarNew", "New"));
            // Choosing the server is its own post-back; the version 7 test checks that it fills
            // the licence and certificate drop-downs from that server's data.
            site.PostBack("ddlEditPackageServer", F("ddlEditPackageServer", serverId.ToString()));
            if (product != null)
                site.PostBack("ddlEditPackageProduct", F("ddlEditPackageServer", serverId.ToString(), "ddlEditPackageProduct", product));
            return site;
        }

        // Save of the edit panel: name, server, address, product and the given fields
        static Dictionary<string, string> Save(string name, int server, string address, string product, params string[] more)
        {
            // The fixed fields are written after the extra ones and overwrite any key of the same
            // name. For example, Save("a", 7, "h", "1", "tbEditPackageName", "b") still posts the
            // name a.
            var d = F(more);
            foreach (var f in F("btnEditPackageSave", "Save", "tbEditPackageName", name, "ddlEditPackageServer", server.ToString(),
                "tbEditPackageServerAddress", address, "ddlEditPackageProduct", product)) d[f.Key] = f.Value;
            return d;
        }

        // a multipart post of the current page with its hidden fields, one file and the button that submits it
        static string Upload(Site site, string fileField, string fileName, string content, string button)
        {
            // A fresh GUID makes the boundary differ on every call, so a field value or file
            // content is unlikely to contain it.
            string boundary = "----h13" + Guid.NewGuid().ToString("N");
            var body = new StringBuilder();
            // Collects every hidden input of the current page, so the post carries the page's
            // state as a browser would. The pattern expects type, name and value in that order
            // inside a tag. HtmlDecode undoes the page's escaping of the values.
            var fields = Regex.Matches(site.Page, "<input type=\"hidden\" name=\"([^\"]+)\"[^>]*?value=\"([^\"]*)\"").Cast<Match>()
                .Select(m => new[] { m.Groups[1].Value, WebUtility.HtmlDecode(m.Groups[2].Value) }).ToList();
            // The submitting button is sent as a field with the value Upload; that field is how
            // the page tells which button was pressed.
            fields.Add(new[] { button, "Upload" });
            foreach (var f in fields)
                body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + f[0] + "\"\r\n\r\n" + f[1] + "\r\n");
            // The file part comes after all the text parts, and the body ends with the boundary
            // followed by two dashes. The content goes in as a string.
            body.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName
                + "\"\r\nContent-Type: application/octet-stream\r\n\r\n" + content + "\r\n--" + boundary + "--\r\n");
            // The body is posted to the action of the first form whose tag has method before
            // action.
            Match path = Regex.Match(site.Page, "<form method=\"post\" action=\"([^\"]+)\"");
            return site.Send(path.Groups[1].Value, body.ToString(), "multipart/form-data; boundary=" + boundary);
        }

        static string PutFile(string fileName, string content)
        {
            var site = new Site();
            site.Get("PutFile.aspx");
            string page = Upload(site, "uploadControl", fileName, content, "uploadFacade");
            // The label holds the name under which the upload was stored in the temp folder. The
            // upload test checks its form: the original name, a dot, and 11 to 14 digits.
            return Regex.Match(page, "<span id=\"uploadLabel\">([^<]*)</span>").Groups[1].Value;
        }

        [Fact]
        public void V7PackageIsCreatedEditedAndDeleted()
        {
            // The name gets a random eight-hex-digit suffix, so each run works on its own package
            // row and folder.
            int v7 = Site.EnsureServers().v7;
            string name = "pkg7-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The licence and Agent certificate are read straight from the tables for this server;
            // the edit form is expected to preselect exactly these.
            DataRow cert = ADOGateway.InvokeSimpleQuery("SELECT * FROM solveren.CertificateData WHERE ERAServerID = " + v7 + " AND product = 'Agent'").Rows[0];
            string license = ADOGateway.ExecuteScalarString("SELECT license_id FROM solveren.LicenseData WHERE ERAServerID = " + v7);
            try
            {
                Site site = NewPackage(v7);
                // licence and agent certificate come from the refreshed data of the server
                Assert.Equal(license, Option(site.Page, "ddlEditPackageLicense"));
                Assert.Equal(cert["CertificateID"].ToString(), Option(site.Page, "ddlEditPackageCert"));

                site.PostBack("", Save(name, v7, "era7.example.test", "1", "tbEditPackageAgentPort", "2222", "ddlEditPackageLanguage", "deu",
                    "ddlEditPackageLicense", license, "ddlEditPackageCert", cert["CertificateID"].ToString(), "tbEditPackageCertPassphrase", "pass-1"));
                DataRow row = Package(name);
                long id = Convert.ToInt64(row["ID"]);
                Assert.Contains("<td>" + name + "</td>", site.Page);
                // The owner must come out as 101, the same AdminID that the sharing tests use when
                // they insert packages directly.
                Assert.Equal(new object[] { license, cert["uuid"], cert["issuer_uuid"], "pass-1", "deu", "101" },
                    new object[] { row["License"], row["PeerCert"], row["CACert"], row["CertPassphrase"], row["Language"], row["AdminID"].ToString() });
                string dir = PackageDir(id);
                // The expected config.ini is, in order: the server's version, product, passphrase
                // as pp, address, agent port, empty eavuser and eavpass for version 7, then
                // language. Lines end with CRLF and there is no final newline.
                Assert.Equal("[deployment]\r\nversion=7\r\nproduct=1\r\npp=pass-1\r\naddress=era7.example.test\r\nport=2222\r\neavuser=\r\neavpass=\r\nlanguage=deu",
                    File.ReadAllText(Path.Combine(dir, "config.ini")));
                // Each certificate file must hold base64 text that decodes to at least one byte.
                Assert.NotEmpty(Convert.FromBase64String(File.ReadAllText(Path.Combine(dir, "era.peer.pfx.b64"))));
                Assert.NotEmpty(Convert.FromBase64String(File.ReadAllText(Path.Combine(dir, "era.ca.der.b64"))));
                Assert.True(File.Exists(Path.Combine(dir, "SOLVERENProductInstaller.exe")) && File.Exists(Path.Combine(dir, "solveren_install.sh")));
                // The count must be exactly one, because only the first save of this uniquely
                // named package has happened so far.
                Assert.Equal("1", ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.AuditLog WHERE Action = 'Deployment package " + name + " created/modified.'"));

                // edit: the form comes back filled, the save updates row and config.ini
                site.PostBack("", F("loadProperties", "", "selectedRows", id.ToString()));
                site.PostBack("", F("actionBarEdit", "Edit", "selectedRows", id.ToString()));
                Assert.Contains("value=\"" + name + "\" name=\"tbEditPackageName\"", site.Page);
                Assert.Contains("<option selected=\"selected\" value=\"deu\">", site.Page);
                site.PostBack("", Save(name, v7, "era7.example.test", "1", "tbEditPackageAgentPort", "2223", "ddlEditPackageLanguage", "fra",
                    "ddlEditPackageLicense", license, "ddlEditPackageCert", cert["CertificateID"].ToString(), "tbEditPackageCertPassphrase", "pass-2"));
                row = Package(name);
                // The ID must be unchanged, which shows the second save updated the row instead of
                // adding another.
                Assert.Equal(new object[] { id, "pass-2", "fra", 2223 }, new object[] { Convert.ToInt64(row["ID"]), row["CertPassphrase"], row["Language"], Convert.ToInt32(row["ERAAgentPort"]) });
                // Only the changed part of config.ini is checked: passphrase pass-2 and port 2223
                // show that the file was rewritten.
                Assert.Contains("pp=pass-2\r\naddress=era7.example.test\r\nport=2223", File.ReadAllText(Path.Combine(dir, "config.ini")));

                // delete: package, its permissions and its folder go
                ADOGateway.Execute("INSERT INTO solveren.DeploymentPermissions (DeploymentID, Type, RoleUserID, Permission) VALUES (" + id + ", 1, 3, 0)");
                site.PostBack("", F("actionBarDeleteSubmit", "Delete", "selectedRows", id.ToString()));
                Assert.Null(Package(name));
                Assert.Equal("0", ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.DeploymentPermissions WHERE DeploymentID = " + id));
                Assert.False(Directory.Exists(dir));
            }
            finally
            {
                // Runs even when an assert fails, removing whatever row, permissions and folder
                // were created before the failure.
                Drop(name);
            }
        }

        [Fact]
        public void V5PackageCarriesEavUserAndNoCertificates()
        {
            int v5 = Site.EnsureServers().v5;
            string name = "pkg5-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                Site site = NewPackage(v5);
                // A version 5 server gets no certificate drop-down at all.
                Assert.DoesNotContain("ddlEditPackageCert", site.Page);
                site.PostBack("", Save(name, v5, "127.0.0.1", "0", "tbEditPackageAgentPort", "", "ddlEditPackageLanguage", "enu",
                    "tbEditPackageEAVUser", "EAV-0001", "tbEditPackageEAVPass", "eav-pass"));
                DataRow row = Package(name);
                string dir = PackageDir(Convert.ToInt64(row["ID"]));
                // The empty port field is stored as 2222, and PeerCert holds an empty string
                // instead of a certificate.
                Assert.Equal(new object[] { "EAV-0001", "eav-pass", "", 2222 }, new object[] { row["EAVUser"], row["EAVPass"], row["PeerCert"], Convert.ToInt32(row["ERAAgentPort"]) });
                Assert.Equal("[deployment]\r\nversion=5\r\nproduct=0\r\npp=\r\naddress=127.0.0.1\r\nport=2222\r\neavuser=EAV-0001\r\neavpass=eav-pass\r\nlanguage=enu",
                    File.ReadAllText(Path.Combine(dir, "config.ini")));
                // No certificate file is written for version 5, but the install script still is.
                Assert.False(File.Exists(Path.Combine(dir, "era.peer.pfx.b64")));
                Assert.True(File.Exists(Path.Combine(dir, "solveren_install.sh")));
            }
            finally
            {
                Drop(name);
            }
        }

        [Fact]
        public void CustomPackageTakesInstallersUploadedThroughPutFile()
        {
            int v7 = Site.EnsureServers().v7;
            string name = "pkgc-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Each value is the temp-folder name that PutFile reports, and the installer fields
            // below post exactly these names.
            string[] uploads = { PutFile("agent32.msi", "msi-32"), PutFile("agent64.msi", "msi-64"), PutFile("agent.dmg", "dmg") };
            try
            {
                // Product 2 is the one the saved list shows as Custom Deployment Package; passing
                // it here runs the product post-back before Save.
                Site site = NewPackage(v7, "2");
                // The licence and certificate are simply whatever the page put first in their
                // drop-downs.
                site.PostBack("", Save(name, v7, "127.0.0.1", "2", "ddlEditPackageLicense", Option(site.Page, "ddlEditPackageLicense"),
                    "ddlEditPackageCert", Option(site.Page, "ddlEditPackageCert"), "upEditPackageWindows32Installer", uploads[0],
                    "upEditPackageWindows64Installer", uploads[1], "upEditPackageMacInstaller", uploads[2]));
                string dir = PackageDir(Convert.ToInt64(Package(name)["ID"]));
                // Each upload ends up under a fixed name (solveren32.msi, solveren64.msi,
                // solveren.dmg), whatever name it was uploaded with.
                Assert.Equal(new[] { "msi-32", "msi-64", "dmg" },
                    new[] { "solveren32.msi", "solveren64.msi", "solveren.dmg" }.Select(f => File.ReadAllText(Path.Combine(dir, f))));
                Assert.Contains("<td>Custom Deployment Package</td>", site.Page);
                // None of the temp files is left after the save, so saving takes them out of the
                // temp folder.
                Assert.DoesNotContain(uploads, u => File.Exists(Path.Combine(Path.GetTempPath(), u)));
            }
            finally
            {
                Drop(name);
                // File.Delete does nothing for a file that is already gone, so this line matters
                // only when the save left the uploads behind.
                foreach (string u in uploads) File.Delete(Path.Combine(Path.GetTempPath(), u));
            }
        }

        // an installer field naming a file outside the temp folder (through "..") takes nothing from there
        [Fact]
        public void CustomPackageTakesInstallersFromTheTempFolderOnly()
        {
            int v7 = Site.EnsureServers().v7;
            string name = "pkgt-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string outside = Path.Combine(SiteDir, name + ".msi");
            File.WriteAllText(outside, "msi");
            try
            {
                Site site = NewPackage(v7, "2");
                site.PostBack("", Save(name, v7, "127.0.0.1", "2", "ddlEditPackageLicense", Option(site.Page, "ddlEditPackageLicense"),
                    "ddlEditPackageCert", Option(site.Page, "ddlEditPackageCert"), "upEditPackageWindows32Installer", "../../../../.." + outside));
                // The package gets no 32-bit installer and the outside file is still there, so
                // nothing was copied from it or moved out of it.
                Assert.False(File.Exists(Path.Combine(PackageDir(Convert.ToInt64(Package(name)["ID"])), "solveren32.msi")));
                Assert.True(File.Exists(outside));
            }
            finally
            {
                Drop(name);
                File.Delete(outside);
            }
        }

        // the operator, allowed to edit packages and given one package to edit, neither loads, saves nor deletes another by its id
        [Fact]
        public void SecondAdministratorReachesOnlyPackagesHeMayEditOrDelete()
        {
            int v7 = Site.EnsureServers().v7;
            string shared = "pkgo-" + Guid.NewGuid().ToString("N").Substring(0, 8), other = "pkgm-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            foreach (string n in new[] { shared, other })
                ADOGateway.Execute("INSERT INTO solveren.DeploymentPackages (Name, ERAServerID, Product, AdminID, CertPassphrase) VALUES ('" + n + "', " + v7 + ", 1, 101, 'pass-" + n + "')");
            string sharedId = Package(shared)["ID"].ToString(), otherId = Package(other)["ID"].ToString();
            // Only the shared package is given to role 3, with permission 1, the value the sharing
            // test records for an edit share.
            ADOGateway.Execute("INSERT INTO solveren.DeploymentPermissions (DeploymentID, Type, RoleUserID, Permission) VALUES (" + sharedId + ", 1, 3, 1)");
            // Both funcAccess rows of admin group 3 are removed for this test and put back in
            // finally, so the operator's access here depends only on the share.
            ADOGateway.Execute("DELETE FROM dbo.funcAccess WHERE id IN (1380403, 1380404) AND adminGroupId = 3");
            try
            {
                var site = new Site(22222);
                site.Get("DeploymentPackage.aspx");
                site.PostBack("", F("loadProperties", "", "selectedRows", sharedId));
                // Edit is pressed for the other package while the shared one is the loaded row;
                // the page must not reveal the other package's passphrase.
                site.PostBack("", F("actionBarEdit", "Edit", "selectedRows", otherId));
                Assert.DoesNotContain("pass-" + other, site.Page);
                site.PostBack("", F("actionBarEdit", "Edit", "selectedRows", sharedId));
                Assert.Contains("value=\"pass-" + shared + "\"", site.Page);
                // This save names the other package only through the hidden current-ID field and
                // tries to set its passphrase to pass-2.
                site.PostBack("", Save(other, v7, "127.0.0.1", "1", "tbEditPackageCertPassphrase", "pass-2", "hfEditPackageCurrentID", otherId));
                site.Get("DeploymentPackage.aspx");
                site.PostBack("", F("actionBarDeleteSubmit", "Delete", "selectedRows", otherId));
                // The null-conditional turns a deleted package into null, so this one assert
                // catches a changed passphrase and a deletion alike.
                Assert.Equal("pass-" + other, Package(other)?["CertPassphrase"]);
            }
            finally
            {
                ADOGateway.Execute("INSERT INTO dbo.funcAccess (id, adminGroupId) VALUES (1380403, 3), (1380404, 3)");
                Drop(shared);
                Drop(other);
            }
        }

        // the master shares a package with the operators' admin group (edit) or the operator himself (execute)
        [Theory]
        [InlineData("Roles", "Operators", true, "True", "3")]
        [InlineData("Users", "operator", false, "False", "102")]
        public void SharedPackageIsSeenBySecondAdministratorAccordingly(string grid, string who, bool allowEdit, string type, string roleUserId)
        {
            int v7 = Site.EnsureServers().v7;
            string name = "pkgs-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ADOGateway.Execute("INSERT INTO solveren.DeploymentPackages (Name, ERAServerID, Product, AdminID) VALUES ('" + name + "', " + v7 + ", 1, 101)");
            string id = Package(name)["ID"].ToString();
            // the seed denies the operators editing packages (funcAccess 1380403): lifted here so that the share decides
            ADOGateway.Execute("DELETE FROM dbo.funcAccess WHERE id = 1380403 AND adminGroupId = 3");
            try
            {
                var operatorSite = new Site(22222);
                // Before any share, the operator's list must not show the package.
                Assert.DoesNotContain("<td>" + name + "</td>", operatorSite.Get("DeploymentPackage.aspx"));

                var site = new Site();
                site.Get("DeploymentPackage.aspx");
                site.PostBack("", F("loadProperties", "", "selectedRows", id));
                site.PostBack("", F("actionBarShare", "Share", "selectedRows", id));
                // The permission manager's fields share a prefix ending in $; it is read from the
                // save button's name and used to build the other field names.
                string manager = Regex.Match(site.Page, "name=\"([^\"]*\\$)permissionManagerSaveButton\"").Groups[1].Value;
                // Takes the name of the checkbox in the grid row whose next cell holds the role or
                // user name; posting that name as on selects the row.
                string selector = Regex.Match(site.Page, "name=\"([^\"]+)\" /></td><td>" + who + "</td>").Groups[1].Value;
                // The add button is named after the grid without its final s: Roles gives
                // permissionManagerAddRole, and Users gives permissionManagerAddUser.
                var add = F(manager + "permissionManagerAdd" + grid.TrimEnd('s'), "Add", selector, "on", "selectedRows", id);
                if (allowEdit) add[manager + "permissionManagerAllowEdit"] = "on";
                site.PostBack("", add);
                Assert.Contains("<td>" + who + "</td><td>" + (allowEdit ? "Execute, Edit" : "Execute") + "</td>", site.Page);
                site.PostBack("", F(manager + "permissionManagerSaveButton", "Save", "selectedRows", id));
                // The role case must read True 3 1 and the user case False 102 0. So Type is True
                // for a role and False for a user, RoleUserID is the group or admin, and
                // Permission is 1 only for an edit share.
                Assert.Equal(type + " " + roleUserId + " " + (allowEdit ? 1 : 0),
                    ADOGateway.ExecuteScalarString("SELECT Type || ' ' || RoleUserID || ' ' || Permission FROM solveren.DeploymentPermissions WHERE DeploymentID = " + id));

                // the operator now lists the package; Edit only with the edit permission, Share and Delete never (not his)
                Assert.Contains("<td>" + name + "</td>", operatorSite.Get("DeploymentPackage.aspx"));
                operatorSite.PostBack("", F("loadProperties", "", "selectedRows", id));
                // The Edit button must be present exactly when the share allows editing.
                Assert.Equal(allowEdit, operatorSite.Page.Contains("name=\"actionBarEdit\""));
                Assert.DoesNotContain("name=\"actionBarShare\"", operatorSite.Page);
                Assert.DoesNotContain("name=\"actionBarDelete\"", operatorSite.Page);
            }
            finally
            {
                ADOGateway.Execute("INSERT INTO dbo.funcAccess (id, adminGroupId) VALUES (1380403, 3)");
                Drop(name);
            }
        }

        [Fact]
        public void OptionsShowStateAndSaveSettingsIntoPluginWebConfig()
        {
            string config = Path.Combine(Www, "SOLVEREN", "web.config");
            // The file's text is kept so Restore can write it back and wait for the site to take
            // it up again.
            string before = File.ReadAllText(config);
            try
            {
                var site = new Site();
                string page = site.Get("PluginOptions.aspx");
                Assert.Contains("<span id=\"actionBarVersion\">" + ADOGateway.ExecuteScalarString("SELECT max(version) FROM dbo.partnerapp WHERE ref = 'SOLVEREN'") + "</span>", page);
                // the version that the maker's update server (its stand-in, stubs/Updates) publishes
                string published = File.ReadAllText(Path.Combine(Site.Root, "stubs", "Updates", "version")).Split(':')[1];
                Assert.Contains("<span id=\"actionBarCurrentVersion\">Latest public version (" + published + ") is available!</span>", page);
                Assert.Contains("SOLVEREN Plug-in service is registered.", page);
                Assert.Contains("SOLVEREN deployment scripts are registered.", page);

                // A post-back from the clean-up field marks the options as changed, after which
                // the page must offer Save.
                site.PostBack("optionCleanup", F("optionDebugMode", "1", "optionCleanup", "90"));
                Assert.Contains("name=\"actionBarSave\"", site.Page);
                site.PostBack("", F("actionBarSave", "Save", "optionDebugMode", "1", "optionCleanup", "90"));
                Assert.Contains("Changes saved successfully", site.Page);
                string saved = File.ReadAllText(config);
                // The saved web.config must hold both keys with the posted values.
                Assert.Matches("key=\"SOLVERENDebugMode\" value=\"1\"", saved);
                Assert.Matches("key=\"SOLVERENCleanupData\" value=\"90\"", saved);
                // the application restarts and takes the settings up
                Assert.Contains("<option selected=\"selected\" value=\"1\">", Options("90"));
            }
            finally
            {
                Restore(config, before);
            }
        }

        // the options page once the site has taken up the clean-up days of the plug-in's web.config: it restarts for a change
        // (a request that meets the old application being unloaded gets no answer here: none is sent for some seconds)
        static string Options(string days)
        {
            System.Threading.Thread.Sleep(6000);
            string page = "";
            // After the pause, up to 60 attempts are made, each followed by a half-second sleep
            // (about 30 s on top of the 6 s), until the clean-up drop-down shows days as selected.
            // The last page is returned even if that never happens, so the caller's assert
            // decides.
            for (int i = 0; i < 60 && !page.Contains("<option selected=\"selected\" value=\"" + days + "\">"); i++, System.Threading.Thread.Sleep(500))
                page = new Site().Get("PluginOptions.aspx");
            return page;
        }

        static void Restore(string config, string before)
        {
            // An unchanged file needs neither a write nor a wait for a restart.
            if (File.ReadAllText(config) == before) return;
            File.WriteAllText(config, before);
            // The wait looks for the clean-up days found in the old text (value="30" gives 30), so
            // it returns once the restored settings are live.
            Options(Regex.Match(before, "SOLVERENCleanupData\" value=\"(\\d+)").Groups[1].Value);
        }

        [Fact]
        public void RepairPutsBackServiceAndDeploymentScripts()
        {
            // With the approvals of the three scripts and the assignment of 1380000001 removed,
            // the page must report both the service and the deployment scripts as not registered.
            ADOGateway.Execute("DELETE FROM dbo.scriptApproval WHERE ScriptId IN (1380000001, 1380000002, 1380000003)");
            ADOGateway.Execute("DELETE FROM dbo.scriptAssignment WHERE scriptId = 1380000001");
            try
            {
                var site = new Site();
                Assert.Contains("SOLVEREN Plug-in service is not registered.", site.Get("PluginOptions.aspx"));
                Assert.Contains("SOLVEREN deployment scripts are not registered.", site.Page);
                site.PostBack("", F("optionRepairService", "Repair Service", "optionDebugMode", "0", "optionCleanup", "30"));
                // The three-table join gives a row only if script 1380000001 again has its
                // assignment (execPeriod 60), a done action pointing at the refresh handler, and
                // an approval.
                Assert.Equal("60 /SOLVEREN/services/SVC_RefreshData.ashx", ADOGateway.ExecuteScalarString("SELECT a.execPeriod || ' ' || d.localWebPage "
                    + "FROM dbo.scriptAssignment a, dbo.scriptDoneAction d, dbo.scriptApproval p WHERE a.scriptId = 1380000001 AND d.scriptId = a.scriptId AND p.ScriptId = a.scriptId"));
                site.PostBack("", F("optionRepairDeploymentScripts", "Repair Scripts", "optionDebugMode", "0", "optionCleanup", "30"));
                Assert.Contains("alert('Repairing deployment scripts.", site.Page);
                // Repairing the scripts must approve 1380000002 and 1380000003 again.
                Assert.Equal("2", ADOGateway.ExecuteScalarString("SELECT count(*) FROM dbo.scriptApproval WHERE ScriptId IN (1380000002, 1380000003)"));
            }
            finally
            {
                // The repair functions are called directly, so the scripts are back even if a
                // post-back above failed.
                ADOGateway.Execute("SELECT * FROM solveren.spRepairServices()");
                ADOGateway.Execute("SELECT * FROM solveren.spRepairDeploymentScripts()");
            }
        }

        [Fact]
        public void ResetMatchesOfPartitionOneClearsAll()
        {
            Site.EnsureServers();
            try
            {
                // The table must hold match rows before the reset; otherwise an empty table
                // afterwards would prove nothing.
                Assert.NotEqual("0", ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.ClientMetaData"));
                var site = new Site();
                site.Get("PluginOptions.aspx");
                site.PostBack("", F("resetMatchesSubmit", "Reset", "optionDebugMode", "0", "optionCleanup", "30"));
                // A reset from the default Site must empty the table for every partition and write
                // one audit entry for all clients.
                Assert.Equal("0", ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.ClientMetaData"));
                Assert.NotNull(ADOGateway.ExecuteScalarString("SELECT Action FROM solveren.AuditLog WHERE Action = 'Client Match Data Reset for ALL CLIENTS.'"));
            }
            finally
            {
                Site.Refresh();
            }
        }

        // an administrator of another partition resets only his partition's agents and cannot change the settings
        [Fact]
        public void OtherPartitionResetsItsAgentsOnlyAndCannotSaveSettings()
        {
            Site.EnsureServers();
            string config = Path.Combine(Www, "SOLVEREN", "web.config");
            string before = File.ReadAllText(config);
            // Adds session 13013 for admin 101 in admin group 2, partition 2 and scope 2, which
            // new Site(13013) uses below. The agent and its match row put exactly one
            // ClientMetaData row in partition 2.
            ADOGateway.Execute("INSERT INTO dbo.appSession (appSessionId, adminId, adminGroupId, partitionId, adminScopeId) VALUES (13013, 101, 2, 2, 2)");
            ADOGateway.Execute("INSERT INTO dbo.machNameTab (agentGuid, machName, partitionId, machGroupGuid) VALUES (100000000000013013, 'p2-agent', 2, 200000000000000001)");
            ADOGateway.Execute("INSERT INTO solveren.ClientMetaData (agentGuid, ClientID, ERAServerID) VALUES (100000000000013013, '-1', 1)");
            try
            {
                string count = ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.ClientMetaData");
                var site = new Site(13013);
                // The debug-mode select must be disabled for this administrator; the pattern
                // accepts either the disabled attribute or the aspNetDisabled class.
                Assert.Matches("<select name=\"optionDebugMode\"[^>]*(disabled|aspNetDisabled)", site.Get("PluginOptions.aspx"));
                site.PostBack("", F("resetMatchesSubmit", "Reset"));
                // Exactly one row must go, and the next assert shows it is the partition 2
                // agent's, so the rows of other partitions survive.
                Assert.Equal(int.Parse(count) - 1, int.Parse(ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.ClientMetaData")));
                Assert.Null(ADOGateway.ExecuteScalarString("SELECT agentGuid FROM solveren.ClientMetaData WHERE agentGuid = 100000000000013013"));

                site.PostBack("optionDebugMode", F("optionDebugMode", "1", "optionCleanup", "7"));
                site.PostBack("", F("actionBarSave", "Save", "optionDebugMode", "1", "optionCleanup", "7"));
                // Even after a changed-field post-back and Save, no success message may appear,
                // and web.config must be identical to its text from before.
                Assert.DoesNotContain("Changes saved successfully", site.Page);
                Assert.Equal(before, File.ReadAllText(config));
            }
            finally
            {
                // Restore writes only if the file did change; the inserted rows are then removed
                // in the order match data, agent, session.
                Restore(config, before);
                ADOGateway.Execute("DELETE FROM solveren.ClientMetaData WHERE agentGuid = 100000000000013013");
                ADOGateway.Execute("DELETE FROM dbo.machNameTab WHERE agentGuid = 100000000000013013");
                ADOGateway.Execute("DELETE FROM dbo.appSession WHERE appSessionId = 13013");
            }
        }

        [Fact]
        public void FeedbackGoesToEStatsWithOnePluginKey()
        {
            // The log path is the value of the EStatsLog key in the site's own web.config.
            string log = Regex.Match(File.ReadAllText(Path.Combine(Www, "web.config")), "key=\"EStatsLog\" value=\"([^\"]+)\"").Groups[1].Value;
            // Removing the stored plug-in key makes the first message create one, which the
            // asserts then find exactly once.
            ADOGateway.Execute("DELETE FROM solveren.PluginOptions WHERE [Option] = 'optionPluginKey'");
            var site = new Site();
            site.Get("Scan.aspx");
            var lines = new List<string>();
            foreach (string category in new[] { "feature", "other" })
            {
                // The line count is taken before each send (0 while the log does not exist), so
                // only the lines this send added are collected.
                int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
                site.PostBack("", F("feedbackForm$feedbackFormSendButton", "Send", "feedbackForm$feedbackCategory", category,
                    "feedbackForm$feedbackSubject", "Subject " + category, "feedbackForm$feedbackMessage", "Message " + category,
                    "feedbackForm$feedbackContactName", "Ann Example", "feedbackForm$feedbackContactNumber", "555-0100",
                    "feedbackForm$feedbackContactEmail", "ann@example.test"));
                lines.AddRange(File.ReadAllLines(log).Skip(before));
            }
            // Two sends must give two lines, one log line per message.
            Assert.Equal(2, lines.Count);
            // the key is made once, stored, and sent with every message
            string key = ADOGateway.ExecuteScalarString("SELECT [Value] FROM solveren.PluginOptions WHERE [Option] = 'optionPluginKey'");
            Assert.Equal("1", ADOGateway.ExecuteScalarString("SELECT count(*) FROM solveren.PluginOptions WHERE [Option] = 'optionPluginKey'"));
            Assert.All(lines, l => Assert.Contains("\"key\":\"" + key + "\"", l));
            // lines[0] is the feature message: it carries the installation name and goes out as
            // Type Request with its text, subject and contact fields, while the other category
            // goes out as Issue.
            Assert.Contains("\"Installation_name\":\"" + ADOGateway.ExecuteScalarString("SELECT servername FROM dbo.siteParams") + "\"", lines[0]);
            Assert.Contains("\"messages\":[{\"Type\":\"Request\",\"Text\":\"Message feature\",\"Subject\":\"Subject feature\",\"ContactName\":\"Ann Example\",\"ContactNumber\":\"555-0100\",\"ContactEmail\":\"ann@example.test\"}]", lines[0]);
            Assert.Contains("\"Type\":\"Issue\"", lines[1]);
            // The audit entry for the second message records its subject and text.
            Assert.NotNull(ADOGateway.ExecuteScalarString("SELECT Action FROM solveren.AuditLog WHERE Action = 'Feedback Sent: Subject - Subject other Message - Message other'"));
        }

        [Fact]
        public void UploadsLandInTempFolderAndConfigurations()
        {
            string name = PutFile("policy.dat", "policy-bytes");
            string temp = Path.Combine(Path.GetTempPath(), name);
            try
            {
                // For example, policy.dat.12345678901 fits this pattern.
                Assert.Matches("^policy\\.dat\\.\\d{11,14}$", name);
                Assert.Equal("policy-bytes", File.ReadAllText(temp));
            }
            finally
            {
                File.Delete(temp);
            }

            var site = new Site();
            site.Get("ConfigurationUploader.aspx");
            // Pressing Upload without a file must give the error message.
            site.PostBack("", F("uploaderButton", "Upload"));
            Assert.Contains("You must choose a configuration file to upload!", site.Page);
            // a file that is not a configuration (.xml, .dat) is not stored
            Assert.Contains("You must choose a configuration file to upload!", Upload(site, "uploaderFile", "config.aspx", "<config/>", "uploaderButton"));
            string page = Upload(site, "uploaderFile", "config.xml", "<config/>", "uploaderButton");
            Assert.Contains("Successfully uploaded configuration.", page);
            // The stored name is digits, an underscore and the uploaded name, such as
            // 12345_config.xml; the file is expected in the plug-in's configurations folder.
            string stored = Regex.Match(page, "<span id=\"uploaderFileName\">(\\d+_config\\.xml)</span>").Groups[1].Value;
            string path = Path.Combine(Www, "SOLVEREN", "configurations", stored);
            try
            {
                Assert.Equal("<config/>", File.ReadAllText(path));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
