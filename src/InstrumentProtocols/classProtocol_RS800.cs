/*
 * Builds the serial frames of a scan for an RS800 console, sends them, and watches the console's
 * answers. Each send starts with an init frame of the measuring settings, followed by one reading
 * frame for each paper-white or patch. GetFrame wraps each frame with STX, command, data length
 * and a two-byte checksum. GetReadingFrame is the hook that decides which values a reading
 * carries. Received bytes collect in lBuffer under lockbuffer, and AnalizeSerial drains them,
 * reporting each NAK. The single-patch and paper-white sends first require scanFile to be set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InstrumentProtocols
{
    /// <summary>
    /// RS800, a spectral press console: the scan goes to it in serial frames (STX, command, size, data, checksum).
    /// </summary>
    class Protocol_RS800 : Protocol
    {
        #region Constants
        private const byte STX = 0x02;
        private const byte NAK = 0x15;
        private const byte CMD_PATCH = 0x44;
        private const byte CMD_SCAN = 0x53;
        private const byte CMD_SINGLEPATCH = 0x50;
        private const byte CMD_PAPERWHITE = 0x57;
        /// <summary>
        /// Remission values framed per reading, two bytes each, so remission adds 62 bytes to a
        /// frame.
        /// </summary>
        private const int REMISSION_VALUES = 31;
        #endregion

        #region Serial reception

        //Fill the serial buffer with received data
        public override void FillSerialBuffer(byte[] _cmd)
        {
            // Appends under the same lock that AnalizeSerial uses to copy and clear, so no bytes
            // fall between its copy and its clear.
            lock (lockbuffer)
            {
                lBuffer.AddRange(_cmd);
            }
            AnalizeSerial();
        }

        //Takes the answers of the console (ACK or NAK) out of the buffer
        protected override void AnalizeSerial()
        {
            byte[] received;
            lock (lockbuffer)
            {
                // Copies and clears in one locked step, then works outside the lock; each call
                // handles everything received since the previous drain.
                received = lBuffer.ToArray();
                lBuffer.Clear();
            }
            if (received.Length == 0)
            {
                return;
            }
            LogFiles.SaveLogFile(received, received.Length, 1);
            foreach (byte answer in received)
            {
                // Only NAK is reported, as error code 13; ACK and any other byte are only logged.
                if (answer == NAK)
                {
                    SendEventMessage(true, 13, "NAK from console");
                }
            }
        }

        #endregion

        #region Commands

        public override int GetCommandInit(byte _cmdType, ref byte[] _cmd)
        {
            List<byte> data = new List<byte>();
            // Filter, illuminant and observer are ORed into one byte (ISO_T, D50 and O2 give
            // 0x12). Then come direction, zone count and the patch size in tenths, five data bytes
            // in all; for example, 6.5 mm becomes 65, sent as 00 41.
            data.Add((byte)((int)Filter | (int)Illuminant | (int)Observer));
            data.Add((byte)ScanDirection);
            data.Add((byte)scanFile.measureParam.Zones);
            AddValue(data, scanFile.measureParam.PatchSize, 10);
            return GetFrame(_cmdType, data, ref _cmd);
        }

        /// <summary>
        /// Reading frame of a patch of the scan.
        /// </summary>
        /// <param name="_id">Index in the patches of the scan, -1 for the paper</param>
        public override int GetCommandPatch(int _id, ref byte[] _cmd, bool _LAB = false, bool _remissionDensitrometic = false)
        {
            // -1 selects scanFile.Paper; any other _id must be an index into Patches, which
            // SendSinglePatch checks and the scan loops stay within.
            Patch patch = (_id == -1) ? scanFile.Paper : scanFile.Patches[_id];
            List<byte> data = new List<byte>();
            // The number goes unscaled in two bytes, for example 301 as 01 2D; the key takes one
            // byte.
            AddValue(data, patch.PatchNumber, 1);
            data.Add((byte)patch.Key);
            AddValues(data, patch.Density, 4);
            if (_LAB)
            {
                AddValues(data, patch.LAB, 3);
            }
            if (_remissionDensitrometic)
            {
                // With both flags the data is 2 + 1 + 8 + 6 + 62 = 79 bytes; with neither, 11.
                AddValues(data, (_id == -1) ? patch.RemissionColorimetric : patch.RemissionDensitrometic, REMISSION_VALUES);
            }
            return GetFrame(CMD_PATCH, data, ref _cmd);
        }

        //The reading frame that this console takes: densities, LAB and remission
        protected virtual int GetReadingFrame(int _id, ref byte[] _cmd)
        {
            return GetCommandPatch(_id, ref _cmd, true, true);
        }

        private int GetFrame(byte _command, List<byte> _data, ref byte[] _cmd)
        {
            byte[] crc = new byte[2];
            // size covers STX, command, length byte and data, which is what the checksum spans.
            // The two checksum bytes follow, so the frame is size + 2 long, and the length byte
            // holds only the data count, which must fit in a byte.
            int size = 3 + _data.Count;
            _cmd = new byte[size + 2];
            _cmd[0] = STX;
            _cmd[1] = _command;
            _cmd[2] = (byte)_data.Count;
            _data.CopyTo(_cmd, 3);
            GetChecksum(_cmd, size, ref crc);
            _cmd[size] = crc[0];
            _cmd[size + 1] = crc[1];
            return size + 2;
        }

        //Adds a value scaled and rounded, in two bytes, high byte first
        private void AddValue(List<byte> _data, double _value, double _scale)
        {
            // Rounds half to even (Math.Round's default), then keeps the low 16 bits, high byte
            // first. Negatives come out in two's complement: -37.02 × 100 = -3702, sent as F1 8A.
            int value = (int)Math.Round(_value * _scale);
            _data.Add((byte)(value >> 8));
            _data.Add((byte)value);
        }

        private void AddValues(List<byte> _data, List<double> _values, int _count)
        {
            for (int i = 0; i < _count; i++)
            {
                // Missing values are padded with 0 and any beyond _count are dropped, so the frame
                // length depends only on the flags.
                AddValue(_data, (i < _values.Count) ? _values[i] : 0, 100);
            }
        }

        #endregion

        #region Sends

        public override void SendScan2Machine()
        {
            double patchSize = scanFile.measureParam.PatchSize;
            // The space before the colour bar is FirstPatch widths, so the white count works back
            // to FirstPatch; the bar length is one width per patch.
            SendSimulatedScan(scanFile.measureParam.FirstPatch * patchSize, patchSize, scanFile.Patches.Count * patchSize);
        }

        public override void SendSimulatedScan(double _spaceBeforeColorbar, double _patchSize, double _colorbarSize)
        {
            // Example: FirstPatch 2 and three 6.5 mm patches give white 2, patches 3, and a
            // reported colour bar of 19.5, rounded to 20.
            int white = (int)Math.Round(_spaceBeforeColorbar / _patchSize);
            int patches = (int)Math.Round(_colorbarSize / _patchSize);
            SendEventProgressScan(0, patches, (int)Math.Round(_colorbarSize), white);
            SendInit(CMD_SCAN);
            for (int i = 0; i < white; i++)
            {
                SendPatch(-1);
            }
            for (int position = 0; position < patches; position++)
            {
                // Right to left walks from the last index down; the paper frames still come first.
                SendPatch((ScanDirection == ScanInstruments.Instruments.enScanDirection.Right2Left) ? scanFile.Patches.Count - 1 - position : position);
                SendEventProgressScan(1, position, 0, 0);
            }
        }

        public override void SendSinglePatch(int _index)
        {
            if (!HasScan())
            {
                return;
            }
            // Checked before SendInit, so an index outside the scan sends nothing, not even the
            // init frame.
            if ((_index < 0) || (_index >= scanFile.Patches.Count))
            {
                SendEventMessage(true, 12, "Patch " + _index.ToString() + " is not in the scan");
                return;
            }
            SendInit(CMD_SINGLEPATCH);
            SendPatch(_index);
        }

        public override void SendPaperWhite()
        {
            if (!HasScan())
            {
                return;
            }
            SendInit(CMD_PAPERWHITE);
            SendPatch(-1);
        }

        private bool HasScan()
        {
            if (scanFile == null)
            {
                SendEventMessage(true, 12, "No scan sent to the console yet");
                return false;
            }
            return true;
        }

        private void SendInit(byte _cmdType)
        {
            byte[] cmd = null;
            int size = GetCommandInit(_cmdType, ref cmd);
            SendFrame(cmd, size);
        }

        private void SendPatch(int _id)
        {
            byte[] cmd = null;
            int size = GetReadingFrame(_id, ref cmd);
            SendFrame(cmd, size);
        }

        //Writes a frame to the serial port, or to the demo file in demo mode
        private void SendFrame(byte[] _cmd, int _size)
        {
            // Logged before the write, so a frame whose write fails still appears in the log.
            LogFiles.SaveLogFile(_cmd, _size, 2);
            try
            {
                // A non-empty DemoModePathFile sends every frame to that file, as one
                // dash-separated hex line, instead of to the port.
                if (DemoModePathFile != string.Empty)
                {
                    File.AppendAllText(DemoModePathFile, BitConverter.ToString(_cmd, 0, _size) + "\n");
                }
                else
                {
                    udtSerial.Write(_cmd, 0, _size);
                }
            }
            catch (Exception ex)
            {
                // The failure is reported as code 11 and swallowed, so the remaining frames of a
                // scan are still attempted.
                SendEventMessage(true, 11, "Write failed: " + ex.Message);
            }
        }

        #endregion
    }
}
