/*
 * Per-connection state: socket, receive buffer, unparsed text, accepted login name and last pulse
 * time.
 */
using System;
using System.Net.Sockets;

namespace Brilelia
{
    public class ClientObject
    {
        public const int BufferSize = 1024;
        public string Data;
        public string ParsedData;
        public string Name;
        public Socket Socket = null;
        public byte[] buffer = new byte[BufferSize];
        public DateTime LastPulseSendDateTime = DateTime.Now;
    }
}
