/*
 * Creates one trigger that runs an already created client task on a list of computers. It reads
 * the task uuid from the create reply, builds the computer target list, sends the trigger request
 * and returns the raw reply text.
 */
using System;
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        public class Task
        {
            // runs a created client task (the reply of RpcCreateClientTaskRequest) on the clients as soon as possible
            public static string assignTaskToClients(string[] clientIDs, ERAResponse createdTask)
            {
                // With innermost set, the lookup reaches the id string. If the reply has no uuid
                // this is "", and the trigger is still sent with an empty task uuid.
                string taskUuid = createdTask.FindPropertyValue("uuid", true).ToString();

                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.TasksTriggers.RpcCreateClientTriggerRequest"))
                {
                    JArray client_array = new JArray();

                    // A null array throws here before any request is sent; Scan and Update check
                    // for null before calling.
                    foreach (String client in clientIDs)
                    {
                        client_array.Add(new JObject(new JProperty("uuid", client)));
                    }

                    JObject clientTrigger = new JObject();
                    clientTrigger.Add(new JProperty("clientTaskUuid", new JObject(new JProperty("uuid", taskUuid))));
                    clientTrigger.Add(new JProperty("targets", new JObject(new JProperty("computers", client_array))));
                    clientTrigger.Add(new JProperty("triggerType", "ASAP"));

                    eraRequest.AddProperty("staticObjectData", new JObject(new JProperty("name", "Trigger for " + taskUuid), new JProperty("description", "")));
                    eraRequest.AddProperty("clientTrigger", clientTrigger);

                    return eraRequest.Process().ToString();
                }
            }
        }
    }
}
