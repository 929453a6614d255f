/*
 * Creates a modules update client task that keeps the update cache, optionally triggers it on the
 * given clients, and returns the created task's uuid.
 */
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        public class Update
        {
            // creates a modules update task and assigns it to the clients
            public static string createUpdateTask(string[] clientIDs, string taskName, string taskDescription)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.TasksTriggers.RpcCreateClientTaskRequest"))
                {
                    JObject clientTaskConfiguration = new JObject();
                    clientTaskConfiguration.Add(new JProperty("taskType", 2));
                    clientTaskConfiguration.Add(new JProperty("taskModulesUpdate", new JObject(new JProperty("clearUpdateCache", false))));

                    eraRequest.AddProperty("staticObjectData", new JObject(new JProperty("name", taskName), new JProperty("description", taskDescription)));
                    eraRequest.AddProperty("clientTaskConfiguration", clientTaskConfiguration);

                    ERAResponse rpc = eraRequest.Process();

                    // As in Scan, null skips the trigger. A failing trigger throws after the
                    // create request has already succeeded.
                    if (clientIDs != null)
                    {
                        G2_Server.Task.assignTaskToClients(clientIDs, rpc);
                    }

                    // The trigger reply is discarded; the uuid comes from the create reply through
                    // the innermost lookup.
                    return rpc.FindPropertyValue("uuid", true).ToString();
                }
            }
        }
    }
}
