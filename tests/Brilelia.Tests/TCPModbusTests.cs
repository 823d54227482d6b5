/*
 * Tests TCPModbus's request framing, its reply checks and its handling of failures against a
 * scripted device. Exchange pairs a client socket with the accepted end of a loopback listener,
 * runs the device script on a task and runs the call under test on the test thread. The last test
 * uses emulation instead, where ReadBuffer gets no socket and answers from a controller's test
 * values.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Brilelia.Tests
{
    public class TCPModbusTests
    {
        /// <summary>
        /// Connects a socket to a listener; Device gets the listener's side and answers.
        /// </summary>
        static byte[] Exchange(Func<Socket, byte[]> Call, Action<Socket> Device)
        {
            // Port 0 lets the system choose a free port. The listener stops after its one accept,
            // and the device socket is disposed after both sides finish.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using (Socket device = listener.AcceptSocket())
            {
                listener.Stop();
                // The device script runs concurrently because the call blocks while it waits for
                // the reply. Wait also rethrows any failure on the device side.
                Task task = Task.Run(() => Device(device));
                byte[] result = Call(socket);
                task.Wait();
                return result;
            }
        }

        /// <summary>
        /// Socket.Receive may return fewer bytes than asked for, so this loops until Count bytes
        /// have arrived.
        /// </summary>
        static byte[] Receive(Socket Device, int Count)
        {
            byte[] data = new byte[Count];
            for (int done = 0; done < Count; ) done += Device.Receive(data, done, Count - done, SocketFlags.None);
            return data;
        }

        [Fact]
        public void ReadSendsAFrameAndReturnsTheReply()
        {
            Rig rig = new Rig();
            byte[] request = null;
            // Slave 1, function 3, address 0, one register.
            byte[] reply = Exchange(s => TCPModbus.ReadBuffer(s, 1, 3, 0, 1, 1000, false, null, rig.Host, 1000, 50), device =>
            {
                request = Receive(device, 8);
                device.Send(new byte[] { 0x01, 0x03, 0x02, 0x00, 0x01, 0x79, 0x84 });
            });
            // The request holds the ID, the function, and the address and count big-endian,
            // followed by the CRC low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x01, 0x84, 0x0A }, request);
            Assert.Null(TCPModbus.CheckForError(reply));
            Assert.True(TCPModbus.CheckCRC(reply));
            Assert.True(TCPModbus.CheckContent(reply, 1, 3, 1));
        }

        [Fact]
        public void WriteCountsBytesAndRegisters()
        {
            Rig rig = new Rig();
            byte[] request = null;
            // Four data bytes for address 0x0102 go out as 13 bytes. These are 7 header bytes,
            // including register count 2 (4 bytes / 2) and byte count 4, then the data, then 2 CRC
            // bytes.
            byte[] reply = Exchange(s => TCPModbus.WriteMultipleRegisters(s, 2, 16, 0x0102, 4, new byte[] { 0, 19, 0, 0x50 }, 1000, false, null, rig.Host, 1000, 50), device =>
            {
                request = Receive(device, 13);
                device.Send(new byte[] { 2, 16, 1, 2, 0, 2, 0, 0 });
            });
            Assert.Equal(new byte[] { 2, 16, 1, 2, 0, 2, 4, 0, 19, 0, 0x50 }, new ArraySegment<byte>(request, 0, 11));
            Assert.True(TCPModbus.CheckCRC(request));
            Assert.Equal(8, reply.Length);
        }

        [Fact]
        public void FaultyRepliesAreRejected()
        {
            byte[] good = Rig.Reply(1, 3, 0x00, 0x01);
            Assert.True(TCPModbus.CheckCRC(good));
            byte[] damaged = (byte[])good.Clone();
            // Flipping one payload bit breaks the CRC. CheckContent then rejects, in turn, a wrong
            // slave, a wrong function and a wrong register count.
            damaged[4] ^= 0x10;
            Assert.False(TCPModbus.CheckCRC(damaged));
            Assert.False(TCPModbus.CheckContent(good, 2, 3, 1));
            Assert.False(TCPModbus.CheckContent(good, 1, 4, 1));
            Assert.False(TCPModbus.CheckContent(good, 1, 3, 2));
            // Empty and truncated frames count as errors. 0x83 is function 3 with the 0x80
            // exception flag set, and the message carries exception code 2.
            Assert.NotNull(TCPModbus.CheckForError(new byte[0]));
            Assert.NotNull(TCPModbus.CheckForError(new byte[] { 1, 3, 2 }));
            Assert.Contains("2", TCPModbus.CheckForError(new byte[] { 0x01, 0x83, 0x02, 0xC0, 0xF1 }));
        }

        [Fact]
        public void SilentDeviceGivesEmptyReplyAndClosedLinkThrows()
        {
            Rig rig = new Rig();
            // The device reads the request but never answers, so after the 200 ms timeout
            // ReadBuffer returns an empty array rather than throwing.
            byte[] reply = Exchange(s => TCPModbus.ReadBuffer(s, 1, 3, 0, 1, 200, false, null, rig.Host, 1000, 50), device => Receive(device, 8));
            Assert.Empty(reply);
            Socket socket = null;
            // A link shut down by the device throws instead, and the socket is left disconnected.
            Assert.ThrowsAny<SocketException>(() => Exchange(s => { socket = s; return TCPModbus.ReadBuffer(s, 1, 3, 0, 1, 1000, false, null, rig.Host, 1000, 50); },
                device => { Receive(device, 8); device.Shutdown(SocketShutdown.Both); }));
            Assert.False(socket.Connected);
        }

        [Fact]
        public void EmulateAnswersFromTestValuesAndTracesFrames()
        {
            Rig rig = new Rig(Debug: true, Emulate: true);
            BrileliaController controller = new UPrK();
            controller.ID = 5;
            // As the expected frame shows, the emulated payload starts with TestDataByte0, ends
            // with two bytes of TestDataAllBytes and has zeros in between.
            controller.TestDataByte0 = 0x12;
            controller.TestDataAllBytes = 0x77;
            rig.Host.BrileliaControllers.Add(controller);

            byte[] reply = TCPModbus.ReadBuffer(null, 5, 3, 0, 3, 100, false, null, rig.Host, 100, 10);
            Assert.Equal(Rig.Reply(5, 3, 0x12, 0, 0, 0, 0x77, 0x77), reply);
            // Debug mode logs both the request and the reply in hex.
            Assert.True(rig.Logged("Запрос: 05 03 00 00 00 03"));
            Assert.True(rig.Logged("Ответ: 05 03 06 12 00 00 00 77 77"));

            // TestStatus 4 turns the emulated reply into an exception with code 4.
            // TestConnectionState 0 silences the slave, which gives an empty reply.
            controller.TestStatus = 4;
            Assert.Contains("4", TCPModbus.CheckForError(TCPModbus.ReadBuffer(null, 5, 3, 0, 1, 100, false, null, rig.Host, 100, 10)));
            controller.TestConnectionState = 0;
            Assert.Empty(TCPModbus.ReadBuffer(null, 5, 3, 0, 1, 100, false, null, rig.Host, 100, 10));
        }
    }
}
