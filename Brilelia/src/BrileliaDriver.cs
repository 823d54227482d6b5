/*
 * Loads the XML configuration into a tree of CPs, adapter hosts, controllers, buffers and objects,
 * opens the server the ARM programs connect to, and starts every CP. Object events from the
 * polling side arrive at BrileliaObjectEventProc, which sends them to all clients and logs them.
 * BrileliaDriverLogProc is the single log path: it raises Log and can also append to a file. From
 * the clients, mtInit re-sends every object's state or value, and mtTU finds a TU object by ID and
 * queues a command on each host that holds its TU buffer. Start must follow construction, and Stop
 * closes the server before stopping the CPs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace Brilelia
{
    /// <summary>
    /// The configuration tree, the server the ARM programs connect to, and the driver's log.
    /// </summary>
    public class BrileliaDriver
    {
        // Время в журнале и в сообщениях АРМ
        internal const string TimeFormat = "dd.MM.yyyy HH:mm:ss.fff";
        private int _Port;
        private bool _Debug;
        private bool _Emulate;
        private bool _LogToFile;
        /// <summary>
        /// Both files sit beside the executable with the same base name; for example, driver.exe
        /// reads driver.xml and writes driver.log.
        /// </summary>
        private string _ConfigFile = Path.ChangeExtension(Application.ExecutablePath, ".xml");
        private string _LogFile = Path.ChangeExtension(Application.ExecutablePath, ".log");
        /// <summary>
        /// Serialises appends, since every host's poll thread logs through BrileliaDriverLogProc.
        /// </summary>
        private object _LogFileLock = new object();
        private List<BrileliaCP> _BrileliaCPs = new List<BrileliaCP>();
        /// <summary>
        /// The ARM server; its events and incoming messages come back through ServerEventProc and
        /// ServerReciveProc.
        /// </summary>
        private BrileliaSocket _BrileliaSocket = new BrileliaSocket();

        //***** СОБЫТИЯ
        public delegate void OnLog(DateTime Time, string Message);
        public event OnLog Log;

        internal BrileliaDriver(int Port, bool Debug, bool Emulate, bool Log)
        {
            _Port = Port;
            _Debug = Debug;
            _Emulate = Emulate;
            _LogToFile = Log;
            // The server gets its port here, before Start calls Open.
            _BrileliaSocket.Port = Port;
            _BrileliaSocket.Event += new BrileliaSocket.OnEvent(ServerEventProc);
            _BrileliaSocket.Recive += new BrileliaSocket.OnRecive(ServerReciveProc);
        }

        internal void Start()
        {
            try
            {
                // A bad file is only logged. The server still opens, and any CPs completed before
                // the error are still started, because each CP joins the list only once it is
                // fully built.
                LoadConfiguration(_ConfigFile);
                BrileliaDriverLogProc("Загружена конфигурация: " + _ConfigFile);
            }
            catch (Exception ex)
            {
                BrileliaDriverLogProc("Ошибка загрузки конфигурации " + _ConfigFile + ": " + ex.Message);
            }
            _BrileliaSocket.Open();
            for (int i = 0; i < _BrileliaCPs.Count; i++)
            {
                _BrileliaCPs[i].Start();
            }
        }

        internal void Stop()
        {
            _BrileliaSocket.Close();
            for (int i = 0; i < _BrileliaCPs.Count; i++)
            {
                _BrileliaCPs[i].Stop();
            }
        }

        /// <summary>
        /// Builds the CP tree from the file. Attribute names are property names; a controller's
        /// Type is its class and a buffer's Type is TS, TU or TI.
        /// </summary>
        internal void LoadConfiguration(string FileName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(FileName);
            // Clearing first makes a reload replace the tree rather than add to it.
            _BrileliaCPs.Clear();
            // Only direct children are taken at each level: CP holds Host, Host holds Controller,
            // and Controller holds Buffer and Object elements.
            foreach (XmlElement cpElement in document.DocumentElement.SelectNodes("CP"))
            {
                BrileliaCP cp = Fill(new BrileliaCP(), cpElement);
                cp.Parent = this;
                foreach (XmlElement hostElement in cpElement.SelectNodes("Host"))
                {
                    BrileliaControllerHost host = Fill(new BrileliaControllerHost(), hostElement);
                    host.Parent = cp;
                    cp.BrileliaControllerHosts.Add(host);
                    foreach (XmlElement controllerElement in hostElement.SelectNodes("Controller"))
                    {
                        // Controller types resolve inside the Brilelia namespace. GetType with
                        // true throws on an unknown name, and CreateInstance with true also
                        // accepts a non-public constructor.
                        BrileliaController controller = Fill((BrileliaController)Activator.CreateInstance(
                            Type.GetType("Brilelia." + controllerElement.GetAttribute("Type"), true), true), controllerElement);
                        controller.Parent = host;
                        host.BrileliaControllers.Add(controller);
                        // All buffers are built before any object, so AddToBuffer can find them
                        // whatever the element order in the file.
                        foreach (XmlElement bufferElement in controllerElement.SelectNodes("Buffer"))
                        {
                            // The Type attribute is a suffix, so Type="TU" makes a
                            // BrileliaBufferTU; this overload needs a public parameterless
                            // constructor.
                            controller.BrileliaBuffers.Add(Fill((BrileliaBuffer)Activator.CreateInstance(
                                Type.GetType("Brilelia.BrileliaBuffer" + bufferElement.GetAttribute("Type"), true)), bufferElement));
                        }
                        foreach (XmlElement objectElement in controllerElement.SelectNodes("Object"))
                        {
                            BrileliaObject brileliaObject = Fill(new BrileliaObject(), objectElement);
                            // Objects go into the CP's flat list, which mtInit and mtTU search;
                            // the controller reaches them only through its buffers.
                            brileliaObject.Parent = cp;
                            cp.BrileliaObjects.Add(brileliaObject);
                            // An object may have any mix of TS, TU and TI, and each kind needs a
                            // buffer of that kind covering its address, or loading stops with an
                            // exception.
                            if (brileliaObject.HasTS)
                                brileliaObject.ParentTSBuffer = AddToBuffer(controller, typeof(BrileliaBufferTS), brileliaObject.TS_Address, brileliaObject);
                            if (brileliaObject.HasTU)
                                brileliaObject.ParentTUBuffer = AddToBuffer(controller, typeof(BrileliaBufferTU), brileliaObject.TU_Address, brileliaObject);
                            if (brileliaObject.HasTI)
                                brileliaObject.ParentTIBuffer = AddToBuffer(controller, typeof(BrileliaBufferTI), brileliaObject.TI_Address, brileliaObject);
                        }
                        // Each controller gets its own connection object with the controller's
                        // DatabaseID as ID, and CheckPollResult drives its state.
                        controller.ConnectObject = new BrileliaObject();
                        controller.ConnectObject.ID = controller.DatabaseID;
                        controller.ConnectObject.Name = controller.ConnectObjectName();
                        controller.ConnectObject.Parent = cp;
                        // Putting it in the CP list lets clients receive it like any other object,
                        // including on mtInit.
                        cp.BrileliaObjects.Add(controller.ConnectObject);
                    }
                }
                _BrileliaCPs.Add(cp);
            }
        }

        /// <summary>
        /// Sets each attribute on the property of the same name, public or not; Type is skipped
        /// because it already chose the class. Values convert with the invariant culture, so
        /// Port="502" becomes the int 502 and a decimal needs a dot. Enum values parse by name or
        /// number, case-sensitively. An attribute with no matching property throws, naming itself
        /// and the element.
        /// </summary>
        static T Fill<T>(T Target, XmlElement Element)
        {
            foreach (XmlAttribute attribute in Element.Attributes)
            {
                if (attribute.Name == "Type") continue;
                PropertyInfo property = Target.GetType().GetProperty(attribute.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property == null) throw new Exception("Неизвестный параметр " + attribute.Name + " в <" + Element.Name + ">");
                property.SetValue(Target, property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, attribute.Value)
                    : Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture), null);
            }
            return Target;
        }

        /// <summary>
        /// Puts the object into the controller's buffer of that kind whose range holds the address.
        /// </summary>
        static BrileliaBuffer AddToBuffer(BrileliaController Controller, Type BufferType, int Address, BrileliaObject BrileliaObject)
        {
            // The range is half-open: a buffer at Address 100 with Size 16 covers 100 to 115, so
            // address 116 needs another buffer. When ranges overlap, the first match in list order
            // wins.
            BrileliaBuffer buffer = Controller.BrileliaBuffers.Find(b => b.GetType() == BufferType && Address >= b.Address && Address < b.Address + b.Size);
            if (buffer == null) throw new Exception("Нет буфера для объекта " + BrileliaObject.Name);
            // The buffer is also returned so the caller can store it on the object as its parent
            // buffer of that kind.
            buffer.BrileliaObjectList.Add(BrileliaObject);
            return buffer;
        }

        internal void BrileliaDriverLogProc(string Message)
        {
            // One timestamp serves both the event and the file line.
            DateTime time = DateTime.Now;
            // Raised on the caller's thread; MainForm moves it to the UI thread itself.
            if (Log != null) Log(time, Message);
            if (_LogToFile)
            {
                lock (_LogFileLock)
                {
                    try
                    {
                        // Each call opens, appends and closes the file. An I/O error is swallowed
                        // by the empty catch, so file logging never throws to the caller.
                        File.AppendAllText(_LogFile, time.ToString(TimeFormat, CultureInfo.InvariantCulture) + " " + Message + Environment.NewLine);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Sends an object's state (TS, with Time) or value (TI, State -1 and no Time) to every ARM
        /// client. IsInit marks the re-sends asked for by mtInit, which are not logged.
        /// </summary>
        internal void BrileliaObjectEventProc(BrileliaObject BrileliaObject, long State, double Value, DateTime? Time, bool IsInit)
        {
            // With no Time the field is sent empty; for example, a TI value gives
            // "ID=7;State=-1;Value=12.5;Time=;".
            string time = Time.HasValue ? Time.Value.ToString(TimeFormat, CultureInfo.InvariantCulture) : "";
            string data = "ID=" + BrileliaObject.ID.ToString() + ";State=" + State.ToString() + ";Value=" + Value.ToString(CultureInfo.InvariantCulture) +
                ";Time=" + time + ";";
            // Both TS and TI go to every client as mtTS messages; the State and Time fields tell
            // them apart.
            _BrileliaSocket.SendAll(_BrileliaSocket.MakeContactMessage(SocketMessage.mtTS, data));
            if (!IsInit)
                BrileliaDriverLogProc(BrileliaObject.Name + ": " + (Time.HasValue ? "состояние " + State.ToString() + " (" + time + ")" : "значение " + Value.ToString()));
        }

        /// <summary>
        /// Server events are only logged; values not listed here are ignored.
        /// </summary>
        void ServerEventProc(ClientObject ClientObject, ServerEvent ServerEvent)
        {
            switch (ServerEvent)
            {
                case ServerEvent.Opened: BrileliaDriverLogProc("АРМ: сервер открыт на порту " + _Port.ToString()); break;
                case ServerEvent.PortBusy: BrileliaDriverLogProc("АРМ: порт " + _Port.ToString() + " занят"); break;
                case ServerEvent.ClientConnected: BrileliaDriverLogProc("АРМ: подключен клиент " + ClientObject.Name); break;
                case ServerEvent.ClientAuthorization: BrileliaDriverLogProc("АРМ: авторизация клиента " + ClientObject.Name); break;
                case ServerEvent.ClientDisconnected: BrileliaDriverLogProc("АРМ: отключен клиент " + ClientObject.Name); break;
            }
        }

        void ServerReciveProc(ClientObject ClientObject, SocketMessage SocketMessage, string Data)
        {
            try
            {
                if (SocketMessage == SocketMessage.mtInit)
                {
                    BrileliaDriverLogProc("АРМ: запрос состояния от " + ClientObject.Name);
                    foreach (BrileliaCP cp in _BrileliaCPs)
                    {
                        foreach (BrileliaObject brileliaObject in cp.BrileliaObjects)
                        {
                            // A TI object sends its value with State -1. An object with TS, or
                            // with no TI at all, sends its state stamped now, so an object with
                            // both TI and TS sends two messages and every object sends at least
                            // one.
                            if (brileliaObject.HasTI)
                                BrileliaObjectEventProc(brileliaObject, -1, brileliaObject.Value, null, true);
                            if (brileliaObject.HasTS || !brileliaObject.HasTI)
                                BrileliaObjectEventProc(brileliaObject, brileliaObject.State, 0, DateTime.Now, true);
                        }
                    }
                }
                else if (SocketMessage == SocketMessage.mtTU)
                {
                    // ID and State come from the message's key=value fields; a conversion failure
                    // throws and is logged by the catch at the end.
                    int id = Convert.ToInt32(BrileliaSocket.GetParamFromString(Data, "ID"));
                    BrileliaCommand command = new BrileliaCommand();
                    command.State = Convert.ToInt32(BrileliaSocket.GetParamFromString(Data, "State"));
                    foreach (BrileliaCP cp in _BrileliaCPs)
                    {
                        foreach (BrileliaObject brileliaObject in cp.BrileliaObjects)
                        {
                            // The search does not stop at a match, so with duplicate IDs the last
                            // TU object found wins; objects without TU are never chosen.
                            if (brileliaObject.ID == id && brileliaObject.HasTU) command.BrileliaObject = brileliaObject;
                        }
                    }
                    if (command.BrileliaObject == null)
                    {
                        BrileliaDriverLogProc("АРМ: команда ТУ для неизвестного объекта ID=" + id.ToString());
                        return;
                    }
                    BrileliaDriverLogProc("АРМ: команда ТУ " + command.BrileliaObject.Name + " [" + command.State.ToString() + "]");
                    foreach (BrileliaCP cp in _BrileliaCPs)
                    {
                        foreach (BrileliaControllerHost host in cp.BrileliaControllerHosts)
                        {
                            // Queued on every host that has a controller holding the object's TU
                            // buffer; that host's poll thread then writes it.
                            if (host.BrileliaControllers.Exists(c => c.BrileliaBuffers.Contains(command.BrileliaObject.ParentTUBuffer)))
                                host.AddCommand(command);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while handling one message is logged and does not reach the server.
                BrileliaDriverLogProc("АРМ: ошибка обработки сообщения: " + ex.Message);
            }
        }

        internal List<BrileliaCP> BrileliaCPs
        {
            get { return _BrileliaCPs; }
            set { _BrileliaCPs = value; }
        }
        internal string ConfigFile
        {
            get { return _ConfigFile; }
            set { _ConfigFile = value; }
        }
        internal string LogFile
        {
            get { return _LogFile; }
            set { _LogFile = value; }
        }
        /// <summary>
        /// When set, TCPModbus logs every request and reply frame in hex.
        /// </summary>
        internal bool Debug
        {
            get { return _Debug; }
            set { _Debug = value; }
        }
        /// <summary>
        /// When set, hosts skip connecting and TCPModbus builds replies from the controllers' test
        /// values.
        /// </summary>
        internal bool Emulate
        {
            get { return _Emulate; }
            set { _Emulate = value; }
        }
    }
}
