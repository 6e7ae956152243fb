/*
 * Stands in for the two ends the library talks to: a named-pipe server that collects the host
 * messages as lines, and a socat pseudo-terminal pair whose console end is read byte by byte.
 * Background tasks fill both queues, and the tests consume them with timeouts. Frames are cut out
 * by STX and length byte and checked by checksum, and single answer bytes can be written back to
 * the library.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ScanInstruments.Tests
{
    /// <summary>
    /// The host's side of the named pipe: every line that the library writes to it.
    /// </summary>
    public sealed class HostPipe : IDisposable
    {
        private readonly NamedPipeServerStream server;
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Unique per instance, so successive tests never meet a pipe left by an earlier one.
        /// </summary>
        public readonly string Name = "scantest" + Guid.NewGuid().ToString("N");

        public HostPipe()
        {
            server = new NamedPipeServerStream(Name, PipeDirection.In);
            // Runs in the background because WaitForConnection blocks until the library connects;
            // the loop ends when the writer closes the pipe.
            Task.Run(() =>
            {
                server.WaitForConnection();
                StreamReader reader = new StreamReader(server);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            });
        }

        /// <summary>The first line that holds _part, or null when none comes within _milliseconds.</summary>
        public string WaitFor(string _part, int _milliseconds = 5000)
        {
            string line;
            // Non-matching lines are taken and lost, so a later WaitFor never sees them. The
            // timeout applies to each take, so the whole wait can run longer while other lines
            // keep arriving.
            while (lines.TryTake(out line, _milliseconds))
            {
                if (line.Contains(_part))
                {
                    return line;
                }
            }
            return null;
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    /// <summary>
    /// A socat pty pair: one end linked as COM + port in the working directory, the console's end read here.
    /// </summary>
    public sealed class ConsolePort : IDisposable
    {
        private readonly Process socat;
        private readonly FileStream console;
        private readonly string[] links;
        private readonly BlockingCollection<byte> received = new BlockingCollection<byte>();

        public ConsolePort(int _port)
        {
            string link = Path.Combine(Directory.GetCurrentDirectory(), "COM" + _port);
            links = new[] { link, link + ".console" };
            socat = Process.Start("socat", "pty,raw,echo=0,link=" + links[0] + " pty,raw,echo=0,link=" + links[1]);
            // Waits at most 100 × 50 ms = 5 s for socat to create both links.
            for (int i = 0; i < 100 && !(File.Exists(links[0]) && File.Exists(links[1])); i++)
            {
                Thread.Sleep(50);
            }
            console = new FileStream(links[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Task.Run(() =>
            {
                byte[] buffer = new byte[256];
                int size;
                // Read returns 0 at the end of the stream, which ends the task; until then each
                // byte is queued in arrival order.
                while ((size = console.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < size; i++)
                    {
                        received.Add(buffer[i]);
                    }
                }
            });
        }

        /// <summary>The next frame that the library sent, its checksum checked; null when none comes in time.</summary>
        public byte[] ReadFrame(int _milliseconds = 5000)
        {
            // The head is STX, command and data length; the rest is the data plus two checksum
            // bytes, so the frame is 5 + length bytes.
            byte[] head = Take(3, _milliseconds);
            if (head == null)
            {
                return null;
            }
            Assert.Equal(0x02, head[0]);
            byte[] frame = new byte[5 + head[2]];
            head.CopyTo(frame, 0);
            Take(2 + head[2], _milliseconds).CopyTo(frame, 3);
            int sum = 0;
            // The checksum is the sum of every byte before it, high byte then low. For example,
            // the init frame 02 53 05 12 00 17 00 41 sums to 196, giving 00 C4.
            for (int i = 0; i < 3 + head[2]; i++)
            {
                sum += frame[i];
            }
            Assert.Equal(sum / 256, frame[3 + head[2]]);
            Assert.Equal(sum % 256, frame[4 + head[2]]);
            return frame;
        }

        private byte[] Take(int _count, int _milliseconds)
        {
            byte[] bytes = new byte[_count];
            for (int i = 0; i < _count; i++)
            {
                // The timeout applies to each byte, and a single timeout makes the whole take
                // return null.
                if (!received.TryTake(out bytes[i], _milliseconds))
                {
                    return null;
                }
            }
            return bytes;
        }

        public void Answer(byte _answer)
        {
            console.WriteByte(_answer);
            console.Flush();
        }

        public void Dispose()
        {
            // Waits for socat to exit before closing the stream and deleting the links, so the
            // next test can link the same port again.
            socat.Kill();
            socat.WaitForExit();
            console.Dispose();
            foreach (string link in links)
            {
                File.Delete(link);
            }
        }
    }
}
