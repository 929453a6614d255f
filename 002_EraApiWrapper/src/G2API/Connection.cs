namespace EraApiWrapper
{
    public partial class G2_Server
    {
        // result of Connect; the second names are those the plug-in pages use
        // 0 (the default) is a failure, never a connection
        public enum Connection
        {
            ConnectionFailure,
            ServerApiLoadFailure,
            CertFailure,
            AuthFailure,
            Exists,
            Success,

            Connected = Success,
            InvalidUsernamePassword = AuthFailure,
            FailedToConnect = ConnectionFailure,
            FailedToLoadAPI = ServerApiLoadFailure
        }
    }
}
