/*
 * Keeps one TCP link to an adapter and polls its controllers on a background thread that Start
 * creates and Stop ends. Each round of Poll reconnects if the socket is missing or down, unless
 * the driver emulates. It then goes through the controllers in list order: it hands each one the
 * queued commands whose object's TU buffer it holds, synchronises its time when needed, and passes
 * its two reads to CheckPollResult. AddCommand and the poll thread share _BrileliaCommands under a
 * lock on that list. Connect replaces the socket, and for a secure adapter it also stores the
 * received session key in _AES128_SESSION_KEY.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace Brilelia
{
    /// <summary>
    /// One BROST adapter: its TCP link and the controllers behind it, polled in turn on the
    /// host's own thread.
    /// </summary>
    public class BrileliaControllerHost
    {
        private int _ID;
        private string _IP;
        /// <summary>
        /// Default used when the configuration gives no Port attribute, since Fill only sets the
        /// attributes present.
        /// </summary>
        private int _Port = 502;
        private bool _IsSecure = false;
        private string _Key;
        /// <summary>
        /// Milliseconds. It bounds the connect wait and the wait for the first byte of the session
        /// key, and it is also the pause after a failed connect.
        /// </summary>
        private int _ControllerReportTimeOut = 1000;
        private int _TCPTimeout1 = 1000;
        /// <summary>
        /// Milliseconds of quiet that end a reply once its first byte has arrived;
        /// TCPModbus.Receive uses it this way.
        /// </summary>
        private int _TCPTimeout2 = 50;
        private int _MODBUS_ERROR_COUNT = 3;
        private Socket _BrileliaSocket = null;
        /// <summary>
        /// Set only by a secure Connect, and then always 16 bytes, because Connect drops the link
        /// on any other length.
        /// </summary>
        private byte[] _AES128_SESSION_KEY;
        private BrileliaCP _Parent;
        private List<BrileliaController> _BrileliaControllers = new List<BrileliaController>();
        private List<BrileliaCommand> _BrileliaCommands = new List<BrileliaCommand>();
        private Thread _PollThread;
        /// <summary>
        /// Volatile so the poll thread sees Stop's write without a lock; it is checked before each
        /// round and between controllers.
        /// </summary>
        private volatile bool _Working = false;

        internal BrileliaControllerHost()
        {
        }

        internal void Start()
        {
            // Set before the thread starts so the first loop check passes.
            _Working = true;
            _PollThread = new Thread(Poll);
            // A background thread does not keep the process alive if Stop is never called.
            _PollThread.IsBackground = true;
            _PollThread.Start();
        }

        internal void Stop()
        {
            _Working = false;
            // Joining first lets the poll thread finish its current exchange before the socket is
            // closed under it.
            if (_PollThread != null) _PollThread.Join();
            if (_BrileliaSocket != null) _BrileliaSocket.Close();
        }

        /// <summary>
        /// Queues a command; the poll thread hands it to the controller that owns its TU buffer.
        /// </summary>
        internal void AddCommand(BrileliaCommand BrileliaCommand)
        {
            // The poll thread takes commands out of this list under the same lock.
            lock (_BrileliaCommands) _BrileliaCommands.Add(BrileliaCommand);
        }

        void Log(string Message)
        {
            // Every host message goes through the driver's single log, prefixed with this
            // adapter's IP.
            Parent.Parent.BrileliaDriverLogProc("БРОСТ: " + IP + "; " + Message);
        }

        /// <summary>
        /// Connects to the adapter; a secure adapter first sends the session key under the
        /// host's AES256 key.
        /// </summary>
        void Connect()
        {
            // The old socket is closed and the field cleared before anything can throw, so a
            // failed attempt leaves null and the next round tries again.
            if (_BrileliaSocket != null) _BrileliaSocket.Close();
            _BrileliaSocket = null;
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult connect = socket.BeginConnect(IP, Port, null, null);
            // BeginConnect with a timed wait caps the connect at ControllerReportTimeOut ms
            // instead of the system's own connect timeout.
            if (!connect.AsyncWaitHandle.WaitOne(ControllerReportTimeOut))
            {
                socket.Close();
                throw new Exception("Адаптер не отвечает");
            }
            socket.EndConnect(connect);
            if (IsSecure)
            {
                // Key holds two hex digits per byte, so 64 digits give 32 bytes; for example
                // "0A1F" would give 0x0A, 0x1F.
                byte[] key = new byte[Key.Length / 2];
                for (int i = 0; i < key.Length; i++) key[i] = Convert.ToByte(Key.Substring(i * 2, 2), 16);
                // The adapter sends the encrypted session key unasked right after connecting; it
                // is read with the same first-byte and quiet timeouts as a Modbus reply.
                _AES128_SESSION_KEY = AES256.Decrypt(TCPModbus.Receive(socket, ControllerReportTimeOut, TCPTimeout2), key);
                // A failed decrypt or a key that is not 16 bytes leaves nothing to encrypt
                // requests with, so the link is dropped.
                if (_AES128_SESSION_KEY == null || _AES128_SESSION_KEY.Length != 16)
                {
                    socket.Close();
                    throw new Exception("Не получен сеансовый ключ");
                }
            }
            // The field is set only after the whole handshake, so the poll loop never sees a
            // half-made link.
            _BrileliaSocket = socket;
            Log("Соединение установлено");
        }

        void Poll()
        {
            while (_Working)
            {
                // In emulation no socket is needed, because TCPModbus builds the replies itself.
                if (!Parent.Parent.Emulate && (_BrileliaSocket == null || !_BrileliaSocket.Connected))
                {
                    try
                    {
                        Connect();
                    }
                    catch (Exception ex)
                    {
                        Log("Ошибка соединения: " + ex.Message);
                        // Pausing here stops a dead adapter being retried without a break; the
                        // loop still goes on to poll the controllers this round.
                        Thread.Sleep(ControllerReportTimeOut);
                    }
                }
                // Checking _Working per controller lets Stop return without waiting for the rest
                // of the list.
                for (int i = 0; i < _BrileliaControllers.Count && _Working; i++)
                {
                    BrileliaController controller = _BrileliaControllers[i];
                    List<BrileliaCommand> commands;
                    lock (_BrileliaCommands)
                    {
                        // Matching is by the object's TU buffer, so a command goes only to the
                        // controller whose buffers include it.
                        commands = _BrileliaCommands.FindAll(c => controller.BrileliaBuffers.Contains(c.BrileliaObject.ParentTUBuffer));
                        // This runs inside the same lock as FindAll, so no command can be added
                        // between the two, and each command is taken exactly once.
                        _BrileliaCommands.RemoveAll(c => commands.Contains(c));
                    }
                    foreach (BrileliaCommand command in commands)
                    {
                        try
                        {
                            // Each command is tried on its own; a failed one is logged and not
                            // retried.
                            controller.Write(command);
                        }
                        catch (Exception ex)
                        {
                            Log("Ошибка выполнения команды ТУ: " + command.BrileliaObject.Name + ": " + ex.Message);
                        }
                    }
                    // CheckPollResult clears the sync flag on a timeout, so a controller that
                    // comes back after a lost link is synchronised again before its next polls.
                    if (!controller.IsTimeSinchronized()) controller.SinchronizeTime();
                    CheckPollResult(controller, controller.Poll());
                    CheckPollResult(controller, controller.PollTI());
                }
                // The pause between rounds also keeps the loop from spinning when the host has no
                // controllers.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A good read is decoded; Timeout raises the controller's connection failure object and a
        /// good read after it clears the object.
        /// </summary>
        void CheckPollResult(BrileliaController Controller, ModbusResult PollResult)
        {
            // Null means nothing was read this time, and the connection state stays as it is.
            if (PollResult == null) return;
            int connectState;
            if (PollResult.State == RWState.ReadOK)
            {
                Controller.AnalizePollResult(PollResult);
                connectState = 0;
            }
            else if (PollResult.State == RWState.Timeout)
            {
                Controller.ClearTimeSynchronizationFlag();
                connectState = 1;
            }
            else return;
            // Only a change is reported. For example, three timeouts in a row send one event with
            // state 1, and the next ReadOK sends state 0.
            if (Controller.ConnectObject.State != connectState)
            {
                Controller.ConnectObject.State = connectState;
                // Sent with value 0, the current time and IsInit false, so the change is also
                // logged.
                Parent.Parent.BrileliaObjectEventProc(Controller.ConnectObject, connectState, 0, DateTime.Now, false);
            }
        }

        /// <summary>
        /// The order of this list is the poll order within a round.
        /// </summary>
        internal List<BrileliaController> BrileliaControllers
        {
            get { return _BrileliaControllers; }
            set { _BrileliaControllers = value; }
        }
        internal BrileliaCP Parent
        {
            get { return _Parent; }
            set { _Parent = value; }
        }
        internal Socket BrileliaSocket
        {
            get { return _BrileliaSocket; }
            set { _BrileliaSocket = value; }
        }
        internal byte[] AES128_SESSION_KEY
        {
            get { return _AES128_SESSION_KEY; }
            set { _AES128_SESSION_KEY = value; }
        }
        internal int ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        internal string IP
        {
            get { return _IP; }
            set { _IP = value; }
        }
        internal int Port
        {
            get { return _Port; }
            set { _Port = value; }
        }
        internal bool IsSecure
        {
            get { return _IsSecure; }
            set { _IsSecure = value; }
        }
        /// <summary>
        /// The adapter's AES256 key, 64 hex digits.
        /// </summary>
        internal string Key
        {
            get { return _Key; }
            set { _Key = value; }
        }
        internal int ControllerReportTimeOut
        {
            get { return _ControllerReportTimeOut; }
            set { _ControllerReportTimeOut = value; }
        }
        internal int TCPTimeout1
        {
            get { return _TCPTimeout1; }
            set { _TCPTimeout1 = value; }
        }
        internal int TCPTimeout2
        {
            get { return _TCPTimeout2; }
            set { _TCPTimeout2 = value; }
        }
        internal int MODBUS_ERROR_COUNT
        {
            get { return _MODBUS_ERROR_COUNT; }
            set { _MODBUS_ERROR_COUNT = value; }
        }
    }
}
