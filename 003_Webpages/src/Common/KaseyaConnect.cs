/*
 * Produces the HTML for an agent status icon from a DataRow that holds online, currentLogin and
 * agentGuid. Every case emits the same span wrapper, whose click hides the dashboard and launches
 * the client app for the agent's GUID, plus an img wired to the page-side enterIcon and exitIcon
 * handlers; only the image file differs.
 */
using System;
using System.Web;
using System.Data;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Common
{
    public class KaseyaConnect
    {
        public static string getIcon(DataRow agentData)
        {
            String rtn = "";

            // Compared as text. "1" and "2" also check whether someone is logged in: for example,
            // online "1" with an empty currentLogin gives go.gif, while a non-empty login gives
            // go_login.gif. Unmatched values fall to stop_checkin.gif.
            switch (agentData["online"].ToString())
            {
                case "0": // offline
                    {
                        rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                        rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/stop_offline.gif' />";
                        rtn += "</span>";
                        break;
                    }
                case "1": // user online && online
                    {
                        if (agentData["currentLogin"].ToString().Length > 0)
                        {
                            rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                            rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/go_login.gif' />";
                            rtn += "</span>";
                        }
                        else
                        {
                            rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                            rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/go.gif'>";
                            rtn += "</span>";
                        }
                        break;
                    }
                case "2": // user online && idle
                    {
                        if (agentData["currentLogin"].ToString().Length > 0)
                        {
                            rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                            rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/go_login_idle.gif' />";
                            rtn += "</span>";
                        }
                        else
                        {
                            // With no user logged in, status "2" shows the same go.gif as status
                            // "1".
                            rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                            rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/go.gif' />";
                            rtn += "</span>";
                        }
                        break;
                    }
                case "198":     // suspended
                    {
                        rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                        rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/SymbolStop2.png' />";
                        rtn += "</span>";
                        break;
                    }
                default:   // unknown - either user down or online&no alarm
                    {
                        rtn += "<span onmouseout='exitIcon();' onclick='hideAgentDash(); parent.Kaseya.web.widgets.form.field.KStatus.launchClientApp(event, \"" + agentData["agentGuid"].ToString() + "\");' style='white-space:nowrap'>";
                        rtn += "<img onmouseover='enterIcon(\"" + agentData["agentGuid"].ToString() + "\", this)' onmouseout='exitIcon()' onclick='hideAgentDash();' src='/vsaPres/App_Themes/0/images/SIZE16/General/stop_checkin.gif' />";
                        rtn += "</span>";
                        break;
                    }
            }

            return rtn;
        }
    }
}
