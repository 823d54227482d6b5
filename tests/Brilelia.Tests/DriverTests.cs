/*
 * Runs the whole driver end to end. A configuration goes into a temporary file, the adapter on
 * loopback plays the field side and an Arm client plays the operator side, while log lines are
 * collected into a Rig. The tests cover loading the sample configuration, rejecting an object that
 * lies outside its buffers, and the round trip of signals and commands in both plain and encrypted
 * mode. In emulation they also cover a controller that stops answering. Start must come before an
 * Arm connects, and Stop runs in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Brilelia.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Both the host configuration and the adapter receive this 64-hex-digit key, so the secure
        /// run shares one AES256 key, which protects the session key.
        /// </summary>
        const string Key = "000102030405060708090A0B0C0D0E0F101112131415161718191A1B1C1D1E1F";

        /// <summary>
        /// Wraps Hosts in a document with a single CP of ID 1, which Start loads from ConfigFile.
        /// Of the Rig passed in, only its Lines are used. Port is where the driver listens for Arm
        /// clients, and it is 0 when no client connects.
        /// </summary>
        static BrileliaDriver Driver(string Hosts, bool Debug, bool Emulate, Rig Log, int Port = 0)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Brilelia><CP ID=\"1\" Name=\"КП\">" + Hosts + "</CP></Brilelia>");
            BrileliaDriver driver = new BrileliaDriver(Port, Debug, Emulate, true);
            driver.ConfigFile = file;
            driver.LogFile = file + ".log";
            driver.Log += (time, message) => { lock (Log.Lines) Log.Lines.Add(message); };
            return driver;
        }

        /// <summary>
        /// An ARM client: collects what the driver sends.
        /// </summary>
        class Arm
        {
            readonly TcpClient _Client = new TcpClient();
            readonly StringBuilder _Received = new StringBuilder();

            /// <summary>
            /// Connects at once and keeps a background reader that appends everything received, so
            /// that Got can find text arriving split across reads. Code page 1251 is single-byte,
            /// so a chunk boundary never splits a character. The reader ends silently when the
            /// connection closes.
            /// </summary>
            internal Arm(int Port)
            {
                _Client.Connect("127.0.0.1", Port);
                new Thread(() =>
                {
                    byte[] buffer = new byte[4096];
                    int count;
                    try
                    {
                        while ((count = _Client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                            lock (_Received) _Received.Append(Encoding.GetEncoding(1251).GetString(buffer, 0, count));
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Frames Data with the driver's own BrileliaSocket.MakeContactMessage, so the test
            /// speaks the same framing that the driver parses.
            /// </summary>
            internal void Send(SocketMessage Type, string Data)
            {
                Write(new BrileliaSocket().MakeContactMessage(Type, Data));
            }

            internal void Write(string Text)
            {
                byte[] bytes = Encoding.GetEncoding(1251).GetBytes(Text);
                _Client.GetStream().Write(bytes, 0, bytes.Length);
            }

            /// <summary>
            /// Nothing received is ever consumed, so once Data has arrived this stays true for the
            /// rest of the test.
            /// </summary>
            internal bool Got(string Data)
            {
                lock (_Received) return _Received.ToString().Contains(Data);
            }

            internal void Close(bool Reset = false)
            {
                // A zero linger resets the connection instead of closing it.
                if (Reset) _Client.Client.LingerState = new LingerOption(true, 0);
                _Client.Client.Close();
            }
        }

        [Fact]
        public void SampleConfigurationLoadsIntoTheTree()
        {
            // Port 0 is used and Start is never called, so only LoadConfiguration runs, reading
            // Brilelia.xml from the test's working directory.
            BrileliaDriver driver = new BrileliaDriver(0, false, false, false);
            driver.LoadConfiguration("Brilelia.xml");
            BrileliaCP cp = Assert.Single(driver.BrileliaCPs);
            Assert.Same(driver, cp.Parent);
            BrileliaControllerHost host = Assert.Single(cp.BrileliaControllerHosts);
            Assert.Equal("127.0.0.1", host.IP);
            Assert.Same(cp, host.Parent);
            Assert.Equal(new[] { "UPrK", "Inter27_5", "Inter3_3", "AUP5", "BRTN", "DMK32", "BufferASU_TP" },
                host.BrileliaControllers.ConvertAll(c => c.GetType().Name));
            BrileliaController uprk = host.BrileliaControllers[0];
            Assert.Same(host, uprk.Parent);
            Assert.True(uprk.IsSyncTime);
            // ConnectObject is built from the file with ID 1001 and is also listed among the CP's
            // objects.
            Assert.Equal(1001, uprk.ConnectObject.ID);
            Assert.Equal("Сбой УПрК", uprk.ConnectObject.Name);
            Assert.Contains(uprk.ConnectObject, cp.BrileliaObjects);
            BrileliaObject signal = cp.BrileliaObjects.Find(o => o.ID == 2);
            Assert.True(signal.Inverse);
            // Each object points at the buffer that holds it, and that buffer lists it back.
            // Signal 2 sits in the first buffer, command 3 in the second and analog 4 in the
            // third.
            Assert.IsType<BrileliaBufferTS>(signal.ParentTSBuffer);
            Assert.Contains(signal, signal.ParentTSBuffer.BrileliaObjectList);
            Assert.Same(uprk.BrileliaBuffers[0], signal.ParentTSBuffer);
            Assert.Same(uprk.BrileliaBuffers[1], cp.BrileliaObjects.Find(o => o.ID == 3).ParentTUBuffer);
            BrileliaObject analog = cp.BrileliaObjects.Find(o => o.ID == 4);
            Assert.Equal(0.1, analog.TI_Koeff);
            Assert.Same(uprk.BrileliaBuffers[2], analog.ParentTIBuffer);
            Assert.Equal(-1, ((GARVIRELController)host.BrileliaControllers[1]).StatBit);
        }

        [Fact]
        public void ObjectOutsideEveryBufferFailsTheLoad()
        {
            Rig log = new Rig();
            // TS_Address 2 lies just past the only buffer, which starts at 0 with Size 2. Start
            // must log the load failure and name the object.
            BrileliaDriver driver = Driver("<Host ID=\"1\" IP=\"127.0.0.1\"><Controller Type=\"UPrK\" ID=\"1\"><Buffer Type=\"TS\" Address=\"0\" Size=\"2\"/>" +
                "<Object ID=\"1\" Name=\"Вне буфера\" HasTS=\"true\" TS_Address=\"2\"/></Controller></Host>", false, false, log);
            driver.Start();
            driver.Stop();
            Assert.True(log.Logged("Ошибка загрузки конфигурации"));
            Assert.True(log.Logged("Вне буфера"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignalsReachTheArmAndCommandsReachTheAdapter(bool Secure)
        {
            // Secure runs give the adapter the same key as the host. The driver must then decrypt
            // the session key and encrypt every frame, and the rest of the scenario is identical
            // in both modes.
            BrostAdapter.Adapter adapter = new BrostAdapter.Adapter(0, Secure ? BrostAdapter.Adapter.Hex(Key) : null);
            List<string> writes = new List<string>();
            adapter.Output += line => { lock (writes) writes.Add(line); };
            adapter.Start();
            Rig log = new Rig();
            // A free port for the driver's Arm listener, separate from the adapter's port.
            int port = Rig.FreePort();
            // The UPrK, slave 1, has a signal at register 0, bit 1, and a command at register 10,
            // bit 3. The Inter27_5, slave 2, has StatBit -1 and only a command at register 110,
            // bit 1.
            BrileliaDriver driver = Driver("<Host ID=\"1\" IP=\"127.0.0.1\" Port=\"" + adapter.Port + "\" IsSecure=\"" + Secure + "\" Key=\"" + Key + "\">" +
                "<Controller Type=\"UPrK\" ID=\"1\" DatabaseID=\"100\" Name=\"УПрК\">" +
                "<Buffer Type=\"TS\" Address=\"0\" Size=\"2\"/><Buffer Type=\"TU\" Address=\"10\" Size=\"2\"/>" +
                "<Object ID=\"7\" Name=\"ТС\" HasTS=\"true\" TS_Address=\"0\" TS_Bit=\"1\"/>" +
                "<Object ID=\"8\" Name=\"ТУ\" HasTU=\"true\" TU_Address=\"10\" TU_Bit=\"3\"/></Controller>" +
                "<Controller Type=\"Inter27_5\" ID=\"2\" Name=\"Интер\" IsSyncTime=\"true\" StatBit=\"-1\"><Buffer Type=\"TU\" Address=\"110\" Size=\"2\"/>" +
                "<Object ID=\"10\" Name=\"ТУ Интер\" HasTU=\"true\" TU_Address=\"110\" TU_Bit=\"1\"/></Controller></Host>", false, false, log, port);
            driver.Start();
            Arm arm = new Arm(port);
            try
            {
                // A command before the login is ignored; a frame with a bad size or type is
                // dropped and the next one is read.
                arm.Send(SocketMessage.mtTU, "ID=5;State=1;");
                arm.Write("<<<{0000000001}[+00000000x0]x[0000]>>>");
                // The bad type arrives alone, with no next frame behind it.
                Thread.Sleep(100);
                arm.Write("<<<{00000000x1}[+0000000000]x[0000]>>>");
                // Login as ARM_SERVER enables commands. The earlier ID=5 command must leave no
                // trace in the log.
                arm.Send(SocketMessage.cipMsgReserved, "Login=ARM_SERVER;");
                Rig.WaitFor(() => log.Logged("авторизация клиента ARM_SERVER"));
                // Register 0 of slave 1 becomes 1, so bit 1 of signal 7 rises on the next poll and
                // the driver pushes the new state to the Arm.
                adapter.Set(1, 0, new byte[] { 0x00, 0x01 });
                Rig.WaitFor(() => arm.Got("ID=7;State=1;Value=0;Time="));

                arm.Send(SocketMessage.mtTU, "ID=8;State=1;");
                arm.Send(SocketMessage.mtTU, "ID=9;State=1;");
                // Command 8 reaches slave 1 as a function 16 write to register 10 with the bytes
                // 00 03 00 50. ID 9 is in no buffer, so it is only logged.
                Rig.WaitFor(() => { lock (writes) return writes.Exists(w => w.Contains("ID 1, функция 16, регистр 10: 00 03 00 50")); });
                Assert.True(log.Logged("неизвестного объекта ID=9"));
                Assert.False(log.Logged("ID=5"));
                arm.Send(SocketMessage.mtTU, "ID=10;State=1;");
                Rig.WaitFor(() => log.Logged("Выполнение команды ТУ: ТУ Интер [1]"));
                // The Inter controller's command is written to register 588, not to its TU
                // buffer's address 110.
                lock (writes) Assert.Contains(writes, w => w.Contains("ID 2, функция 16, регистр 588"));

                // In answer to mtInit, the Arm receives ID 100, which is the UPrK's DatabaseID,
                // and command 8, both with State 0.
                arm.Send(SocketMessage.mtInit, "");
                Rig.WaitFor(() => arm.Got("ID=100;State=0;"));
                Assert.True(arm.Got("ID=8;State=0;"));
                // Even a reset, rather than a graceful close, must be noticed as the client
                // leaving.
                arm.Close(true);
                Rig.WaitFor(() => log.Logged("отключен клиент ARM_SERVER"));
            }
            finally
            {
                arm.Close();
                driver.Stop();
                adapter.Stop();
            }
        }

        [Fact]
        public void SilentControllerRaisesItsFailureAndLosesTimeSync()
        {
            Rig log = new Rig();
            // Emulate makes the driver answer from the controller's test values, so no adapter
            // runs. Debug traces the frames into LogFile.
            BrileliaDriver driver = Driver("<Host ID=\"1\" IP=\"127.0.0.1\" ControllerReportTimeOut=\"50\" MODBUS_ERROR_COUNT=\"2\">" +
                "<Controller Type=\"Inter27_5\" ID=\"3\" DatabaseID=\"300\" Name=\"Интер\" IsSyncTime=\"true\" StatBit=\"-1\">" +
                "<Buffer Type=\"TI\" Address=\"0\" Size=\"2\"/></Controller></Host>", true, true, log);
            driver.Start();
            try
            {
                BrileliaController controller = driver.BrileliaCPs[0].BrileliaControllerHosts[0].BrileliaControllers[0];
                Rig.WaitFor(() => controller.IsTimeSinchronized());
                // TestConnectionState 0 makes the emulated slave stop answering. The failure
                // object then goes to state 1 and time sync is dropped.
                controller.TestConnectionState = 0;
                Rig.WaitFor(() => log.Logged("Сбой Интер: состояние 1"));
                Assert.False(controller.IsTimeSinchronized());
                // Answers resume, the failure clears, and the time is synchronized again.
                controller.TestConnectionState = 1;
                Rig.WaitFor(() => log.Logged("Сбой Интер: состояние 0"));
                Rig.WaitFor(() => controller.IsTimeSinchronized());
                // The TI buffer at address 0 with Size 2 is read from slave 3 with function 3 as a
                // single register.
                Assert.Contains("Запрос: 03 03 00 00 00 01", File.ReadAllText(driver.LogFile));
            }
            finally
            {
                driver.Stop();
            }
        }
    }
}
