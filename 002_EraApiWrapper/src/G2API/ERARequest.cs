/*
 * Collects named properties and serialises them as a single-property object keyed by the request
 * name. Process passes that text to the native library under a process-wide lock and copies the
 * native reply into a managed string before freeing it. The reply is wrapped in ERAResponse. By
 * default, a non-zero native result or an Error element in the reply becomes a G2_Exception that
 * carries the request name.
 */
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        // one ServerApi request: {"<request name>": {<properties>}}, sent through G2_Native.era_process_request
        // requests go one at a time: the keep-alive timer and the page requests share the one ServerApi connection
        public class ERARequest : IDisposable
        {
            private static readonly object requestLock = new object();

            private string requestName;
            private bool throwOnError;
            private JObject properties = new JObject();

            public ERARequest(string requestName) : this(requestName, true)
            {
            }

            // throwOnError false: an error reply is returned like any other (the caller reads the failure from the response)
            public ERARequest(string requestName, bool throwOnError)
            {
                this.requestName = requestName;
                this.throwOnError = throwOnError;
            }

            public void AddProperty(string name, object value)
            {
                properties.Add(new JProperty(name, value));
            }

            public ERAResponse Process()
            {
                string request = ToString();
                string reply = null;
                int result = G2_Native.Errors.ErrorCodes.ERA_SUCCESS;

                lock (requestLock)
                {
                    IntPtr responsePtr = IntPtr.Zero;
                    result = G2_Native.era_process_request(request, out responsePtr);
                    if (responsePtr != IntPtr.Zero)
                    {
                        // The reply is copied before era_free, because reading responsePtr after
                        // the free would touch released native memory.
                        reply = Marshal.PtrToStringAnsi(responsePtr);
                        G2_Native.era_free(responsePtr);
                    }
                }

                // Built even when the native call gave no pointer; reply then stays null and
                // ERAResponse turns it into empty text.
                ERAResponse response = new ERAResponse(reply);
                if (throwOnError)
                {
                    if (result != G2_Native.Errors.ErrorCodes.ERA_SUCCESS)
                        throw new G2_Exception(requestName + ": " + G2_Native.Errors.ErrorDescriptions[result]);
                    if (response.Error != null)
                        throw new G2_Exception(requestName + ": " + response.Error);
                }
                return response;
            }

            public static ERAResponse ProcessRequest(string requestName)
            {
                // With throwOnError false the caller gets the response whatever the native result.
                // The request has no properties, so it is sent as {"name":{}}.
                using (ERARequest req = new ERARequest(requestName, false))
                    return req.Process();
            }

            public override string ToString()
            {
                // Example: name "X.RpcFoo" with property a=1 gives {"X.RpcFoo":{"a":1}} on one
                // line.
                return new JObject(new JProperty(requestName, properties)).ToString(Formatting.None);
            }

            public void Dispose()
            {
                // Only empties the property list; a later Process on the same object would send an
                // empty property object.
                properties.RemoveAll();
            }
        }
    }
}
