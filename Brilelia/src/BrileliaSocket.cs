/*
 * Runs a TCP listener that accepts clients, keeps them in a list guarded by
 * ClientsArrayLockObject, and exchanges Windows-1251 text frames with them. Open binds the port,
 * starts a two-second pulse timer and an accept chain. Each accepted client gets a receive loop in
 * ReadCallback, which appends bytes to the client's Data and hands it to ParseSocketData.
 * ParseSocketData cuts out complete frames and dispatches them through MakeSocketEvent to the
 * Event and Recive subscribers. A login frame can claim one of two names, each held by one client
 * at a time. Sends are fire-and-forget, and dead peers are found by the receive side.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using System.Threading;

namespace Brilelia
{
    public class BrileliaSocket
    {
        /// <summary>
        /// Created in Open and started only if binding succeeds; stopped in Close.
        /// </summary>
        private System.Timers.Timer _WorkTimer;

        /// <summary>
        /// Must be set before Open, the only place it is read.
        /// </summary>
        public int Port;

        public Socket Socket = null;
        /// <summary>
        /// Checked every 2000 ms, so a client sees gaps of 10 to 12 seconds between pulses.
        /// </summary>
        public int PulseTimeout = 10000; // 10 секунд
        

        
        //***** СОБЫТИЯ
        public delegate void OnEvent(ClientObject ClientObject, ServerEvent ServerEvent);
        /// <summary>
        /// Both events are raised on socket or timer callback threads, some while
        /// ClientsArrayLockObject is held.
        /// </summary>
        public event OnEvent Event;
        public delegate void OnRecive(ClientObject ClientObject, SocketMessage SocketMessage, string Data);
        public event OnRecive Recive;

        /// <summary>
        /// Holds ClientObject entries; every add, remove and clear happens under
        /// ClientsArrayLockObject.
        /// </summary>
        private ArrayList _Clients = new ArrayList(0);
        public object ClientsArrayLockObject = new object();

        public BrileliaSocket()
        {
        }

        /// <summary>
        /// Does not take the lock itself, so callers should hold ClientsArrayLockObject, as
        /// MakeSocketEvent does.
        /// </summary>
        public bool IsARM_SERVERConnected()
        {
            for (int i = 0; i < _Clients.Count; i++)
            {
                ClientObject ClientObject = (ClientObject)_Clients[i];
                if (ClientObject.Name == "ARM_SERVER")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same lock rule as IsARM_SERVERConnected.
        /// </summary>
        public bool IsARM_TMConnected()
        {
            for (int i = 0; i < _Clients.Count; i++)
            {
                ClientObject ClientObject = (ClientObject)_Clients[i];
                if (ClientObject.Name == "ARM_TM")
                {
                    return true;
                }
            }
            return false;
        }

        void WorkTimerElapsed(object sender, EventArgs e)
        {
           
            lock (ClientsArrayLockObject)
            {
                int i = 0;
                while (i< _Clients.Count)
                {
                    try
                    {
                        ClientObject ClientObject = (ClientObject)_Clients[i];
                        // CompareTo below 1 means the last pulse is at or before now minus
                        // PulseTimeout; a pulse sent at 12:00:00.000 qualifies again from
                        // 12:00:10.000.
                        if (ClientObject.LastPulseSendDateTime.CompareTo(DateTime.Now.AddMilliseconds(-PulseTimeout)) < 1)
                        {
                            ClientObject.LastPulseSendDateTime = DateTime.Now;
                            // The pulse is a bare dash, not a frame; ParseSocketData strips
                            // leading dashes from incoming data.
                            Send(ClientObject.Socket, "-");
                        }
                    }
                    catch { }
                    i++;
                }
            }
        }

        public void Open()
        {
            _WorkTimer = new System.Timers.Timer();
            _WorkTimer.Interval = 2000;
            _WorkTimer.Elapsed +=new System.Timers.ElapsedEventHandler(WorkTimerElapsed);
            IPEndPoint iP = new IPEndPoint(IPAddress.Any, Port);
            Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // All socket work goes through Begin/End calls, so the non-blocking mode does not
            // affect the flow.
            Socket.Blocking = false;
            try
            {
                Socket.Bind(iP);
                // A backlog of 1 limits only pending connections; accepted clients are not capped.
                Socket.Listen(1);
                CallServerEvent(null, ServerEvent.Opened);

                _WorkTimer.Start();
                Socket.BeginAccept(new AsyncCallback(AcceptCallback), Socket);
            }
            catch
            {
                // On failure the timer exists but was never started, and no accept is pending.
                Socket.Close();
                CallServerEvent(null, ServerEvent.PortBusy);
            }
        }

        void CallServerRecive(ClientObject ClientObject, SocketMessage SocketMessage, string Data)
        {
            if (Recive != null)
            {
                Recive(ClientObject, SocketMessage, Data);
            }
        }

        void CallServerEvent(ClientObject ClientObject, ServerEvent ServerEvent)
        {
            if (Event != null)
            {
                Event(ClientObject, ServerEvent);
            }
        }

        /// <summary>
        /// Each completed accept adds the client, re-arms the accept, raises ClientConnected and
        /// starts the client's receive loop.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                Socket listener = (Socket)ar.AsyncState;
                Socket handler = listener.EndAccept(ar);

                ClientObject ClientObject = new ClientObject();
                ClientObject.Socket = handler;
                lock (ClientsArrayLockObject)
                {
                    _Clients.Add(ClientObject);
                }
                // Re-armed before the event so a slow handler does not delay the next accept;
                // after Close, EndAccept throws and the catch ends the chain.
                listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                CallServerEvent(ClientObject, ServerEvent.ClientConnected);
                
                handler.BeginReceive( ClientObject.buffer, 0, ClientObject.BufferSize, 0, new AsyncCallback(ReadCallback), ClientObject);
            }
            catch{}
        }

        public void ReadCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the handler socket
                // from the asynchronous state object.
                ClientObject ClientObject = (ClientObject)ar.AsyncState;
                Socket handler = ClientObject.Socket;

                // Read data from the client socket. 
                int bytesRead = handler.EndReceive(ar);
                // Zero bytes means the peer closed the connection in an orderly way.
                if (bytesRead > 0)
                {
                    // There  might be more data, so store the data received so far.
                    ClientObject.Data += System.Text.Encoding.GetEncoding(1251).GetString(ClientObject.buffer, 0, bytesRead);

                    // Data starts as null, and += treats null as empty; code page 1251 is
                    // single-byte, so a chunk boundary cannot split a character.
                    ParseSocketData(ClientObject);

                    // Get the rest of the data.
                    handler.BeginReceive(ClientObject.buffer, 0, ClientObject.BufferSize, 0, new AsyncCallback(ReadCallback), ClientObject);
                }
                else
                {
                    ClientDisconnect(ClientObject);
                }
            }
            catch
            {
                // Also reached when ClientDisconnect or Close closes the socket under a pending
                // receive; by then the client is gone from the list, so this second call changes
                // nothing.
                ClientDisconnect((ClientObject)ar.AsyncState);
            }
        }

        /// <summary>
        /// Raises no ClientDisconnected events for the clients it closes.
        /// </summary>
        public void Close()
        {
			try
			{
				lock (ClientsArrayLockObject)
				{
                    for (int i = 0; i < _Clients.Count; i++)
                    {
                        ClientObject ClientObject = (ClientObject)_Clients[i];
                        try { ClientObject.Socket.Shutdown(SocketShutdown.Both); } catch { }
                        ClientObject.Socket.Close();
                    }
                    _Clients.Clear();
					Socket.Close();
					_WorkTimer.Stop();
				}
			} catch {}
        }

        /// <summary>
        /// Expects frames shaped like
        /// "&lt;&lt;&lt;{0000000012}[+0000000007]Login=ARM_TM[0000]&gt;&gt;&gt;": a 10-digit body
        /// length, a signed 10-digit type, the body and a 9-character trailer. An incomplete frame
        /// returns with Data unchanged, so the next read appends to it.
        /// </summary>
        void ParseSocketData(ClientObject ClientObject)
        {
            string TmpStr = ClientObject.Data;
            ClientObject.ParsedData = "";

            try
            {
                TmpStr = TmpStr.TrimStart(new char[] { '-' });
                // Data holding only pulse dashes is discarded.
                if (TmpStr.Length == 0)
                {
                    ClientObject.Data = "";
                    return;
                }
                int N = TmpStr.IndexOf("<<<");
                // Text before "<<<" is skipped, but it is written back to Data only once a whole
                // frame is parsed.
                if (N == -1) return;
                TmpStr = TmpStr.Substring(N);
                if (TmpStr.Length < 15) return;
                N = TmpStr.IndexOf("}");
                // The closing brace must sit at index 14, right after "<<<{" and ten digits.
                if (N != 14) return;

                int message_size = Convert.ToInt32(TmpStr.Substring(4, 10));
                TmpStr = TmpStr.Substring(15);

                if (TmpStr.Length < 13) return;

                N = TmpStr.IndexOf("]");
                if (N != 12) return;

                // Takes the sign and ten digits together, so negative types parse as well.
                int message_type = Convert.ToInt32((TmpStr.Substring(1, 11)));
                TmpStr = TmpStr.Substring(13);

                // The 9 trailer characters must have arrived, but their content is never checked.
                if (TmpStr.Length < message_size + 9) return;

                string Param = TmpStr.Substring(0, message_size);
                TmpStr = TmpStr.Substring(message_size + 9);
                // Data keeps only what follows this frame, before dispatch.
                ClientObject.Data = TmpStr;

                MakeSocketEvent(ClientObject, (SocketMessage)message_type, Param);
            }
            catch {
                // When the digits fail to convert, the search starts at 1 so the current marker is
                // not found again, and Data resumes at the next frame or is emptied.
                int NextFrame = TmpStr.IndexOf("<<<", 1);
                ClientObject.Data = NextFrame == -1 ? "" : TmpStr.Substring(NextFrame);
            }
            // Recursing on the stored remainder handles several frames delivered by one read.
            if (TmpStr.Length > 0) ParseSocketData(ClientObject);
        }

        public void MakeSocketEvent(ClientObject ClientObject, SocketMessage SocketMessage, string Data)
        {
            switch (SocketMessage)
            {
                case SocketMessage.cipMsgReserved:
                    // The lock is re-entrant on the same thread, so ClientDisconnect can take it
                    // again inside.
                    lock (ClientsArrayLockObject)
                    {
                        switch (GetParamFromString(Data, "Login"))
                        {
                            case "ARM_SERVER":
                                // A second ARM_SERVER login drops the new connection and skips
                                // ClientAuthorization.
                                if (IsARM_SERVERConnected())
                                {
                                    this.ClientDisconnect(ClientObject);
                                    return;
                                }
                                ClientObject.Name = "ARM_SERVER";
                                CallServerEvent(ClientObject, ServerEvent.ClientConnected);
                                break;
                            case "ARM_TM":
                                if (IsARM_TMConnected())
                                {
                                    this.ClientDisconnect(ClientObject);
                                    return;
                                }
                                ClientObject.Name = "ARM_TM";
                                CallServerEvent(ClientObject, ServerEvent.ClientConnected);
                                break;
                        }
                    }
                    // Raised for any login, including names other than the two known ones, which
                    // leave Name null.
                    CallServerEvent(ClientObject, ServerEvent.ClientAuthorization);
                    break;
                // Only clients with an accepted login may send mtTU; mtInit is forwarded from
                // anyone, and other types are ignored.
                case SocketMessage.mtTU: if (ClientObject.Name != null) CallServerRecive(ClientObject, SocketMessage.mtTU, Data); break;
                case SocketMessage.mtInit: CallServerRecive(ClientObject, SocketMessage.mtInit, Data); break;
            }
        }

        public string MakeContactMessage( SocketMessage SocketMessage, string data)
        {
            // A negative value formats with its own minus sign, so this part is always 11
            // characters, as ParseSocketData expects.
            string Sign = (int)SocketMessage <0 ? "" : "+";
            // For data "abc" and type 5 this gives "<<<{0000000003}[+0000000005]"; Length counts
            // characters, which match bytes under code page 1251.
            String Header = "<<<{" + data.Length.ToString("0000000000") + "}[" + Sign +((int)SocketMessage).ToString("0000000000") + "]";
            String Trailer = "[0000]>>>";
            
            return Header + data + Trailer;
        }

        /// <summary>
        /// Encodes once and sends the same buffer to every client; the text is sent as given, so
        /// callers frame it with MakeContactMessage.
        /// </summary>
        public void SendAll(string data)
        {
            byte[] byteData = System.Text.Encoding.GetEncoding(1251).GetBytes(data);
			try
			{
				lock (ClientsArrayLockObject)
				{
                    for (int i = 0; i < _Clients.Count; i++)
                    {
                        ClientObject ClientObject = (ClientObject)_Clients[i];
						ClientObject.Socket.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), ClientObject.Socket);
					}
				}
			}
			catch {}
        }

        public void SendAll(byte[] data)
        {
            try
            {
				lock (ClientsArrayLockObject)
				{
                    for (int i = 0; i < _Clients.Count; i++)
                    {
                        ClientObject ClientObject = (ClientObject)_Clients[i];
						ClientObject.Socket.BeginSend(data, 0, data.Length, 0, new AsyncCallback(SendCallback), ClientObject.Socket);
					}
				}
			}
			catch {}
        }

        public void Send(Socket client, string data)
        {
            byte[] byteData = System.Text.Encoding.GetEncoding(1251).GetBytes(data);
            try
            {
                client.BeginSend(byteData, 0, byteData.Length, 0,new AsyncCallback(SendCallback), client);
			}
			catch {}
        }

        void Send(Socket client, byte[] data)
        {
            try
            {
                client.BeginSend(data, 0, data.Length, 0,new AsyncCallback(SendCallback), client);
			}
			catch {}
        }

        /// <summary>
        /// Send failures are swallowed; a dead connection is noticed by ReadCallback instead.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            Socket handler = null;
            try
            {
                handler = (Socket)ar.AsyncState;
                handler.EndSend(ar);
            }
            catch
            {
            }
        }

        public void ClientDisconnect(ClientObject ClientObject)
        {
			try
			{
				lock (ClientsArrayLockObject)
				{
                    int Index = 0;
                    // When the client is not in the list, Index runs past the end, the indexer
                    // throws and the outer catch ends the call, so repeat calls have no effect.
                    while (_Clients.Count > 0)
                    {
                        ClientObject ClientObject1 = (ClientObject)_Clients[Index];
                        if (ClientObject1 == ClientObject)
                        {
                            _Clients.RemoveAt(Index);
                            // Subscribers see the event while the lock is held and before the
                            // socket is closed.
                            CallServerEvent(ClientObject, ServerEvent.ClientDisconnected);
                            try { ClientObject.Socket.Shutdown(SocketShutdown.Both); } catch { }
                            ClientObject.Socket.Close();
                            return;
                        }
                        Index++;
                    }
                }
            }
            catch {}
        }

		public static bool GetSubstringsFromString(string Source, string Separator, out string[] SubstringsList)
		{
			// Empty pieces are dropped, so "a;;b" yields two entries.
			SubstringsList = Source.Split(new string[] {Separator}, StringSplitOptions.RemoveEmptyEntries);
			return SubstringsList.Length > 1;
		}

		public static string GetParamFromString(string ParamsStr, string ParamName)
		{
			string[] ParamsList;
			// For "Login=ARM_TM;Pwd=1", asking for "Login" returns "ARM_TM"; "Login=" yields one
			// piece and is skipped, and "a=b=c" returns "b".
			GetSubstringsFromString(ParamsStr, ";", out ParamsList);
			string[] ParamsValues;
			foreach (string Param in ParamsList)
			{
				if (!GetSubstringsFromString(Param, "=", out ParamsValues)) continue;
				if (ParamsValues[0] == ParamName) return ParamsValues[1];
			}
			return "";
		}
    }
}
