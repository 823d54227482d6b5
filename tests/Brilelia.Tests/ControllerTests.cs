/*
 * Tests each controller type's decoding without a network. A controller is created by reflection,
 * buffers and objects are attached by hand, and Analize feeds it a read reply built by Rig.Reply
 * as if slave 2 had answered. The theories run the same bytes through several controller types to
 * show that they share a layout. The facts pin down the layouts that differ: register-addressed
 * words for BRTN, high-word-first double words for DMK32 and single bytes for BufferASU_TP. The
 * last theory instead polls the adapter over a real loopback socket to check the status-bit
 * handshake of the Inter controllers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Brilelia.Tests
{
    public class ControllerTests
    {
        /// <summary>
        /// Creates the type by name from the Brilelia assembly, passing true so that a non-public
        /// constructor is accepted. It links the controller to the host in both directions, with
        /// Parent pointing up and the host's list holding it. ID 2 matches the slave ID that
        /// Analize puts into every reply.
        /// </summary>
        static BrileliaController Controller(Rig Rig, string Type)
        {
            BrileliaController controller = (BrileliaController)Activator.CreateInstance(System.Type.GetType("Brilelia." + Type + ", Brilelia"), true);
            controller.ID = 2;
            controller.Parent = Rig.Host;
            Rig.Host.BrileliaControllers.Add(controller);
            return controller;
        }

        static T Buffer<T>(BrileliaController Controller, int Address, int Size) where T : BrileliaBuffer, new()
        {
            T buffer = new T();
            buffer.Address = Address;
            buffer.Size = Size;
            Controller.BrileliaBuffers.Add(buffer);
            return buffer;
        }

        /// <summary>
        /// Gives TS_Address and TI_Address the same value, so this one helper serves both the
        /// signal tests and the analog tests.
        /// </summary>
        static BrileliaObject Object(BrileliaBuffer Buffer, string Name, int Address, int Bit = 0, bool Inverse = false, double Koeff = 1)
        {
            BrileliaObject brileliaObject = new BrileliaObject();
            brileliaObject.Name = Name;
            brileliaObject.TS_Address = brileliaObject.TI_Address = Address;
            brileliaObject.TS_Bit = Bit;
            brileliaObject.Inverse = Inverse;
            brileliaObject.TI_Koeff = Koeff;
            Buffer.BrileliaObjectList.Add(brileliaObject);
            return brileliaObject;
        }

        /// <summary>
        /// The time bytes stay in the payload either way. HasTimeStamp only decides whether they
        /// are taken as the device time, as the second call of the first theory shows with its
        /// eight zero bytes.
        /// </summary>
        static void Analize(BrileliaController Controller, BrileliaBuffer Buffer, bool HasTimeStamp, params byte[] Payload)
        {
            Controller.AnalizePollResult(new ModbusResult { BrileliaBuffer = Buffer, Data = Rig.Reply(2, 3, Payload), State = RWState.ReadOK, HasTimeStamp = HasTimeStamp });
        }

        [Theory]
        [InlineData("Inter27_5")]
        [InlineData("Inter3_3")]
        [InlineData("UPrK")]
        [InlineData("BufferASU_TP")]
        public void SignalBitsAreDecodedWithInverseAndDeviceTime(string Type)
        {
            Rig rig = new Rig();
            BrileliaController controller = Controller(rig, Type);
            // Size 10 covers the 8 time bytes plus two signal bytes, and addresses 100 and 101
            // pick out those two signal bytes.
            BrileliaBufferTS buffer = Buffer<BrileliaBufferTS>(controller, 100, 10);
            buffer.TimeSize = 8;
            BrileliaObject direct = Object(buffer, "ТС 1", 100, 1);
            BrileliaObject inverse = Object(buffer, "ТС 2", 101, 8, true);
            // Time: 500 ms (low byte first), 30 s, 15 min, 10 h, 14.12.(20)26; then the signal bytes.
            Analize(controller, buffer, true, 0xF4, 0x01, 30, 15, 10, 14, 12, 26, 0x80, 0x01);
            // As the asserts bear out, bit 1 of the second signal byte (0x01) gives ТС 1 the state
            // 1. Bit 8 of the first signal byte (0x80) is set, and the inversion turns it into 0
            // for ТС 2.
            Assert.Equal(1, direct.State);
            Assert.Equal(0, inverse.State);
            // The log line carries the device time decoded from the first eight bytes.
            Assert.True(rig.Logged("ТС 1: состояние 1 (14.12.2026 10:15:30.500)"));

            // Only the first signal byte changes, dropping to 0x00. The inverted ТС 2 therefore
            // flips to 1, and ТС 1, whose state is unchanged, gets no second log line.
            Analize(controller, buffer, false, 0, 0, 0, 0, 0, 0, 0, 0, 0x00, 0x01);
            Assert.Equal(1, inverse.State);
            Assert.Single(rig.Lines.FindAll(l => l.StartsWith("ТС 1")));
        }

        [Fact]
        public void AUP5SignalCodeAndBits()
        {
            Rig rig = new Rig();
            BrileliaController controller = Controller(rig, "AUP5");
            BrileliaBufferTS buffer = Buffer<BrileliaBufferTS>(controller, 200, 2);
            BrileliaObject code = Object(buffer, "Код", 200, 1);
            BrileliaObject bit = Object(buffer, "Бит", 200, 4, true);
            // 0x01 gives Код the state 1 and leaves bit 4 clear, which the inversion turns into 1
            // for Бит. 0x0B also sets bit 4 (0x08), so Бит drops to 0 while Код stays 1. 0x02 then
            // clears Код.
            Analize(controller, buffer, false, 0x00, 0x01);
            Assert.Equal(1, code.State);
            Assert.Equal(1, bit.State);
            Analize(controller, buffer, false, 0x00, 0x0B);
            Assert.Equal(1, code.State);
            Assert.Equal(0, bit.State);
            Analize(controller, buffer, false, 0x00, 0x02);
            Assert.Equal(0, code.State);
        }

        [Theory]
        [InlineData("Inter27_5")]
        [InlineData("Inter3_3")]
        [InlineData("UPrK")]
        public void AnalogWordsAreSignedAndScaled(string Type)
        {
            Rig rig = new Rig();
            BrileliaController controller = Controller(rig, Type);
            // The four bytes hold two 16-bit words. For these types TI addresses step in bytes, so
            // address 22 picks the second word.
            BrileliaBufferTI buffer = Buffer<BrileliaBufferTI>(controller, 20, 4);
            BrileliaObject negative = Object(buffer, "ТИ 1", 20, Koeff: 0.1);
            BrileliaObject positive = Object(buffer, "ТИ 2", 22);
            // 0xFF38 read as signed is -200, and times Koeff 0.1 that gives -20. 0x012C is 300
            // with the default Koeff of 1.
            Analize(controller, buffer, false, 0xFF, 0x38, 0x01, 0x2C);
            Assert.Equal(-20.0, negative.Value, 6);
            Assert.Equal(300.0, positive.Value);
            Assert.True(rig.Logged("ТИ 2: значение 300"));
        }

        [Fact]
        public void AnalogLayoutsOfBRTNDMK32AndBufferASU_TP()
        {
            Rig rig = new Rig();
            BrileliaController brtn = Controller(rig, "BRTN");
            // BRTN counts TI addresses in registers, so address 301 is the second word. 0x0064 =
            // 100, times 0.5 gives 50, and signed 0xFF38 gives -200.
            BrileliaBufferTI registers = Buffer<BrileliaBufferTI>(brtn, 300, 4);
            BrileliaObject first = Object(registers, "Регистр 300", 300, Koeff: 0.5);
            BrileliaObject second = Object(registers, "Регистр 301", 301);
            Analize(brtn, registers, false, 0x00, 0x64, 0xFF, 0x38);
            Assert.Equal(50.0, first.Value);
            Assert.Equal(-200.0, second.Value);

            BrileliaController dmk32 = Controller(rig, "DMK32");
            // With no TI buffer attached yet, PollTI returns NotDefined.
            Assert.Equal(RWState.NotDefined, dmk32.PollTI().State);
            BrileliaBufferTI dword = Buffer<BrileliaBufferTI>(dmk32, 400, 8);
            BrileliaObject counter = Object(dword, "Счетчик", 400);
            BrileliaObject counter2 = Object(dword, "Счетчик 2", 402);
            // Each value spans two registers, high word first. 0x0001 then 0x0002 gives 65538, and
            // the counter at 402 reads 0x0000 then 0x0100, giving 256.
            Analize(dmk32, dword, false, 0x00, 0x01, 0x00, 0x02, 0x00, 0x00, 0x01, 0x00);
            Assert.Equal(65538.0, counter.Value);
            Assert.Equal(256.0, counter2.Value);

            BrileliaController asutp = Controller(rig, "BufferASU_TP");
            BrileliaBufferTI bytes = Buffer<BrileliaBufferTI>(asutp, 20, 4);
            BrileliaObject oneByte = Object(bytes, "Байт", 20, Koeff: 2);
            BrileliaObject word = Object(bytes, "Слово", 21);
            word.TI_Type = TI_TYPE.ti_word;
            // BufferASU_TP addresses bytes. The byte at 20 is 5, times Koeff 2 gives 10, and the
            // ti_word at 21 joins the bytes 0x01 and 0x2C into 300.
            Analize(asutp, bytes, false, 0x05, 0x01, 0x2C, 0x00);
            Assert.Equal(10.0, oneByte.Value);
            Assert.Equal(300.0, word.Value);
        }

        [Theory]
        [InlineData("Inter27_5")]
        [InlineData("Inter3_3")]
        public void StatusBitGivesTimestampedReadAndAcknowledge(string Type)
        {
            // Port 0 lets the system choose a free port, which is read back through adapter.Port.
            // Writes are collected under a lock because they are reported on the adapter's
            // connection thread.
            BrostAdapter.Adapter adapter = new BrostAdapter.Adapter(0, null);
            List<string> writes = new List<string>();
            adapter.Output += line => { lock (writes) writes.Add(line); };
            adapter.Start();
            try
            {
                Rig rig = new Rig();
                // The controller polls through its host's socket, so that socket must be connected
                // to the adapter before Poll.
                rig.Host.BrileliaSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                rig.Host.BrileliaSocket.Connect(IPAddress.Loopback, adapter.Port);
                GARVIRELController controller = (GARVIRELController)Controller(rig, Type);
                Buffer<BrileliaBufferTS>(controller, 100, 10).TimeSize = 8;
                // The status word is register 600, bit 9, and the acknowledgement goes to register
                // 610, bit 0.
                controller.StatAddress = 600;
                controller.StatSize = 2;
                controller.StatBit = 9;
                controller.KvitAddress = 610;
                controller.KvitSize = 2;
                controller.KvitBit = 0;

                // Bytes 00 02 set status bit 9. Poll then reads the TS buffer with its timestamp,
                // with a byte count of 10, the buffer's Size. It acknowledges by writing 01 00 to
                // register 610.
                adapter.Set(2, 600, new byte[] { 0x00, 0x02 });
                ModbusResult result = controller.Poll();
                Assert.Equal(RWState.ReadOK, result.State);
                Assert.True(result.HasTimeStamp);
                Assert.Equal(10, result.Data[2]);
                lock (writes) Assert.Contains("регистр 610: 01 00", writes[0]);

                // Bytes 02 00 leave bit 9 clear. The buffer is then read without a timestamp, and
                // no second acknowledgement is written.
                adapter.Set(2, 600, new byte[] { 0x02, 0x00 });
                result = controller.Poll();
                Assert.Equal(RWState.ReadOK, result.State);
                Assert.False(result.HasTimeStamp);
                lock (writes) Assert.Single(writes);
                rig.Host.BrileliaSocket.Close();
            }
            finally
            {
                adapter.Stop();
            }
        }
    }
}
