/*
 * Exposes the instrument driver to a host process: it opens a named pipe back to that host,
 * creates the protocol object for the chosen console and forwards scan, patch and paper-white
 * requests to it. StartConnection comes first, because it starts the pipe that messages and
 * progress reports go through and sets ActiveConsole, which the forwarding methods switch on. Only
 * RS400 and RS800 get a protocol object; for any other console the forwarding methods do nothing.
 * A Demo.tmp file in the DI folder of the personal folder switches to demo mode, where no serial
 * port is opened and the connection steps are traced into that file.
 */
using System;
using System.IO;
using System.IO.Ports;
using InstrumentProtocols;
using Newtonsoft.Json;
using Microsoft.CSharp.RuntimeBinder;
using System.IO.Pipes;




namespace ScanInstruments
{
    public class Instruments
    {
        #region callbacks

        /// <summary>
        /// Match the parameters of Protocol.SendEventMessage and Protocol.SendEventProgressScan.
        /// </summary>
        public delegate void CallBackMessage(bool _error, int _code, string _message);
        public delegate void CallBackProgressScan(int _type, int _val, int _colorbarSize, int _whitebeforecolorbar);
        #endregion

        #region Public Enumerations

        /// <summary>
        /// The numeric values are the console numbers callers pass to StartConnection and that
        /// GetConsolesList reports.
        /// </summary>
        public enum enConsole
        {
            NONE = 0,
            RT120PC = 1,
            T120Brunner = 2,
            R410E = 3,
            RS400 = 4,
            RS400Grapho = 5,
            RS800 = 6,
            RS800C = 7,
            SD620 = 8,
            CP300 = 9,
            SP810 = 10,
            SP820 = 11,
            SP830 = 12,
            HandySpec = 13,
        };

        public enum enScanDirection
        {
            Left2Right = 0,
            Right2Left = 1,
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// StartConnection creates only the one matching ActiveConsole, and CloseCurrentConnection
        /// releases it.
        /// </summary>
        private Protocol_RS800 pRS_800;
        private Protocol_RS400 pRS_400;
        private ScanData CurrentScan;
        private enConsole ActiveConsole;
        private string strVersion = "1.05";
        private string sInputPath = string.Empty;
        #endregion



        #region Constructors
        /// <summary>
        /// Sets the log folder under the user's personal folder and creates it, so LogFiles can
        /// write from the first call on; CurrentScan starts with a patch size of 10.
        /// </summary>
        public Instruments()
        {
            ActiveConsole = enConsole.NONE;
            CurrentScan = new ScanData();
            CurrentScan.measureParam.PatchSize = 10;
            LogFiles.LogPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DI", "InkZonePerfect8", "scaninstrument");
            System.IO.Directory.CreateDirectory(LogFiles.LogPath);
        }
        #endregion

        #region Basic functions

