/*
 * Sends one ServerApi request that removes a computer by its uuid and returns the raw JSON reply
 * text; a failed call or an error reply throws G2_Exception instead.
 */
using Newtonsoft.Json.Linq;

namespace EraApiWrapper
{
    public partial class G2_Server
    {
        public class Client
        {
            // removes a computer from ERA (it does not uninstall anything on it)
            public static string removeComputerRequest(string clientId)
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.Computers.RpcRemoveComputerRequest"))
                {
                    eraRequest.AddProperty("computerUuid", new JObject(new JProperty("uuid", clientId)));
                    return eraRequest.Process().ToString();
                }
            }
        }
    }
}
