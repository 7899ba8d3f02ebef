// Stand-in signature card: not a real card. It connects to the virtual reader of Debian's
// vsmartcard-vpcd (port 35963 is "Virtual PCD 00 00", 35964 "Virtual PCD 00 01") on this machine
// and answers the commands that APDUMaster and ATrust send to the card type chosen at start.
// Each message is a 2-byte big-endian length, then its bytes: a 1-byte message is a command (0
// power off, 1 power on, 2 reset, 4 send the ATR), a longer one a command APDU.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace SmartCard
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SmartCard.exe GT_OS_5_3|GT_OS_5_0|AT_OS_5_3|AT_OS_4_0 [PORT] [DIR] [PIN]");
                return 2;
            }
            CardType type = (CardType)Enum.Parse(typeof(CardType), args[0]);
            int port = args.Length > 1 ? int.Parse(args[1]) : 35963;
            string dir = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "rksv-smartcard-" + port);
            string pin = args.Length > 3 ? args[3] : "123456";

            Directory.CreateDirectory(dir);
            var pki = new Pki(type.ToString());
            File.WriteAllBytes(Path.Combine(dir, "root.crt"), pki.RootCertificate);
            File.WriteAllBytes(Path.Combine(dir, "ca.crt"), pki.IssuingCertificate);
            File.WriteAllBytes(Path.Combine(dir, "card.crt"), pki.CardCertificate);
            var card = new Card(type, pin, pki);

            bool announced = false;
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        NetworkStream stream = client.GetStream();
                        if (!announced)
                        {
                            File.WriteAllText(Path.Combine(dir, "ready"), type + " on port " + port + "\n");
                            Console.WriteLine(type + " card on port " + port + ", certificates in " + dir);
                            announced = true;
                        }
                        Serve(stream, card);
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    // pcscd is not (yet) listening, or it went away: try again.
                }
                card.PowerOff();
                Thread.Sleep(200);
            }
        }

        private static void Serve(Stream stream, Card card)
        {
            while (true)
            {
                byte[] message = ReadMessage(stream);
                if (message.Length == 1)
                {
                    // Power off, power on and reset all drop the volatile state; 4 asks for the ATR.
                    if (message[0] == 4)
                        WriteMessage(stream, card.Atr);
                    else
                        card.PowerOff();
                }
                else if (message.Length > 1)
                {
                    WriteMessage(stream, card.Process(message));
                }
            }
        }

        private static byte[] ReadMessage(Stream stream)
        {
            byte[] header = ReadExactly(stream, 2);
            return ReadExactly(stream, (header[0] << 8) | header[1]);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    throw new IOException("The reader closed the connection.");
                read += n;
            }
            return buffer;
        }

        private static void WriteMessage(Stream stream, byte[] data)
        {
            byte[] message = new byte[data.Length + 2];
            message[0] = (byte)(data.Length >> 8);
            message[1] = (byte)data.Length;
            Array.Copy(data, 0, message, 2, data.Length);
            stream.Write(message, 0, message.Length);
            stream.Flush();
        }
    }
}
