/*
 * Manages one session with an ERA server through a native library, using named JSON requests sent
 * via ERARequest. Connect must run first: it initializes the library, then sends start,
 * create-connection, certificate-verify and login requests in that order, returning a Connection
 * result at the first failing step. A successful login starts a shared static keep-alive timer
 * that sends a keepalive request every minute until Disconnect stops it and deinitializes the
 * library. A recursive JSON token search and a date-parsing query overload round out the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Data;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        /// <summary>
        /// Only holder of the running keep-alive timer; null means none is active, which is what
        /// lets KeepAlive(true) start at most one.
        /// </summary>
        static KeepAliveTimer keepAliveTimer = null;

        /// <summary>
        /// Calling with true while a timer exists, or with false when none exists, does nothing;
        /// stopping only flags the holder and drops the field, and TimerTask disposes the timer
        /// itself.
        /// </summary>
        public static void KeepAlive(bool active = true)
        {
            if (active && keepAliveTimer == null)
            {
                keepAliveTimer = new KeepAliveTimer() { TimerCanceled = false };
                // The first tick comes after 60,000 ms and then every 60,000 ms; the holder is
                // passed as state so the callback still sees the cancel flag after the static
                // field is cleared.
                keepAliveTimer.TimerReference = new Timer(TimerTask,keepAliveTimer, 60 * 1000, 60 * 1000);
            }
            else if(!active && keepAliveTimer != null && !keepAliveTimer.TimerCanceled)
            {
                keepAliveTimer.TimerCanceled = true;
                keepAliveTimer = null;
            }
        }

        private static void TimerTask(object state)
        {
            KeepAliveTimer timer = (KeepAliveTimer)state;
            
            // Cancellation takes effect on the next tick, so up to a minute can pass after
            // KeepAlive(false) before the timer is disposed.
            if (timer.TimerCanceled)
            {
                timer.TimerReference.Dispose();
            }
            else
            {
                using (ERARequest req = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.SessionManagement.RpcKeepaliveRequest", false))
                    req.Process();
            }
        }

        public static Connection Connect(string hostname, ushort port, string username, string password, bool isdomainuser = false)
        {
            // An already live connection is reported as Exists without reinitializing the library
            // or logging in again.
            if(isConnectionAlive())
                return Connection.Exists;

            int result = G2_Native.era_init_lib();
            if (result != G2_Native.Errors.ErrorCodes.ERA_SUCCESS)
            {
                // A library load failure maps to its own result; any other non-success code
                // throws, with its text looked up by code.
                if (result == G2_Native.Errors.ErrorCodes.G2_SERVER_API_FAILED_TO_LOAD)
                    return Connection.ServerApiLoadFailure;
                else
                    throw new G2_Exception("Could not create connection: " + G2_Native.Errors.ErrorDescriptions[result]);
            }

            ERARequest.ProcessRequest("Era.ServerApi.StartRequest");
            using (ERARequest req = new ERARequest("Era.ServerApi.CreateConnectionRequest", false))
            {
                req.AddProperty("host", hostname);
                req.AddProperty("port", port);
                var data = req.Process();
                // A false anywhere in the reply counts as a failed connection, and Disconnect
                // deinitializes the library before returning.
                if (data.ContainsFalse())
                {
                    Disconnect();
                    return Connection.ConnectionFailure;
                }
            }
            using (ERARequest req = new ERARequest("Era.ServerApi.VerifyUserResponse", false))
            {
                req.AddProperty("VerifyResult", true);
                var data = req.Process();
                // The reply must contain a true for the certificate step to pass.
                if (!data.ContainsTrue())
                    return Connection.CertFailure;
            }
            using (ERARequest req = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.SessionManagement.RpcAuthLoginRequest", false))
            {
                req.AddProperty("username", username);
                req.AddProperty("password", password);
                req.AddProperty("isDomainUser", isdomainuser);
                req.AddProperty("locale", "en-US");
                var data = req.Process();


                // Login failure is detected only by the exception name appearing in the reply.
                if (data.Contains("RpcAuthLoginException"))
                {
                    Disconnect();
                    return Connection.AuthFailure;
                }

                // Keep-alive starts only after a successful login.
                KeepAlive(true);
                return Connection.Success;
            }

        }

        public static void Disconnect()
        {
            // Errors while stopping are swallowed so the library deinit in finally still runs.
            try
            {
                KeepAlive(false);
                ERARequest.ProcessRequest("Era.ServerApi.CloseConnectionRequest");
                ERARequest.ProcessRequest("Era.ServerApi.StopRequest");                
            }
            catch (Exception ) { }
            finally
            {
                G2_Native.era_deinit_lib();
            }

        }

        public static bool isConnectionAlive()
        {
            // With the library not loaded, no request is sent and the connection counts as dead.
            if(!G2_LoadLibrary.loaded) return false;
            return ERARequest.ProcessRequest("Era.ServerApi.IsConnectionAliveRequest").ContainsTrue();
        }

        public static string Query(string s)
        {
            return ERARequest.ProcessRequest(s).ToString();
        }

        /// <summary>
        /// Collects values of properties named name at any depth; with arrayOnly it instead
        /// collects each first array reached, without descending. For {"a":{"b":1},"b":[2]} and
        /// name "b" it finds 1 and [2]; with arrayOnly only [2].
        /// </summary>
        private static void FindTokens(JToken containerToken, string name, List<JToken> matches, bool arrayOnly = false)
        {
            if (containerToken.Type == JTokenType.Object)
            {
                var children = containerToken.Children<JProperty>();
                foreach (var child in children)
                {
                    if (child.Name == name && !arrayOnly)
                        matches.Add(child.Value);
                    FindTokens(child.Value, name, matches,arrayOnly);
                }
            }
            else if (containerToken.Type == JTokenType.Array)
            {
                if (arrayOnly)
                {
                    matches.Add(containerToken);
                    return;
                }
                var children = containerToken.Children();
                foreach (var child in children)
                {
                    FindTokens(child, name, matches, arrayOnly);
                }
            }
        }

        private static bool isObject(JToken o)
        {
            // True for containers and properties, false for scalar values.
            return (o.Type == JTokenType.Property || o.Type == JTokenType.Object || o.Type == JTokenType.Array);
        }

        public static DataTable queryDatabaseTable(string tablename, string filterDate="", string UUIDFilter = null)
        {
            DateTime time = new DateTime();
            // An empty or unparseable filterDate leaves time at DateTime.MinValue before it is
            // passed to the DateTime overload.
            DateTime.TryParse(filterDate,out time);
            return queryDatabaseTable(tablename, time, UUIDFilter);
        }
    }
}
