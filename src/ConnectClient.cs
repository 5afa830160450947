using System;

namespace HomeLibrary
{
    /// <summary>
    /// The client connection that a received datagram is tied to (see TextReceivedEventArgs).
    /// </summary>
    public class ConnectClient
    {
    }
}
