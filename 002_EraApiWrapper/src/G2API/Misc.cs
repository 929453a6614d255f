/*
 * Asks the server for its version and returns the serverVersion value, or "" when the reply lacks
 * it; errors throw G2_Exception.
 */
namespace EraApiWrapper
{
    public partial class G2_Server
    {
        public class Misc
        {
            // version of the connected ERA server, e.g. "7.2.0"
            public static string getEraVersion()
            {
                using (ERARequest eraRequest = new ERARequest("Era.Common.NetworkMessage.ConsoleApi.About.RpcGetServerVersionRequest"))
                {
                    return eraRequest.Process().FindPropertyValue("serverVersion").ToString();
                }
            }
        }
    }
}
