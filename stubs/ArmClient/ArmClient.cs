// STAND-IN for the operator program (ARM_SERVER / ARM_TM, a SCADA server) that connects to the
// driver. It logs in, asks for the current state of every object (mtInit), prints every message the
// driver sends, and sends each input line "tu <object ID> <0|1>" as a TU command (mtTU).
// Usage: ArmClient.exe [port, 20003] [login, ARM_SERVER]
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ArmClient
{
    static class Program
    {
        static readonly Encoding Encoding1251 = Encoding.GetEncoding(1251);

        static void Send(NetworkStream Stream, int Type, string Data)
        {
            byte[] bytes = Encoding1251.GetBytes("<<<{" + Data.Length.ToString("0000000000") + "}[" + (Type < 0 ? "" : "+") +
                Type.ToString("0000000000") + "]" + Data + "[0000]>>>");
            Stream.Write(bytes, 0, bytes.Length);
        }

        static void Main(string[] args)
        {
            TcpClient client = new TcpClient("127.0.0.1", args.Length > 0 ? int.Parse(args[0]) : 20003);
            NetworkStream stream = client.GetStream();
            Send(stream, -1900900857, "Login=" + (args.Length > 1 ? args[1] : "ARM_SERVER") + ";");
            Send(stream, 6, "");
            new Thread(() =>
            {
                string text = "";
                byte[] buffer = new byte[4096];
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    text = (text + Encoding1251.GetString(buffer, 0, count)).TrimStart('-');
                    int end;
                    while ((end = text.IndexOf(">>>")) >= 0)
                    {
                        Console.WriteLine(text.Substring(0, end + 3));
                        text = text.Substring(end + 3).TrimStart('-');
                    }
                }
                Console.WriteLine("Соединение закрыто");
                Environment.Exit(0);
            }).Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 3 && words[0] == "tu")
                    Send(stream, 0, "ID=" + words[1] + ";State=" + words[2] + ";");
                else
                    Console.WriteLine("Формат: tu <ID объекта> <0|1>");
            }
        }
    }
}