        /// <summary>
        /// Same JSON line as Protocol.SendEventMessage; nothing goes out before StartConnection has
        /// opened the pipe.
        /// </summary>
        private void SendMessage(bool _error, int _code, string _message)
        {
            try
            {
                MyClientPipe.WriteLine("{\"type\": \"message\", \"error\":" + (_error ? "true" : "false") + ", \"code\":" + _code.ToString() + ", \"msg\": " + JsonConvert.ToString(_message) + "}");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds "index#name##" for each console, e.g. "0#NONE##1#RT120PC##..."; the enum values
        /// run 0 to 13 without gaps and GetNames is ordered by value, so each index equals the
        /// number StartConnection expects.
        /// </summary>
        public string GetConsolesList()
        {
            string lstConsole = string.Empty;

            for (int i = 0; i < Enum.GetNames(typeof(enConsole)).Length; i++)
            {
                lstConsole += i.ToString();
                lstConsole += "#";
                lstConsole += Enum.GetNames(typeof(enConsole))[i];
                lstConsole += "##";
            }
            LogFiles.SaveLogFile("get console list!", 3);
            return lstConsole;
        }

        /// <summary>
        /// Only RS400 and RS800 own a port to close; for any other console just ActiveConsole is
        /// reset. Always returns true.
        /// </summary>
        public bool CloseCurrentConnection()
        {
            switch (ActiveConsole)
            {
                case enConsole.RS400:
                    {
                        if (pRS_400 != null)
                        {
                            pRS_400.ClosePort();
                            pRS_400 = null;
                        }
                        break;
                    }
                case enConsole.RS800:
                    {
                        if (pRS_800 != null)
                        {
                            pRS_800.ClosePort();
                            pRS_800 = null;
                        }
                        break;
                    }
            }
            ActiveConsole = enConsole.NONE;
            return true;
        }

        /// <summary>
        /// Method used to open the connection with console instrument.
        /// </summary>
        /// <param name="_console">Console type</param>
        /// <param name="_portNumber">Serial port number, used as "COM" + number.</param>
        /// <param name="_pipeName">Name of the pipe used to report messages.</param>
        /// <returns>0 for success, 1 when the pipe could not be opened, 2 on a console error.</returns>
        public int StartConnection(int _console, int _portNumber, string _pipeName)
        {
            //pipe log
            string logFile = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DI", "Demo.tmp");
            // Demo mode is on exactly when this file exists; otherwise logFile becomes empty and
            // every trace write below is skipped.
            if (!File.Exists(logFile))
            {
                logFile = string.Empty;
            }

            string strlog = "Run StartConnection with ";
            strlog += _console.ToString();
            strlog += " - ";
            strlog += _portNumber.ToString();
            if (logFile != string.Empty)
            {
                // WriteAllText replaces the previous content, so the demo file holds only the
                // trace of the latest connection attempt; later steps append.
                File.WriteAllText(logFile, strlog);
            }
            LogFiles.SaveLogFile(strlog, 3);

            enConsole _enConsole;
            string portName = "COM";
            portName += _portNumber.ToString();
            string sError;

            try
            {
                LogFiles.SaveLogFile("start init pipe!", 3);
                // An existing pipe is closed first so a reconnect, possibly with a different pipe
                // name, replaces it.
                if (MyClientPipe.IsConnected())
                {
                    MyClientPipe.ClosePipe();
                }
                // StartPipe calls Connect without a timeout, so this waits until the host's pipe
                // server is listening.
                MyClientPipe.StartPipe(_pipeName);
                if (logFile != string.Empty)
                {
                    File.AppendAllText(logFile, "Init pipe!");
                }
                LogFiles.SaveLogFile("pipe init!", 3);
            }
            catch (Exception e)
            {
                strlog = "Pipe error: ";
                strlog += e.Message;
                LogFiles.SaveLogFile(strlog, 3);
                if (logFile != string.Empty)
                {
                    File.AppendAllText(logFile, strlog);
                }
                // Returns before touching the console, so the previous connection stays as it was.
                return 1;
            }
            try
            {
                if (logFile != string.Empty)
                {
                    File.AppendAllText(logFile, "Init console!");
                }
                // The cast does not check the range: a number such as 99 becomes an unnamed enum
                // value, reaches the default case below and leaves no protocol object.
                _enConsole = (enConsole)_console;
            }
            catch (Exception e)
            {
                if (logFile != string.Empty)
                {
                    strlog = "Console error: ";
                    strlog += e.Message;
                    File.AppendAllText(logFile, strlog);
                }
                return 2;
            }

            #region Open/starts the communication
            if (logFile != string.Empty)
            {
                File.AppendAllText(logFile, "Close old connection!");
            }

            // The old port is released before a new one is opened, so selecting the same console
            // on the same COM port again does not find the port still in use.
            if (ActiveConsole != enConsole.NONE)
                CloseCurrentConnection();

            if (logFile != string.Empty)
            {
                File.AppendAllText(logFile, "Connection closed!");
            }

            // ActiveConsole is set even if opening the port fails below, so later requests still
            // reach the protocol object.
            ActiveConsole = _enConsole;
            switch (this.ActiveConsole)
            {
                case enConsole.RS400:
                    {
                        if (logFile != string.Empty)
                        {
                            File.AppendAllText(logFile, "RS400!");
                        }
                        pRS_400 = new Protocol_RS400();
                        pRS_400.DemoModePathFile = logFile;
                        if (logFile == string.Empty)
                        {
                            // Opens "COM" + _portNumber (3 gives COM3) at 115200 baud, no parity,
                            // 8 data bits, one stop bit. A failure is reported over the pipe with
                            // code 11, yet StartConnection still returns 0.
                            if (!pRS_400.OpenSerial(portName, 115200, Parity.None, 8, StopBits.One, out sError))
                            {
                                string strmess = "Port not open: ";
                                strmess += sError;
                                SendMessage(true, 11, strmess);
                            }
                        }
                        else
                        {
                            File.AppendAllText(logFile, "Run without serial!");
                        }
                        if (logFile != string.Empty)
                        {
                            File.AppendAllText(logFile, "End RS400!");
                        }
                        break;
                    }
                case enConsole.RS800:
                    {
                        if (logFile != string.Empty)
                        {
                            File.AppendAllText(logFile, "RS800!");
                        }
                        pRS_800 = new Protocol_RS800();
                        pRS_800.DemoModePathFile = logFile;
                        if (logFile == string.Empty)
                        {
                            // Same port settings and failure report as the RS400 branch.
                            if (!pRS_800.OpenSerial(portName, 115200, Parity.None, 8, StopBits.One, out sError))
                            {
                                string strmess = "Port not open: ";
                                strmess += sError;
                                SendMessage(true, 11, strmess);
                            }
                        }
                        else
                        {
                            File.AppendAllText(logFile, "Run without serial!");
                        }
                        if (logFile != string.Empty)
                        {
                            File.AppendAllText(logFile, "End RS800!");
                        }
                        break;
                    }
                default:
                    break;

            }
            #endregion
            if (logFile != string.Empty)
            {
                File.AppendAllText(logFile, "End Init!");
            }
            return 0;
        }

        /// <summary>
        /// Parses the JSON scan into CurrentScan, which later SendScan2Machine calls reuse; errors
        /// go to the pipe as plain text, not as a JSON line. Demo.tmp is looked up here in the
        /// current working directory, not in the DI folder StartConnection checks, and WriteAllText
        /// replaces its content.
        /// </summary>
        public void SetNewScan(string _jsonScan, double _patchSize)
        {
            string logFile = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "Demo.tmp");
            if (File.Exists(logFile))
            {
                string strlog = "Set new scan ";
                strlog += _jsonScan;
                File.WriteAllText(logFile, strlog);
            }
            try
            {
                CurrentScan.NewScan(_jsonScan.ToCharArray(), _patchSize);
            }
            catch (Exception e)
            {
                MyClientPipe.WriteLine("error newscan: " + e.Message);
            }
        }

        /// <summary>
        /// The scan is handed over and the direction set before SendScan2Machine, so the protocol
        /// already holds the filter, illuminant and observer derived from the scan. _scanDirection
        /// 1 selects Right2Left; every other value selects Left2Right.
        /// </summary>
        public void SendScan2Machine(int _scanDirection)
        {
            switch (this.ActiveConsole)
            {
                case enConsole.RS400:
                    if (this.pRS_400 != null)
                    {
                        this.pRS_400.NewScanFile(CurrentScan);
                        this.pRS_400.ScanDirection = (_scanDirection == 1 ? enScanDirection.Right2Left : enScanDirection.Left2Right);
                        this.pRS_400.SendScan2Machine();
                    }
                    break;
                case enConsole.RS800:
                    if (this.pRS_800 != null)
                    {
                        this.pRS_800.NewScanFile(CurrentScan);
                        this.pRS_800.ScanDirection = (_scanDirection == 1 ? enScanDirection.Right2Left : enScanDirection.Left2Right);
                        this.pRS_800.SendScan2Machine();
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Forwards to the active protocol; does nothing when no RS400 or RS800 protocol object
        /// exists.
        /// </summary>
        public void SendSinglePatch(int _index)
        {
            switch (this.ActiveConsole)
            {
                case enConsole.RS400:
                    if (this.pRS_400 != null)
                    {
                        this.pRS_400.SendSinglePatch(_index);
                    }
                    break;
                case enConsole.RS800:
                    if (this.pRS_800 != null)
                    {
                        this.pRS_800.SendSinglePatch(_index);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Forwards like SendSinglePatch, with the same silent no-op when no protocol object
        /// exists.
        /// </summary>
        public void SendPaperWhite()
        {
            switch (this.ActiveConsole)
            {
                case enConsole.RS400:
                    if (this.pRS_400 != null)
                    {
                        this.pRS_400.SendPaperWhite();
                    }
                    break;
                case enConsole.RS800:
                    if (this.pRS_800 != null)
                    {
                        this.pRS_800.SendPaperWhite();
                    }
                    break;
                default:
                    break;
            }

        }
        #endregion
    }
}
