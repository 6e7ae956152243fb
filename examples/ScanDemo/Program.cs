// The host's part, and no more: a named pipe server that prints every line the library writes to it,
// and the calls of ScanInstruments.Instruments.
// Arguments: console port scanfile [patchsize [direction [index]]]
using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using ScanInstruments;

namespace ScanDemo
{
    /// <summary>
    /// Parses the command-line arguments and starts an inbound named pipe server on a background
    /// task, which echoes each line it receives to the console with a "pipe:" prefix. It then
    /// drives an Instruments object through a fixed order of calls (list consoles, connect, set
    /// scan, send scan, send patch, send paper white, close) and prints each result or completion.
    /// </summary>
    class Program
    {
        static int Main(string[] _args)
        {
            // Fewer than three arguments prints the usage and exits with code 1.
            if (_args.Length < 3)
            {
                Console.WriteLine("usage: ScanDemo console port scanfile [patchsize [direction [index]]]");
                return 1;
            }
            int console = int.Parse(_args[0]);
            int port = int.Parse(_args[1]);
            string scan = File.ReadAllText(_args[2]);
            // Invariant culture means "2.5" parses the same in every locale; patch size defaults
            // to 10, direction and index to 0.
            double patchSize = (_args.Length > 3) ? double.Parse(_args[3], CultureInfo.InvariantCulture) : 10;
            int direction = (_args.Length > 4) ? int.Parse(_args[4]) : 0;
            int index = (_args.Length > 5) ? int.Parse(_args[5]) : 0;

            // The process id makes the name unique per running instance, so process 4242 listens
            // on "ScanDemo4242".
            string pipeName = "ScanDemo" + Environment.ProcessId;
            NamedPipeServerStream server = new NamedPipeServerStream(pipeName, PipeDirection.In);
            // The task is not awaited, so the pipe is read alongside the calls below. ReadLine
            // returns null once the writer closes its end, which ends the loop.
            Task.Run(() =>
            {
                server.WaitForConnection();
                StreamReader reader = new StreamReader(server);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("pipe: " + line);
                }
            });

            Instruments instruments = new Instruments();
            Console.WriteLine("GetConsolesList: " + instruments.GetConsolesList());
            // Passes the same pipe name the background server is listening on.
            Console.WriteLine("StartConnection: " + instruments.StartConnection(console, port, pipeName));
            instruments.SetNewScan(scan, patchSize);
            Console.WriteLine("SetNewScan: done");
            instruments.SendScan2Machine(direction);
            Console.WriteLine("SendScan2Machine: done");
            instruments.SendSinglePatch(index);
            Console.WriteLine("SendSinglePatch: done");
            instruments.SendPaperWhite();
            Console.WriteLine("SendPaperWhite: done");
            //the console's answers and the pipe's last lines
            Thread.Sleep(1000);
            // Main returns right after closing, without waiting for the reader task.
            Console.WriteLine("CloseCurrentConnection: " + instruments.CloseCurrentConnection());
            return 0;
        }
    }
}
