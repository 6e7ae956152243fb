/*
 * Base for the serial instrument protocols: it holds the serial port, a receive buffer and the
 * measurement settings, and reports progress and messages as JSON lines through MyClientPipe.
 * OpenSerial configures and opens the port and hooks serialPort_DataReceived, which hands every
 * received chunk to the derived class through FillSerialBuffer. NewScanFile stores the scan data
 * and derives the filter, illuminant and observer from its measure parameters; Instruments calls
 * it before each SendScan2Machine. Derived classes supply command building, buffer analysis and
 * the send operations.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.IO;

namespace InstrumentProtocols
{
    abstract class Protocol
    {
        #region Protocol class variables
        /// <summary>
        /// Sends a line {"type": "message", "error": ..., "code": ..., "msg": ...};
        /// JsonConvert.ToString quotes and escapes the text so that quotes or newlines in it keep
        /// the line valid JSON. Pipe failures are swallowed.
        /// </summary>
        public void SendEventMessage(bool _error, int _code, string _message)
        {
            try
            {
                ScanInstruments.MyClientPipe.WriteLine("{\"type\": \"message\", \"error\":" + (_error ? "true" : "false") + ", \"code\":" + _code.ToString() + ", \"msg\": " + Newtonsoft.Json.JsonConvert.ToString(_message) + "}");
            }
            catch
            {

            }
        }

        /// <summary>
        /// _type 0 reports a whole scan (patch count, colour bar size and white space before it)
        /// and 1 a single patch position; any other type leaves msg empty and an empty line is
        /// written.
        /// </summary>
        public void SendEventProgressScan(int _type, int _val, int _colorbarSize, int _whitebeforecolorbar)
        {
            try
            {
                string msg = string.Empty;
                if (_type == 0)
                {
                    msg = "{\"type\": \"scan\", \"patches\":" + _val.ToString() + ", \"colorbar\": " + _colorbarSize.ToString() + ", \"white\": " + _whitebeforecolorbar.ToString() + "}";
                }

                if (_type == 1)
                {
                    msg = "{\"type\": \"patch\", \"pos\": " + _val.ToString() + "}";
                }
                ScanInstruments.MyClientPipe.WriteLine(msg);
            }
            catch
            {

            }
        }

        private object oLockPipe = new object();

        #region variáveis
        /// <summary>
        /// Set by Instruments to the demo file path; when not empty, NewScanFile overwrites that
        /// file with a marker line.
        /// </summary>
        public string DemoModePathFile = string.Empty;

        private ScanInstruments.Instruments.enConsole ConsoleVersion = ScanInstruments.Instruments.enConsole.RS800;
        private int SoftwareVersion = 521;
        private ScanInstruments.Instruments.enScanDirection scanDirection;

        private Protocol.enFilter FilterValue;
        //Iluminante de medição
        private Protocol.enIlluminant IlluminatValue;
        //Observador de medição
        private Protocol.enObserver ObserverValue;
        #endregion
        //Classe com dados do SCAN a ser impresso
        protected ScanData scanFile;
        //Classe para comunicação SERIAL
        protected SerialPort udtSerial = new SerialPort();
        //Guarda os dados recebidos da serial
        protected List<byte> lBuffer = new List<byte>();
        /// <summary>
        /// Available to derived classes to guard lBuffer, because FillSerialBuffer is called from
        /// the serial port's event thread.
        /// </summary>
        protected object lockbuffer = new object();

        public Protocol()
        {
            lBuffer.Clear();
        }

        #endregion

        public void SetCallBacks(ScanInstruments.Instruments.CallBackMessage _cbMessage, ScanInstruments.Instruments.CallBackProgressScan _cbProgress)
        {
            
        }

        public ScanInstruments.Instruments.enScanDirection ScanDirection
        {
            get
            {
                return scanDirection;
            }
            set
            {
                scanDirection = value;
            }
        }




        public ScanInstruments.Instruments.enConsole Console
        {
            get
            {
                return ConsoleVersion;
            }
            set
            {
                ConsoleVersion = value;
            }
        }

        public int Software
        {
            get
            {
                return SoftwareVersion;
            }
            set
            {
                SoftwareVersion = value;
            }
        }

        public enFilter Filter
        {
            get { return FilterValue; }
            set { FilterValue = value; }
        }

        public enIlluminant Illuminant
        {
            get { return IlluminatValue; }
            set { IlluminatValue = value; }
        }

        public enObserver Observer
        {
            get { return ObserverValue; }
            set { ObserverValue = value; }
        }

        #region Comunicação Serial

        /// <summary>
        /// Does nothing when the port is not open.
        /// </summary>
        public void ClosePort()
        {
            if ((udtSerial != null) && (udtSerial.IsOpen == true))
                udtSerial.Close();
        }

        /// <summary>
        /// Closes an open port first so it can be reconfigured, then sets the line parameters and
        /// 500 ms read and write timeouts before Open. Any failure returns false with the reason in
        /// _error instead of throwing.
        /// </summary>
        public bool OpenSerial(string _portName, int _baundRate, Parity _parity, int _dataBits, StopBits _stopBits, out string _error)
        {
            _error = string.Empty;
            try
            {
                if ((udtSerial != null) && (udtSerial.IsOpen == true))
                    udtSerial.Close();

                udtSerial.PortName = _portName;
                udtSerial.BaudRate = _baundRate;
                udtSerial.Parity = _parity;
                udtSerial.DataBits = _dataBits;
                udtSerial.StopBits = _stopBits;
                udtSerial.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
                udtSerial.ReadTimeout = 500;
                udtSerial.WriteTimeout = 500;
                udtSerial.Open();
            }
            catch (Exception ex)
            {
                _error = "Failed open serial: " + ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Event of serial port receive data
        /// </summary>
        /// <param name="sender">The object that sends the event</param>
        /// <param name="e">The Event Arguments</param>
        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Reads the bytes reported as available at this moment and passes them on; one
            // instrument reply can arrive spread over several events, so FillSerialBuffer receives
            // fragments.
            System.IO.Ports.SerialPort sp = (System.IO.Ports.SerialPort)sender;

            {
                int bytes = sp.BytesToRead;
                if (bytes > 0)
                {
                    byte[] buffer = new byte[bytes];
                    sp.Read(buffer, 0, bytes);
                    FillSerialBuffer(buffer);
                }
            }

        }

        #endregion

        /// <summary>
        /// Filter: "ISO_T" gives ISO_T, "ISO_E" gives ISO_I, anything else DIN_E. Illuminant:
        /// unknown text gives D50. Observer: only "O10" selects O_10. All comparisons are
        /// case-sensitive.
        /// </summary>
        public void NewScanFile(ScanData _scanFile)
        {
            if (DemoModePathFile != string.Empty)
            {
                System.IO.File.WriteAllText(DemoModePathFile, "new scan\n");
            }
            scanFile = _scanFile;

            switch (scanFile.measureParam.DensityFilter)
            {
                case "ISO_T":
                    this.Filter = enFilter.ISO_T;
                    break;
                case "ISO_E":
                    this.Filter = enFilter.ISO_I;
                    break;
                default:
                    this.Filter = enFilter.DIN_E;
                    break;
            }

            switch (scanFile.measureParam.Illumination)
            {
                case "A":
                    this.Illuminant = enIlluminant.A;
                    break;
                case "C":
                    this.Illuminant = enIlluminant.C;
                    break;
                case "D50":
                    this.Illuminant = enIlluminant.D50;
                    break;
                case "D65":
                    this.Illuminant = enIlluminant.D65;
                    break;
                default:
                    this.Illuminant = enIlluminant.D50;
                    break;

            }
            if (scanFile.measureParam.Observer == "O10")
            {
                this.Observer = enObserver.O_10;
            }
            else
            {
                this.Observer = enObserver.O_2;
            }
        }

        //Fill the serial buffer with received data
        public abstract void FillSerialBuffer(byte[] _cmd);

        protected abstract void AnalizeSerial();
        public enum enFilter
        {
            DIN_E = 0x00,
            ISO_T = 0x10,
            ISO_I = 0x20
        };

        public enum enIlluminant
        {
            D65 = 0x00,
            D50 = 0x02,
            C = 0x04,
            A = 0x06
        };

        public enum enObserver
        {
            O_2 = 0x00,
            O_10 = 0x01
        };

        /// <summary>
        /// Sums the first _size bytes into an int and stores it high byte first in _CRC[0] and
        /// _CRC[1]: bytes 0x01, 0xFF, 0x02 sum to 258, giving 0x01 and 0x02. Returns the count of
        /// checksum bytes written, 2, or 0 with _CRC untouched when _size is not positive; _CRC
        /// needs at least two elements. Sums of 65536 or more lose their upper bits in the byte
        /// casts.
        /// </summary>
        public virtual int GetChecksum(byte[] _cmd, int _size, ref byte[] _CRC)
        {
            if (_size <= 0)
                return 0;

            int sumAux = 0;

            for (int i = 0; i < _size; i++)
            {
                sumAux = _cmd[i] + sumAux;
            }
            _CRC[0] = (byte)(sumAux / 256);
            _CRC[1] = (byte)(sumAux % 256);

            return 2;
        }

        public abstract int GetCommandInit(byte _cmdType, ref byte[] _cmd);

        public abstract int GetCommandPatch(int _id, ref byte[] _cmd, bool _LAB = false, bool _remissionDensitrometic = false);

        public abstract void SendScan2Machine();

        public abstract void SendSimulatedScan(double _spaceBeforeColorbar, double _patchSize, double _colorbarSize);

        public abstract void SendSinglePatch(int _index);

        public abstract void SendPaperWhite();

    }
}
