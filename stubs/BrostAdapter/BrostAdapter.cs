// STAND-IN for the BROST telemechanics adapter and the field controllers behind it, a device these
// machines lack. It listens on a loopback port, keeps a register image per slave ID, answers Modbus
// RTU reads (functions 3, 4, 68) from that image and stores writes (16, 70), printing each write.
// Given the host's 64-hex-digit key it sends every new connection a fresh session key under AES256
// and AES128-encrypts every frame after that, both ways.
// Usage: BrostAdapter.exe <port> [key]; then lines "<slave ID> <register> <hex bytes>" set bytes of
// the image from the register's high byte on, e.g. "1 0 0001" sets register 0 of slave 1 to 1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace BrostAdapter
{
    public class Adapter
    {
        readonly Dictionary<int, byte[]> _Images = new Dictionary<int, byte[]>();
        readonly TcpListener _Listener;
        readonly byte[] _Key;

        public event Action<string> Output;

        public Adapter(int Port, byte[] Key)
        {
            _Listener = new TcpListener(IPAddress.Loopback, Port);
            _Key = Key;
        }

        public int Port
        {
            get { return ((IPEndPoint)_Listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _Listener.Stop();
        }

        public void Set(int ID, int Register, byte[] Bytes)
        {
            lock (_Images) Array.Copy(Bytes, 0, Image(ID), Register * 2, Bytes.Length);
        }

        byte[] Image(int ID)
        {
            byte[] image;
            if (!_Images.TryGetValue(ID, out image)) _Images[ID] = image = new byte[0x20000];
            return image;
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _Listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch { }
        }

        void Serve(TcpClient Client)
        {
            try
            {
                using (Client)
                {
                    NetworkStream stream = Client.GetStream();
                    byte[] session = null;
                    if (_Key != null)
                    {
                        session = new byte[16];
                        RandomNumberGenerator.Create().GetBytes(session);
                        byte[] sent = Crypt(true, _Key, session, PaddingMode.PKCS7);
                        stream.Write(sent, 0, sent.Length);
                    }
                    while (true)
                    {
                        byte[] reply = Answer(ReadFrame(stream, session));
                        if (reply == null) continue;
                        if (session != null) reply = Crypt(true, session, reply, PaddingMode.Zeros);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A read request is 8 bytes, a write 9 plus its byte count; encrypted, whole 16-byte blocks.
        /// </summary>
        static byte[] ReadFrame(NetworkStream Stream, byte[] Session)
        {
            int block = Session == null ? 7 : 16;
            byte[] frame = Read(Stream, block, Session);
            int length = (frame[1] == 16 || frame[1] == 70) ? frame[6] + 9 : 8;
            if (Session != null) length = (length + 15) / 16 * 16;
            if (length <= block) return frame;
            byte[] rest = Read(Stream, length - block, Session);
            byte[] whole = new byte[frame.Length + rest.Length];
            frame.CopyTo(whole, 0);
            rest.CopyTo(whole, frame.Length);
            return whole;
        }

        static byte[] Read(NetworkStream Stream, int Count, byte[] Session)
        {
            byte[] data = new byte[Count];
            for (int done = 0; done < Count; )
            {
                int count = Stream.Read(data, done, Count - done);
                if (count == 0) throw new Exception("closed");
                done += count;
            }
            return Session == null ? data : Crypt(false, Session, data, PaddingMode.None);
        }

        byte[] Answer(byte[] Request)
        {
            int function = Request[1];
            bool write = function == 16 || function == 70;
            int length = write ? Request[6] + 9 : 8;
            int crc = CRC16(Request, length - 2);
            if (Request[length - 2] != (byte)crc || Request[length - 1] != (byte)(crc >> 8)) return null;
            int address = (Request[2] << 8) | Request[3];
            byte[] reply;
            lock (_Images)
            {
                byte[] image = Image(Request[0]);
                if (write)
                {
                    Array.Copy(Request, 7, image, address * 2, Request[6]);
                    if (Output != null)
                        Output("Запись: ID " + Request[0] + ", функция " + function + ", регистр " + address + ": " +
                            BitConverter.ToString(Request, 7, Request[6]).Replace("-", " "));
                    reply = new byte[8];
                    Array.Copy(Request, reply, 6);
                }
                else if (function == 3 || function == 4 || function == 68)
                {
                    int size = ((Request[4] << 8) | Request[5]) * 2;
                    reply = new byte[size + 5];
                    reply[2] = (byte)size;
                    Array.Copy(image, address * 2, reply, 3, size);
                }
                else
                {
                    reply = new byte[] { 0, 0, 1, 0, 0 };
                    function |= 0x80;
                }
            }
            reply[0] = Request[0];
            reply[1] = (byte)function;
            crc = CRC16(reply, reply.Length - 2);
            reply[reply.Length - 2] = (byte)crc;
            reply[reply.Length - 1] = (byte)(crc >> 8);
            return reply;
        }

        static int CRC16(byte[] Data, int Length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < Length; i++)
            {
                crc ^= Data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        static byte[] Crypt(bool Encrypt, byte[] Key, byte[] Data, PaddingMode Padding)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = Padding;
                ICryptoTransform transform = Encrypt ? aes.CreateEncryptor(Key, null) : aes.CreateDecryptor(Key, null);
                return transform.TransformFinalBlock(Data, 0, Data.Length);
            }
        }

        public static byte[] Hex(string Text)
        {
            byte[] bytes = new byte[Text.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(Text.Substring(i * 2, 2), 16);
            return bytes;
        }

        static void Main(string[] args)
        {
            Adapter adapter = new Adapter(int.Parse(args[0]), args.Length > 1 ? Hex(args[1]) : null);
            adapter.Output += Console.WriteLine;
            adapter.Start();
            Console.WriteLine("Адаптер БРОСТ (имитатор) слушает 127.0.0.1:" + adapter.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    string[] words = line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    adapter.Set(int.Parse(words[0]), int.Parse(words[1]), Hex(words[2].Replace(" ", "")));
                }
                catch
                {
                    Console.WriteLine("Формат: <ID> <регистр> <байты hex>");
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
