/*
 * Holds one process-wide, write-only named pipe connection to a local server; StartPipe must run
 * before messages can go out, and WriteLine drops any message while the pipe is absent or
 * disconnected.
 */
using System.Runtime.CompilerServices;
using System.IO.Pipes;
using System.IO;

namespace ScanInstruments
{
    public class MyClientPipe
    {
        private static NamedPipeClientStream client = null;
        private static StreamReader readPipe = null;
        private static StreamWriter writePipe = null;
        private static readonly object oLockPipe = new object();
                
        public static void StartPipe(string _pipename)
        {
            // Connects on the local machine ("."); Connect waits without a timeout, and AutoFlush
            // sends each line on to the host right away.
            client = new NamedPipeClientStream(".", _pipename, PipeDirection.Out);
            client.Connect();
            writePipe = new StreamWriter(client);
            writePipe.AutoFlush = true;
        }

        public static bool IsConnected()
        {
            if (client == null)
            {
                return false;
            }
            return client.IsConnected;
        }

        /// <summary>
        /// Writer and client are closed in separate try blocks so the second still runs if the
        /// first throws; each is set to null after a successful close, so IsConnected then reports
        /// false.
        /// </summary>
        public static void ClosePipe()
        {
            try
            {
                if (writePipe != null)
                {
                    writePipe.Close();
                    writePipe = null;
                }
            }
            catch { }
            try
            {
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// The lock keeps lines written from different threads from interleaving; every write error
        /// is swallowed.
        /// </summary>
        public static void WriteLine(string message)
        {
            lock (oLockPipe)
            {
                try
                {
                    if (writePipe != null)
                    {
                        if (client.IsConnected)
                        {
                            writePipe.WriteLine(message);
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
