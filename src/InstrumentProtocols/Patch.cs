/*
 * Holds one measured patch, or the paper, as public fields with every list starting empty rather
 * than null. The RS800 protocol frames only its number, key, densities, LAB and one of its two
 * remission lists.
 */
using System;
using System.Collections.Generic;

namespace InstrumentProtocols
{
    /// <summary>
    /// A patch of the scan, as ScanData reads it from the JSON of the host.
    /// </summary>
    class Patch
    {
        public Int32 PatchNumber;
        public Int32 Key;
        public string Center = string.Empty;
        public string PatchType = string.Empty;
        public bool DUD;
        public string Separation = string.Empty;
        public string TargetFilter = string.Empty;
        public List<int> Screen = new List<int>();
        public List<double> Density = new List<double>();
        public double TargetDensity;
        public List<double> LAB = new List<double>();
        public List<int> TargetLab = new List<int>();
        public List<int> TargetColorLab = new List<int>();
        public List<double> XYZ = new List<double>();
        public List<double> LCh = new List<double>();
        /// <summary>
        /// Framed for a patch of the scan; for the paper the RS800 frame takes
        /// RemissionColorimetric instead.
        /// </summary>
        public List<double> RemissionDensitrometic = new List<double>();
        public List<double> RemissionColorimetric = new List<double>();
        public List<double> SmoothRemissionCol4Patch = new List<double>();
        public List<double> SmoothRemissionCol4Scan = new List<double>();
    }
}
