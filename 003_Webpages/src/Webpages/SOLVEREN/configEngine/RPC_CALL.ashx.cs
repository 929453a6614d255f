/*
 * Passes the raw request body to the config editor's RPCRequest and writes the reply back with a
 * JSON content type. It needs "pe_serverID" in session; without it the reply is a plain error
 * string. The connection check and the RPC call sit inside one static lock, so only one runs at a
 * time in the application domain. If the call throws, its message is sent in place of the reply.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Text;
using System.IO;

using static SOLVEREN.Plugins.KaseyaVSA.v2.Common.Classes;

using EraApiWrapper;

namespace SOLVEREN.Plugins.KaseyaVSA.v2.Webpages.SOLVEREN.configEngine
{
    /// <summary>
    /// IRequiresSessionState makes ASP.NET populate context.Session, which the server ID lookup
    /// needs.
    /// </summary>
    public class RPC_CALL : System.Web.IHttpHandler, IRequiresSessionState
    {

        /// <summary>
        /// Static, so all handler instances and requests contend for this one lock.
        /// </summary>
        private static Object lockObject = new Object();

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "application/json;charset=UTF-8";
            string rpcData = "";

            if (context.Session != null && context.Session["pe_serverID"] != null)
            {
                string eraServerIDCurrent = context.Session["pe_serverID"].ToString();
                string requestData = "";
                StreamReader sr = new StreamReader(context.Request.InputStream);
                // Rewinds the input stream so the whole body is read even if earlier processing
                // moved its position.
                sr.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
                requestData = sr.ReadToEnd();

                lock (lockObject)
                {
                    // When no connection is alive, an eraServer built from the session's server ID
                    // is held for the duration of the call and disposed by the using block
                    // afterward.
                    if (!EraApiWrapper.G2_Server.isConnectionAlive())
                    {
                        using (eraServer era = new eraServer(eraServerIDCurrent))
                        {
                            try
                            {
                                rpcData = EraApiWrapper.G2_Server.ConfigEditor.RPCRequest(requestData);
                                // Takes the reply's bytes in the system default code page and
                                // decodes them as UTF-8; for pure ASCII text both encodings give
                                // the same bytes, so the text is unchanged.
                                byte[] stringBytes = Encoding.Default.GetBytes(rpcData); // ANSI or Byte Array
                                rpcData = System.Text.Encoding.UTF8.GetString(stringBytes);
                            }
                            catch (Exception ex)
                            {
                                // The message is written as the body under the JSON content type,
                                // so callers receive plain text in this case.
                                rpcData = ex.Message;
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            rpcData = EraApiWrapper.G2_Server.ConfigEditor.RPCRequest(requestData);
                            byte[] stringBytes = Encoding.Default.GetBytes(rpcData); // ANSI or Byte Array
                            rpcData = System.Text.Encoding.UTF8.GetString(stringBytes);
                        }
                        catch (Exception ex)
                        {
                            rpcData = ex.Message;
                        }
                    }
                }
            }
            else
            {
                rpcData = "Unable to determine ERA Server ID.";
            }

            context.Response.Write(rpcData);
        }

        public bool IsReusable
        {
            get
            {
                // With false, ASP.NET makes a new handler instance per request; the static lock is
                // shared across all of them anyway.
                return false;
            }
        }
    }
}
