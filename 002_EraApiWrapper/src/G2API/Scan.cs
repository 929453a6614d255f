/*
 * Creates one on-demand scan client task that uses a fixed in-depth profile and never shuts down.
 * When client ids are given, it triggers the task on them through Task.assignTaskToClients. It
 * returns the uuid of the created task rather than the trigger reply.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        public class Scan
        {
            // creates an on-demand scan task (no targets: all local drives) and assigns it to the clients
            public static string createScanTask(string[] clientIDs, string taskName, string taskDescription, List<string> scanTargets, bool cleaningEnabled)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.TasksTriggers.RpcCreateClientTaskRequest"))
                {
                    JObject onDemandScan = new JObject();
                    onDemandScan.Add(new JProperty("scanProfile", "In-depth scan"));
                    onDemandScan.Add(new JProperty("scanTargets", new JArray(scanTargets)));
                    onDemandScan.Add(new JProperty("cleaningEnabled", cleaningEnabled));
                    onDemandScan.Add(new JProperty("shutdownAfterScan", false));

                    JObject clientTaskConfiguration = new JObject();
                    clientTaskConfiguration.Add(new JProperty("taskType", 1));
                    clientTaskConfiguration.Add(new JProperty("taskOnDemandScan", onDemandScan));

                    eraRequest.AddProperty("staticObjectData", new JObject(new JProperty("name", taskName), new JProperty("description", taskDescription)));
                    eraRequest.AddProperty("clientTaskConfiguration", clientTaskConfiguration);

                    ERAResponse rpc = eraRequest.Process();

                    // null skips the trigger, whereas an empty array still sends a trigger with no
                    // computers.
                    if (clientIDs != null)
                    {
                        G2_Server.Task.assignTaskToClients(clientIDs, rpc);
                    }

                    // Read from the create reply, not the trigger reply. If the trigger request
                    // fails, its G2_Exception propagates and this line is not reached, even though
                    // the create request succeeded.
                    return rpc.FindPropertyValue("uuid", true).ToString();
                }
            }
        }
    }
}
