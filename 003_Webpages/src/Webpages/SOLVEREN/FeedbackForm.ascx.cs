/*
 * Collects a feedback form and sends it as one EStats message. On click, the category dropdown
 * picks a message type and the text boxes fill one message. An environment key is read from
 * solveren.PluginOptions; if that read throws or returns empty, a key from GetKey is inserted
 * there instead. The server name from dbo.siteParams is then read, and the message is sent and
 * audited only when that name is non-empty. Any exception is written to the plugin log rather than
 * propagated.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SOLVEREN.Plugins.KaseyaVSA.v2.Common;
using Kaseya.DataAccess.ADO;
using Kaseya.Model.Session;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN
{
    public class FeedbackForm : System.Web.UI.UserControl
    {
        protected System.Web.UI.UpdatePanel UpdatePanel1;
        protected System.Web.UI.WebControls.TextBox feedbackSubject;
        protected System.Web.UI.WebControls.DropDownList feedbackCategory;
        protected System.Web.UI.WebControls.TextBox feedbackMessage;
        protected System.Web.UI.WebControls.Label feedbackContactNameLabel;
        protected System.Web.UI.WebControls.TextBox feedbackContactName;
        protected System.Web.UI.WebControls.Label feedbackContactNumberLabel;
        protected System.Web.UI.WebControls.TextBox feedbackContactNumber;
        protected System.Web.UI.WebControls.Label feedbackContactEmailLabel;
        protected System.Web.UI.WebControls.TextBox feedbackContactEmail;
        protected System.Web.UI.WebControls.Button feedbackFormSendButton;

        /// <summary>
        /// Fetched when the control instance is constructed; only its AdminId is used, to tag the
        /// audit entry.
        /// </summary>
        private AppSession appSession = ADOGateway.getAppSession();
        protected void Page_Load(object sender, EventArgs e)
        {

        }

        protected void feedbackFormSendButton_Click(object sender, EventArgs e)
        {
            try
            {
                EStats serverStats = new EStats(-1, -1, -1);
                EStats.Message.Message_Type solveren_Message_Type;

                string installationName = "kaseya"; //by default
                string sql = null;
                string key = "";

                // An empty or unknown selection falls back to Feedback, the same as "feedback";
                // "feature" becomes Request and "other" becomes Issue.
                switch (this.feedbackCategory.SelectedValue)
                {
                    case "feedback":
                        solveren_Message_Type = EStats.Message.Message_Type.Feedback;
                        break;
                    case "feature":
                        solveren_Message_Type = EStats.Message.Message_Type.Request;
                        break;
                    case "other":
                        solveren_Message_Type = EStats.Message.Message_Type.Issue;
                        break;
                    default:
                        solveren_Message_Type = EStats.Message.Message_Type.Feedback;
                        break;
                }

                // This local shares its name with the message TextBox field, so the box is reached
                // through this.feedbackMessage.
                EStats.Message feedbackMessage = new EStats.Message(
                    solveren_Message_Type,
                    this.feedbackMessage.Text,
                    this.feedbackSubject.Text,
                    this.feedbackContactName.Text,
                    this.feedbackContactNumber.Text,
                    this.feedbackContactEmail.Text
                );
                
                //Retrieve Environment Key
                sql = "SELECT TOP 1 [Value] FROM solveren.PluginOptions WHERE [Option] = 'optionPluginKey'";
                
                // If the read throws, the catch inserts a key generated for installationName, and
                // the empty check below still applies to that key.
                try
                {
                    key = ADOGateway.ExecuteScalarString(sql);
                }
                catch
                {
                    //should write the key again to the database
                    key = serverStats.GetKey(installationName);
                    
                    // Single quotes are doubled so the key stays inside the SQL string literal,
                    // and a null key is stored as an empty value.
                    sql = "INSERT INTO solveren.PluginOptions ([Option],[Value]) VALUES ('optionPluginKey','" + (key ?? "").Replace("'", "''") + "')";
                    ADOGateway.Execute(sql);
                    
                }

                //if the key is empty or null, save a new key
                if (String.IsNullOrEmpty(key))
                {
                    // Reached when the row is absent or holds an empty value, so a key is
                    // generated and written before sending.
                    key = serverStats.GetKey(installationName);
                    
                    sql = "INSERT INTO solveren.PluginOptions ([Option],[Value]) VALUES ('optionPluginKey','" + (key ?? "").Replace("'", "''") + "')"; 
                    ADOGateway.Execute(sql);
                }

                //Retrieve Environment Name
                sql = "SELECT TOP 1 servername from dbo.siteParams";
                // If this query throws, the outer catch logs the error and the text boxes keep
                // their contents.
                string instanceName = ADOGateway.ExecuteScalarString(sql);

                
                //send
                if (!String.IsNullOrEmpty(instanceName))
                {
                    // Without a server name nothing is sent or audited, but the subject and
                    // message boxes are still cleared below.
                    serverStats.Installation_name = instanceName;
                    serverStats.Send(key, new EStats.Message[] { feedbackMessage });

                    //write log
                    Plugin.writeAuditLog(this.appSession.AdminId.ToString(), "Feedback Sent: Subject - " + this.feedbackSubject.Text + " Message - " + this.feedbackMessage.Text);
                }
                
                //clear the text boxes no matter what
                this.feedbackSubject.Text = "";
                // Only subject and message are reset; the category and contact fields keep what
                // was entered.
                this.feedbackMessage.Text = "";

                

            }
            catch (Exception ex)
            {
                // Only the exception text is recorded, and no error is shown to the user.
                Plugin.writeLog(ex.Message, true);
            }
        }
    }
}
