/*
 * Refreshes the plugin's data on every request and, for requests arriving between 01:01 and 01:05
 * server local time, also submits statistics.
 */
using System;
using System.Web;

using SOLVEREN.Plugins.KaseyaVSA.v2.Common;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.services
{
    public class SVC_RefreshData : System.Web.IHttpHandler
    {

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/plain";

            Plugin.refreshData(false);

            //Send stats once per day
            if (DateTime.Now.Hour == 1)
            {
                // Statistics go out once for each request that lands in this five-minute window,
                // and not at all on a day when no request does.
                if (DateTime.Now.Minute >= 1 && DateTime.Now.Minute <= 5)
                {
                    Plugin.writeLog("Submitting Statistics.", false);
                    Plugin.sendStats();
                }
            }
        }

        public bool IsReusable
        {
            get
            {
                return false;
            }
        }
    }
}
