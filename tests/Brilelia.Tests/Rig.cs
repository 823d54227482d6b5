/*
 * Shared test scaffolding. A Rig builds a driver with one CP and one host on loopback, links them
 * in both directions without starting the driver here, and collects the driver's log for Logged.
 * Its static helpers find a free port, poll a condition until a deadline and build read replies
 * with a valid CRC.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Brilelia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brilelia.Tests
{
    /// <summary>
    /// A driver with one CP and one host, its log lines collected.
    /// </summary>
    class Rig
    {
        internal readonly List<string> Lines = new List<string>();
        internal readonly BrileliaDriver Driver;
        internal readonly BrileliaControllerHost Host = new BrileliaControllerHost();

        internal Rig(bool Debug = false, bool Emulate = false)
        {
            // The driver gets a fresh free port and is not started here.
            Driver = new BrileliaDriver(FreePort(), Debug, Emulate, false);
            Driver.Log += (time, message) => { lock (Lines) Lines.Add(message); };
            BrileliaCP cp = new BrileliaCP();
            cp.Parent = Driver;
            cp.BrileliaControllerHosts.Add(Host);
            Driver.BrileliaCPs.Add(cp);
            Host.Parent = cp;
            Host.IP = "127.0.0.1";
            Host.ControllerReportTimeOut = 300;
        }

        internal bool Logged(string Text)
        {
            lock (Lines) return Lines.Exists(l => l.Contains(Text));
        }

        /// <summary>
        /// Binds port 0 so the system chooses a free port, reads that port, and releases it for the
        /// caller to bind.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Polls every 50 ms and fails the test if 15 seconds pass.
        /// </summary>
        internal static void WaitFor(Func<bool> Condition)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!Condition())
            {
                Assert.True(DateTime.Now < end, "не дождались");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A read reply [ID][Function][ByteCount][Payload][CRC].
        /// </summary>
        internal static byte[] Reply(int ID, int Function, params byte[] Payload)
        {
            byte[] reply = new byte[Payload.Length + 5];
            reply[0] = (byte)ID;
            reply[1] = (byte)Function;
            reply[2] = (byte)Payload.Length;
            Payload.CopyTo(reply, 3);
            // The CRC goes low byte first. For example, slave 1, function 3 and payload 00 01 give
            // the frame 01 03 02 00 01 79 84.
            int crc = TCPModbus.CRC16(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            return reply;
        }
    }
}
