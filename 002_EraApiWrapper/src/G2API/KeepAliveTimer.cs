using System.Threading;

namespace EraApiWrapper
{
    // state of the keep-alive timer of G2_Server.KeepAlive: the timer disposes itself on its next tick once canceled
    public class KeepAliveTimer
    {
        public bool TimerCanceled { get; set; }
        public Timer TimerReference { get; set; }
    }
}
