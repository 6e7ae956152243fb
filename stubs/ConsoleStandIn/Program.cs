// A plain stand-in for the RS400/RS800 press console, not the console itself. It makes a socat pty pair, one end
// linked as COM<port> in the working directory (the port that Instruments.StartConnection opens), reads the frames of
// ../shared/protocol.md on the other end, prints a line a frame and answers ACK when its checksum is right, NAK when not.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ConsoleStandIn
{
    class Program
    {
        private const byte STX = 0x02;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;

        private static Process socat;
        private static string[] links;

        static void Main(string[] _args)
        {
            string link = Path.Combine(Directory.GetCurrentDirectory(), "COM" + ((_args.Length > 0) ? _args[0] : "7"));
            links = new[] { link, link + ".console" };
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + links[0] + " pty,raw,echo=0,link=" + links[1]);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Stop();
            Console.CancelKeyPress += (sender, e) => Stop();
            while (!(File.Exists(links[0]) && File.Exists(links[1])))
            {
                Thread.Sleep(50);
            }
            Console.WriteLine("console stand-in on " + links[0] + ", stop it with Ctrl+C");

            using (FileStream port = new FileStream(links[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                List<byte> frame = new List<byte>();
                int received;
                while ((received = port.ReadByte()) >= 0)
                {
                    if ((frame.Count == 0) && (received != STX))
                    {
                        Console.WriteLine("byte outside a frame: " + received.ToString("X2"));
                        continue;
                    }
                    frame.Add((byte)received);
                    if ((frame.Count < 3) || (frame.Count < 5 + frame[2]))
                    {
                        continue;
                    }
                    int size = 3 + frame[2];
                    int sum = 0;
                    for (int i = 0; i < size; i++)
                    {
                        sum += frame[i];
                    }
                    bool checksumOk = (frame[size] == (byte)(sum / 256)) && (frame[size + 1] == (byte)(sum % 256));
                    Console.WriteLine((char)frame[1] + " " + BitConverter.ToString(frame.ToArray(), 3, frame[2]) + (checksumOk ? " checksum ok" : " checksum wrong"));
                    port.WriteByte(checksumOk ? ACK : NAK);
                    port.Flush();
                    frame.Clear();
                }
            }
        }

        //Ends socat and removes the links
        private static void Stop()
        {
            try
            {
                if (!socat.HasExited)
                {
                    socat.Kill();
                }
            }
            catch
            {

            }
            foreach (string link in links)
            {
                File.Delete(link);
            }
        }
    }
}
