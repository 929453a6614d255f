/*
 * Builds and removes deployment packages on disk, one directory per package ID under the web app's
 * ManagedFiles shared folder. createPackageDirectory must run before the other writers: they write
 * into that directory, and File.WriteAllText throws when it is missing. exportAgentCertificates
 * connects through eraServer and writes two Base64 certificate files, writeConfigFile writes
 * config.ini from the package's database row, and prepareSOLVERENFiles copies two installer files
 * from the hidden folder. deleteDeploymentPackage removes the package's rows first, then its
 * directory.
 */
using System;
using System.Web;
using System.Data;
using System.IO;
using Kaseya.DataAccess.ADO;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class Deployment
    {
        /// <summary>
        /// Returns false for IDs of 0 or less without touching the disk, and true when the
        /// directory was created or already existed. A creation error is logged and rethrown.
        /// </summary>
        public static bool createPackageDirectory(long packageId)
        {
            // For ID 42 this ends in ...\Deployment\Packages\42.
            string dir = HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSASharedFiles\\SOLVEREN\\Deployment\\Packages\\" + packageId.ToString();

            if (packageId > 0)
            {
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Plugin.writeLog(ex.Message, true);
                        throw ex;
                    }
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true for a version 5 server without writing files. For 6 or 7 it returns true
        /// only if both certificates are non-blank and both files exist afterwards. The using block
        /// disposes the connection on every path, which frees the static G2 connection. Constructor
        /// errors, such as an unknown server or an already live connection, are logged and
        /// rethrown.
        /// </summary>
        public static bool exportAgentCertificates(long packageId, string ERAServerID, string peerCertUuid, string caCertUuid)
        {
            string dir = HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSASharedFiles\\SOLVEREN\\Deployment\\Packages\\" + packageId.ToString();

            string peerCertB64 = "";
            string caCertB64 = "";

                try
                {
                    using (Classes.eraServer eraServer = new Classes.eraServer(ERAServerID))
                    {
                        if (eraServer.Version == "6" || eraServer.Version == "7")
                        {
                            peerCertB64 = EraApiWrapper.G2_Server.Deployment.exportPeerCertificate(peerCertUuid);
                            caCertB64 = EraApiWrapper.G2_Server.Deployment.exportCAPublicKey(caCertUuid);

                            if (!String.IsNullOrWhiteSpace(peerCertB64) && !String.IsNullOrWhiteSpace(caCertB64))
                            {
                                File.WriteAllText(dir + "\\era.peer.pfx.b64", peerCertB64);
                                File.WriteAllText(dir + "\\era.ca.der.b64", caCertB64);
                                // check that files were created
                                if (File.Exists(dir + "\\era.peer.pfx.b64") && File.Exists(dir + "\\era.ca.der.b64"))
                                {
                                    return true;
                                }
                                else
                                {
                                    Plugin.writeLog("Failed to create certs during package creation. Files don't exist.");
                                    return false;
                                }
                            }
                            else
                            {
                                Plugin.writeLog("Failed to create certs during package creation. Cert data was empty.");
                                return false;
                            }
                        }

                        // era 5 agent doesn't need certs
                        return true;
                    }
                }
                catch (Exception ex) {
                    Plugin.writeLog(ex.Message);
                    throw ex;
                }
        }

        public static bool writeConfigFile(long packageId)
        {
            // The join takes the version and default address from the ERA server row.
            DataTable package = Kaseya.DataAccess.ADO.ADOGateway.InvokeSimpleQuery("SELECT a.Product, a.CertPassphrase, a.EAVUser, a.EAVPass, a.[Language], a.ERAServerAddress, a.ERAAgentPort, b.Version, b.Address FROM solveren.DeploymentPackages a JOIN solveren.ERAServer b ON a.ERAServerID = b.ID WHERE a.ID = " + packageId);

            // Needs exactly one row; otherwise it logs and returns false.
            if (package != null && package.Rows.Count == 1)
            {
                string configFilePath = HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSASharedFiles\\SOLVEREN\\Deployment\\Packages\\" + packageId.ToString() + "\\config.ini";

                // get variables
                string v_version = package.Rows[0]["Version"].ToString();
                string v_product = package.Rows[0]["Product"].ToString();
                string v_pp = package.Rows[0]["CertPassphrase"].ToString();
                string v_server = package.Rows[0]["Address"].ToString();
                // A non-blank package-level ERAServerAddress overrides the server's own Address.
                if (!String.IsNullOrWhiteSpace(package.Rows[0]["ERAServerAddress"].ToString())) { v_server = package.Rows[0]["ERAServerAddress"].ToString(); }
                string v_eavuser = package.Rows[0]["EAVUser"].ToString();
                string v_eavpass = package.Rows[0]["EAVPass"].ToString();
                string v_language = package.Rows[0]["Language"].ToString();
                string v_port = package.Rows[0]["ERAAgentPort"].ToString();
       
                // construct config.ini file contents
                string contents = "";
                // Builds an INI-style text: a [deployment] header, then key=value lines joined by
                // CRLF, with no trailing newline. Values are written exactly as read from the row.
                contents += "[deployment]";
                contents += "\r\nversion=" + v_version;
                contents += "\r\nproduct=" + v_product;
                contents += "\r\npp=" + v_pp;
                contents += "\r\naddress=" + v_server;
                contents += "\r\nport=" + v_port;
                contents += "\r\neavuser=" + v_eavuser;
                contents += "\r\neavpass=" + v_eavpass;
                contents += "\r\nlanguage=" + v_language;

                // Overwrites any existing config.ini.
                File.WriteAllText(configFilePath, contents);

                // check that file was created
                if (File.Exists(configFilePath))
                {
                    return true;
                }
                else 
                {
                    Plugin.writeLog("Failed to create config.ini. Files don't exist.");
                    return false; 
                }
            }
            else 
            {
                Plugin.writeLog("Unable to find package data in database while creating config.ini file!");
                return false;
            }
        }

        /// <summary>
        /// Returns true only if both files exist in the package directory after copying. Errors
        /// from the deletes are swallowed, but copy errors, such as a missing source file or
        /// package directory, propagate.
        /// </summary>
        public static bool prepareSOLVERENFiles(long packageId)
        {            
            // directories
            string sourceDir = HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSAHiddenFiles\\SOLVEREN\\";
            string destDir = HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSASharedFiles\\SOLVEREN\\Deployment\\Packages\\" + packageId.ToString() + "\\";

            // filenames
            string install_cmd = "SOLVERENProductInstaller.exe";
            string install_sh = "solveren_install.sh";

            // delete old files first because they could still be locked by maintenance.
            try
            {
                // File.Delete does not throw when the file is simply absent.
                File.Delete(destDir + install_cmd);
                File.Delete(destDir + install_sh);
            }
            catch { }

            // copy files
            File.Copy(sourceDir + install_cmd, destDir + install_cmd, true);
            File.Copy(sourceDir + install_sh, destDir + install_sh, true);

            if (File.Exists(destDir + install_cmd) && File.Exists(destDir + install_sh))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Database errors throw before any file is touched. A failure to delete the directory, for
        /// example because it does not exist, is only logged.
        /// </summary>
        public static void deleteDeploymentPackage(long packageId)
        {
            string packageDir = HttpRuntime.AppDomainAppPath + "\\ManagedFiles\\VSASharedFiles\\SOLVEREN\\Deployment\\Packages\\" + packageId.ToString();

            // drop data
            ADOGateway.Execute("DELETE FROM solveren.deploymentPackages WHERE ID = " + packageId.ToString());
            ADOGateway.Execute("DELETE FROM solveren.deploymentPermissions WHERE DeploymentID = " + packageId.ToString());

            // then delete files so that later when
            // we check its existance we don't get confused
            try
            {
                // Recursive, so all package files go with the directory.
                Directory.Delete(packageDir, true);
            }
            catch (Exception ex)
            {
                Plugin.writeLog("Error while deleting deployment package directory "+ex.Message);
            }
        }
    }
}
