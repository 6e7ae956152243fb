/*
 * Holds the section and key names Config uses in the file, plus the default values LoadItems falls
 * back to when a key is missing.
 */
namespace InstrumentProtocols
{
    class Constants
    {
        // Constants
        public bool bLogActive;

        public string GENERAL = "GENERAL";
        public string PATHINPUTSCAN = "PathInputScan";
        public string SERIAL = "Serial";
        public string INSTRUMENTNAME = "InstrumentName";
        public string LOGACTIVE = "LogActive";

        public string strPathFile_InputScan = "";
        public string strSerial = "1";
        public string strInstrumentName = "RS800";
    }
}
