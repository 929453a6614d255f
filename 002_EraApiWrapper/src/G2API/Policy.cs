/*
 * Wraps the ServerApi policy requests to read, export, create, modify, delete and assign policies,
 * and fetches the config editor's product list into a file. Create and modify wrap the settings
 * with encodePolicyData in the same element shape that GetPolicyDataProduct returns and
 * decodePolicyData unwraps, so data read out can be handed back after editing. Every ServerApi
 * call uses a throwing ERARequest. Modify, delete and assignment return the raw reply text;
 * addPolicy returns the new uuid.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        public class Policy
        {
            // encoding of the policy data handed over (Zip: base64 text of the zipped policy settings, as the config editor gives it)
            public enum PolicyDataType
            {
                Zip
            }

            // gets the product and the policy data element ({"dataType": ..., "data": ...}, see decodePolicyData) of a policy
            public static string[] GetPolicyDataProduct(string policyId)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Policies.RpcGetPolicyRequest"))
                {
                    eraRequest.AddProperty("policyUuid", new JObject(new JProperty("uuid", policyId)));
                    ERAResponse rpc = eraRequest.Process();

                    // When product is missing the result is "", because FindPropertyValue gives an
                    // empty string token. A missing policyData element instead gives the JSON text
                    // "" with its quotes, which decodePolicyData turns into an empty string.
                    return new string[] { rpc.FindPropertyValue("product").ToString(), rpc.FindPropertyValue("policyData").ToString(Formatting.None) };
                }
            }

            // gets the data of a policy data element as the config editor takes it
            public static string decodePolicyData(string policyData)
            {
                JToken element = JToken.Parse(policyData);
                if (element.Type != JTokenType.Object)
                    return (string)element ?? "";
                return (string)element["data"] ?? "";
            }

            private static JObject encodePolicyData(string data, PolicyDataType dataType)
            {
                // dataType is stored by its enum name, so PolicyDataType.Zip is sent as "Zip".
                return new JObject(new JProperty("dataType", dataType.ToString()), new JProperty("data", data));
            }

            // exports a policy, the text is what ERA exports (saved as .dat file)
            public static string exportPolicy(string policyId)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Policies.RpcExportPoliciesRequest"))
                {
                    eraRequest.AddProperty("policyUuids", new JArray(new JObject(new JProperty("uuid", policyId))));
                    // Exports just one uuid and returns the exportedPolicies value as text, or ""
                    // when it is absent.
                    return eraRequest.Process().FindPropertyValue("exportedPolicies").ToString();
                }
            }

            public static string addPolicy(string name, string description, string product, string data, PolicyDataType dataType)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Policies.RpcCreatePolicyRequest"))
                {
                    JObject policy = new JObject();
                    policy.Add(new JProperty("name", name));
                    policy.Add(new JProperty("description", description));
                    policy.Add(new JProperty("product", product));
                    policy.Add(new JProperty("policyData", encodePolicyData(data, dataType)));

                    eraRequest.AddProperty("policy", policy);
                    // With innermost set, the lookup steps through a nested uuid object to the id
                    // string itself.
                    return eraRequest.Process().FindPropertyValue("uuid", true).ToString();
                }
            }

            public static string modifyPolicy(string policyId, string name, string description, string product, string data, PolicyDataType dataType)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Policies.RpcModifyPolicyRequest"))
                {
                    JObject policy = new JObject();
                    // Unlike create, the policy object carries its own uuid, and all fields are
                    // sent on every call.
                    policy.Add(new JProperty("policyUuid", new JObject(new JProperty("uuid", policyId))));
                    policy.Add(new JProperty("name", name));
                    policy.Add(new JProperty("description", description));
                    policy.Add(new JProperty("product", product));
                    policy.Add(new JProperty("policyData", encodePolicyData(data, dataType)));

                    eraRequest.AddProperty("policy", policy);
                    return eraRequest.Process().ToString();
                }
            }

            public static string deletePolicy(string policyId)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Policies.RpcRemovePolicyRequest"))
                {
                    eraRequest.AddProperty("policyUuid", new JObject(new JProperty("uuid", policyId)));
                    return eraRequest.Process().ToString();
                }
            }

            // fetches the product definitions of ERA's configuration editor for the editor's scripts (configEngine\products.json under path)
            public static void initConfigEditor(string path)
            {
                // Uses ConfigEditor.RPCRequest, not ERARequest, with the call object
                // {"method":"getProducts"}; the reply text is written unchanged.
                string products = ConfigEditor.RPCRequest(new JObject(new JProperty("method", "getProducts")).ToString(Formatting.None));

                // path is joined by plain concatenation, so it needs a trailing backslash.
                // CreateDirectory does nothing if the folder exists, and WriteAllText overwrites
                // an existing products.json.
                Directory.CreateDirectory(path + "configEngine\\");
                File.WriteAllText(path + "configEngine\\products.json", products);
            }

            // assigns the policies (comma-separated ids, in order of priority) to a computer, replacing its assignments ("" removes all)
            public static string setComputerPoliciesRequest(string policyIds, string clientId)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Policies.RpcSetComputerPoliciesRequest"))
                {
                    JArray policy_array = new JArray();

                    // RemoveEmptyEntries drops empty pieces, so "" gives no ids and "a,,b" gives
                    // two. Ids are not trimmed, so "a, b" sends " b".
                    foreach (string policyId in policyIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        policy_array.Add(new JObject(new JProperty("uuid", policyId)));
                    }

                    eraRequest.AddProperty("computerUuid", new JObject(new JProperty("uuid", clientId)));
                    eraRequest.AddProperty("policyUuids", policy_array);
                    return eraRequest.Process().ToString();
                }
            }
        }
    }
}
