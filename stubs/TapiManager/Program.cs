// Stand-in for the TAPI manager: accepts the library's TCP connections on 127.0.0.1:<port>. Each message is a
// 2-byte big-endian length, then UTF-8 XML <tapiaction name="...">. It answers initincall with ack (carrying
// the line) and incalltest with incalltestack, and sends every XML message typed on its standard input (one per
// line) to the connected clients (samples/ has one message of each type). Each message goes out in two parts with a short
// pause between them, as TCP may deliver it.
// Start: mono TapiManager.exe 4711 [line, e.g. SIP:201]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace TapiManager
{
    public static class Program
    {
        private static readonly List<Socket> Clients = new List<Socket>();
        private static string _line = "SIP:201";

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Aufruf: TapiManager.exe <Port> [Leitung]");
                return;
            }
            if (args.Length > 1) _line = args[1];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("TAPI-Manager-Stand-in hört auf Port " + args[0] + " - Leitung: " + _line);
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
            string input;
            while ((input = Console.ReadLine()) != null)
            {
                if (input.Trim().Length == 0) continue;
                lock (Clients)
                {
                    Console.WriteLine("An " + Clients.Count + " Client(s) senden: " + input);
                    foreach (var client in Clients.ToArray()) Send(client, input.Trim());
                }
            }
        }

        private static void Accept(TcpListener listener)
        {
            while (true)
            {
                var client = listener.AcceptSocket();
                Console.WriteLine("Client verbunden: " + client.RemoteEndPoint);
                lock (Clients) Clients.Add(client);
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
            }
        }

        private static void Receive(Socket client)
        {
            try
            {
                byte[] header;
                while ((header = Read(client, 2)) != null)
                {
                    var body = Read(client, header[0] << 8 | header[1]);
                    if (body == null) break;
                    var xml = Encoding.UTF8.GetString(body);
                    Console.WriteLine("Empfangen: " + xml);
                    var action = (string)XDocument.Parse(xml).Root.Attribute("name");
                    if (action == "initincall")
                    {
                        Send(client, new XElement("tapiaction", new XAttribute("name", "ack"), new XElement("line", _line)).ToString(SaveOptions.DisableFormatting));
                    }
                    else if (action == "incalltest")
                    {
                        Send(client, new XElement("tapiaction", new XAttribute("name", "incalltestack")).ToString(SaveOptions.DisableFormatting));
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fehler: " + ex.Message);
            }
            lock (Clients) Clients.Remove(client);
            client.Close();
            Console.WriteLine("Client getrennt");
        }

        private static byte[] Read(Socket client, int length)
        {
            var buffer = new byte[length];
            for (var offset = 0; offset < length;)
            {
                var count = client.Receive(buffer, offset, length - offset, SocketFlags.None);
                if (count == 0) return null;
                offset += count;
            }
            return buffer;
        }

        private static void Send(Socket client, string xml)
        {
            var body = Encoding.UTF8.GetBytes(xml);
            var message = new byte[body.Length + 2];
            message[0] = (byte)(body.Length >> 8);
            message[1] = (byte)body.Length;
            body.CopyTo(message, 2);
            try
            {
                lock (client)
                {
                    client.Send(message, 0, message.Length / 2, SocketFlags.None);
                    Thread.Sleep(50);
                    client.Send(message, message.Length / 2, message.Length - message.Length / 2, SocketFlags.None);
                }
                Console.WriteLine("Gesendet: " + xml);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Senden fehlgeschlagen: " + ex.Message);
            }
        }
    }
}
