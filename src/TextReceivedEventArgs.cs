/*
 * Event arguments that carry the ConnectClient a datagram came from together with the datagram of
 * type T; both are set once in the constructor.
 */
using System;

namespace HomeLibrary
{
    public class TextReceivedEventArgs<T> : EventArgs
    {
        public TextReceivedEventArgs(ConnectClient tcpClient, T datagram)
        {
            TcpClient = tcpClient;
            Datagram = datagram;
        }
        public ConnectClient TcpClient
        {
            get;
            private set;
        }
        public T Datagram
        {
            get;
            private set;
        }
    }
}
