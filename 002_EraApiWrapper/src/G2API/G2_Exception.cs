/*
 * Error raised by ERARequest.Process, carrying the request name and message.
 */
using System;

namespace EraApiWrapper
{
    public class G2_Exception : Exception
    {
        public G2_Exception(string message) : base(message)
        {
        }
    }
}
