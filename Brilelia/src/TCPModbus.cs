/*
 * Builds Modbus RTU request frames with a CRC, sends them over a host's socket, optionally under
 * AES128, and collects the reply by timing. ReadBuffer and WriteMultipleRegisters shape the frame
 * and hand it to Exchange. Exchange traces it, drops stale input, sends, receives, and on a secure
 * link decrypts the reply and trims it to its Modbus length. CheckForError, CheckCRC and
 * CheckContent let callers judge the returned bytes. In emulation the socket is never touched, and
 * Emulate answers from the addressed controller's test values.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Brilelia
{
    /// <summary>
    /// Modbus RTU frames over the adapter's TCP link: requests, replies and their checks. With
    /// -emulate the reply is built here from the addressed controller's Test* values.
    /// </summary>
    static class TCPModbus
    {
        /// <summary>
        /// Reads Count registers from Address.
        /// </summary>
        internal static byte[] ReadBuffer(Socket Socket, int ID, int Function, int Address, int Count, int ReportTimeOut,
            bool IsSecure, byte[] Key, BrileliaControllerHost Host, int TCPTimeout1, int TCPTimeout2)
        {
            // The frame is ID, function, address and count big-endian, then two CRC bytes that
            // AddCRC fills. For example, ID 1, function 3, address 0x0010 and count 4 give 01 03
            // 00 10 00 04 plus the CRC.
            byte[] request = new byte[] { (byte)ID, (byte)Function, (byte)(Address >> 8), (byte)Address, (byte)(Count >> 8), (byte)Count, 0, 0 };
            return Exchange(Socket, AddCRC(request), true, ReportTimeOut, IsSecure, Key, Host, TCPTimeout1, TCPTimeout2);
        }

        /// <summary>
        /// Writes Data from Address. Count is the byte length, so Count / 2 registers are written.
        /// </summary>
        internal static byte[] WriteMultipleRegisters(Socket Socket, int ID, int Function, int Address, int Count, byte[] Data, int ReportTimeOut,
            bool IsSecure, byte[] Key, BrileliaControllerHost Host, int TCPTimeout1, int TCPTimeout2)
        {
            // Seven header bytes plus two CRC bytes, so a Count of 4 makes a 13-byte frame that
            // writes 2 registers.
            byte[] request = new byte[Count + 9];
            request[0] = (byte)ID;
            request[1] = (byte)Function;
            request[2] = (byte)(Address >> 8);
            request[3] = (byte)Address;
            request[4] = (byte)((Count / 2) >> 8);
            request[5] = (byte)(Count / 2);
            request[6] = (byte)Count;
            // Data must hold at least Count bytes.
            Array.Copy(Data, 0, request, 7, Count);
            return Exchange(Socket, AddCRC(request), false, ReportTimeOut, IsSecure, Key, Host, TCPTimeout1, TCPTimeout2);
        }

        /// <summary>
        /// Null for a good reply, else what is wrong with it.
        /// </summary>
        internal static string CheckForError(byte[] Data)
        {
            if (Data == null || Data.Length == 0) return "Нет ответа";
            if (Data.Length < 5) return "Неполный ответ";
            // A set high bit in the function byte marks a Modbus exception reply, and its third
            // byte is the exception code.
            if ((Data[1] & 0x80) != 0) return "Код ошибки MODBUS: " + Data[2].ToString();
            return null;
        }

        internal static bool CheckCRC(byte[] Data)
        {
            if (Data == null || Data.Length < 3) return false;
            // The last two bytes must be the CRC of everything before them, low byte first, as
            // AddCRC writes it.
            int crc = CRC16(Data, Data.Length - 2);
            return Data[Data.Length - 2] == (byte)crc && Data[Data.Length - 1] == (byte)(crc >> 8);
        }

        internal static bool CheckContent(byte[] Data, int ID, int Function, int Count)
        {
            // Checks the ID, the function and the byte-count field, which must be twice the
            // registers asked for; for example, 4 registers expect 8. Data needs at least three
            // bytes.
            return Data[0] == (byte)ID && Data[1] == (byte)Function && Data[2] == Count * 2;
        }

        internal static void ReverseDataBytes(ref byte[] Data)
        {
            Array.Reverse(Data);
        }

        internal static int CRC16(byte[] Data, int Length)
        {
            // This is the standard Modbus CRC-16: it starts at 0xFFFF and, for each bit shifted
            // out as 1, XORs in the reflected polynomial 0xA001.
            int crc = 0xFFFF;
            for (int i = 0; i < Length; i++)
            {
                crc ^= Data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        /// <summary>
        /// Fills the last two bytes of the frame with its CRC, low byte first.
        /// </summary>
        static byte[] AddCRC(byte[] Frame)
        {
            int crc = CRC16(Frame, Frame.Length - 2);
            Frame[Frame.Length - 2] = (byte)crc;
            Frame[Frame.Length - 1] = (byte)(crc >> 8);
            return Frame;
        }

        /// <summary>
        /// Waits up to ReportTimeOut ms for the first byte, then reads until TCPTimeout2 ms pass
        /// with no new byte. A link closed by the adapter is closed here too and throws.
        /// </summary>
        internal static byte[] Receive(Socket Socket, int ReportTimeOut, int TCPTimeout2)
        {
            List<byte> reply = new List<byte>();
            byte[] buffer = new byte[1024];
            int timeOut = ReportTimeOut;
            // Poll takes microseconds, hence the times 1000. After the first chunk the wait drops
            // to TCPTimeout2; for example, 1000 and 50 wait a second for the reply to start, then
            // end it after 50 ms of quiet.
            while (Socket.Poll(timeOut * 1000, SelectMode.SelectRead))
            {
                int count = Socket.Receive(buffer);
                // A readable socket that returns zero bytes means the adapter closed the link;
                // closing it here makes Connected false, so the host reconnects.
                if (count == 0)
                {
                    Socket.Close();
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                for (int i = 0; i < count; i++) reply.Add(buffer[i]);
                timeOut = TCPTimeout2;
            }
            // The result is empty if nothing arrived within ReportTimeOut.
            return reply.ToArray();
        }

        static byte[] Exchange(Socket Socket, byte[] Request, bool IsRead, int ReportTimeOut, bool IsSecure, byte[] Key,
            BrileliaControllerHost Host, int TCPTimeout1, int TCPTimeout2)
        {
            Trace(Host, "Запрос", Request);
            byte[] reply;
            if (Host.Parent.Parent.Emulate)
            {
                // Emulation replaces the whole socket exchange, so requests and replies are still
                // traced.
                reply = Emulate(Host, Request, IsRead);
            }
            else
            {
                // A late reply to an earlier request must not be taken for this one.
                while (Socket.Available > 0) Socket.Receive(new byte[Socket.Available]);
                // TCPTimeout1 bounds how long Send may block.
                Socket.SendTimeout = TCPTimeout1;
                Socket.Send(IsSecure ? AES128.Encrypt(Request, Key) : Request);
                reply = Receive(Socket, ReportTimeOut, TCPTimeout2);
                if (IsSecure && reply.Length > 0)
                {
                    // A failed decrypt becomes an empty reply, which CheckForError reports as no
                    // reply.
                    reply = AES128.Decrypt(reply, Key) ?? new byte[0];
                    if (reply.Length >= 3)
                    {
                        // Decrypted data may carry padding, so the length comes from the frame: 5
                        // for an exception, the byte count plus 5 for a read, and 8 for a write
                        // echo. For example, a read with count byte 8 keeps 13 bytes.
                        int length = (reply[1] & 0x80) != 0 ? 5 : (IsRead ? reply[2] + 5 : 8);
                        Array.Resize(ref reply, Math.Min(length, reply.Length));
                    }
                }
            }
            Trace(Host, "Ответ", reply);
            return reply;
        }

        static void Trace(BrileliaControllerHost Host, string Title, byte[] Frame)
        {
            // Frames are logged in hex only when the driver runs with Debug.
            if (Host.Parent.Parent.Debug)
                Host.Parent.Parent.BrileliaDriverLogProc("БРОСТ: " + Host.IP + "; " + Title + ": " + BitConverter.ToString(Frame).Replace("-", " "));
        }

        static byte[] Emulate(BrileliaControllerHost Host, byte[] Request, bool IsRead)
        {
            BrileliaController controller = Host.BrileliaControllers.Find(c => c.ID == Request[0]);
            // An empty reply, as if the adapter were silent, when no controller has that ID or its
            // TestConnectionState is 0.
            if (controller == null || controller.TestConnectionState == 0) return new byte[0];
            if (controller.TestStatus != 0)
                return AddCRC(new byte[] { Request[0], (byte)(Request[1] | 0x80), (byte)controller.TestStatus, 0, 0 });
            if (!IsRead)
            {
                // A write is answered by echoing its first six bytes, which are ID, function,
                // address and register count, followed by a new CRC.
                byte[] echo = new byte[8];
                Array.Copy(Request, echo, 6);
                return AddCRC(echo);
            }
            // The register count times two; for example, 4 registers give 8 data bytes, the first
            // four from TestDataByte0 to TestDataByte3 and the rest from TestDataAllBytes.
            int size = ((Request[4] << 8) | Request[5]) * 2;
            int[] first = new int[] { controller.TestDataByte0, controller.TestDataByte1, controller.TestDataByte2, controller.TestDataByte3 };
            byte[] reply = new byte[size + 5];
            reply[0] = Request[0];
            reply[1] = Request[1];
            reply[2] = (byte)size;
            for (int i = 0; i < size; i++)
                reply[3 + i] = (byte)(i < 4 ? first[i] : controller.TestDataAllBytes);
            return AddCRC(reply);
        }
    }
}
