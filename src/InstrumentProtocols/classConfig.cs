/*
 * Keeps configuration as an in-memory table keyed by upper-cased section and key, filled from an
 * INI-style text file and mirrored into static fields for four GENERAL settings. LoadFile clears
 * the table, parses the file line by line and then calls LoadItems, which reads the four settings
 * through GetSetting and so adds any missing one with its default from Constants. The property
 * setters update both the field and the table, while SaveFile writes only the four fields back to
 * the path last given to LoadFile. All state is static, so every instance and caller shares one
 * configuration.
 */
using System;
using System.IO;
using System.Collections;


namespace InstrumentProtocols
{
    #region  Caching the key-value pairs

    class Config
    {

        /// <summary>
        /// Path of the configuration file.
        /// </summary>
        static string m_strCfgPathFile;
        static string m_strPath_InputScan;
        static string m_strSerial;
        static string m_strInstrumentName;
        /// <summary>
        /// Starts true, but LoadItems sets it false whenever the file has no LogActive value,
        /// because the default it passes there is "0".
        /// </summary>
        static Boolean m_bLogActive = true;
        static int iErrorState;
        static Constants m_const = new Constants();

        /// <summary>
        /// Key of the table; as a struct it compares by field values, so two pairs with the same
        /// upper-cased Section and Key find the same entry.
        /// </summary>
        struct SectionPair
        {
            public string Section;
            public string Key;
        }
        // Hashtable for caching the key-value pairs as strings            
        static Hashtable keyPairs = new Hashtable();
        
        /// <summary>
        /// Taken by the getters and setters of Path_InputScan, Serial and InstrumentName.
        /// </summary>
        static object olock = new object();

        /// <summary>
        /// Creating an instance resets the shared static fields to these values; it does not touch
        /// the key table or the file.
        /// </summary>
        public Config()
        {
            m_strCfgPathFile = "";
            m_strPath_InputScan = "";
            m_strSerial = "COM1";
            m_strInstrumentName = "RS800";
            m_bLogActive = true;
            iErrorState = 0x10;
        }

        public static void LoadFile(string _FilePath)
        {
            TextReader tr = null;
            string data = null;
            string currentSection = null;
            string[] keyPair;

            // The table is emptied before the existence check, so a missing file leaves it empty
            // and LoadItems then refills it with defaults.
            keyPairs.Clear();
            m_strCfgPathFile = _FilePath;
            if (File.Exists(m_strCfgPathFile) == true)
            {
                try
                {
                    tr = new StreamReader(m_strCfgPathFile);
                    data = tr.ReadLine();
                    while (data != null)
                    {
                        data = data.Trim();
                        if (data != "")
                        {
                            // Read the heading from the configuration file.
                            if (data.StartsWith("[") && data.EndsWith("]"))
                            {
                                // Strips the brackets: "[General]" gives "General", which stays
                                // the section for every following line until the next heading.
                                currentSection = data.Substring(1, data.Length - 2);
                            }
                            else
                            {
                                // Splits at the first '=' only: "Path=a=b" gives key "Path" and
                                // value "a=b". A line without '=' yields one element and a null
                                // value. Neither part is trimmed.
                                keyPair = data.Split(new Char[] { '=' }, 2);
                                SectionPair sectionPair;
                                string value = null;

                                // Lines before any heading go to section ROOT, which then stays
                                // current until a heading appears.
                                if (currentSection == null)
                                    currentSection = "ROOT";

                                sectionPair.Section = currentSection.ToUpper();
                                sectionPair.Key = keyPair[0].ToUpper();

                                if (keyPair.Length > 1)
                                    value = keyPair[1];

                                // Add throws if the same section and key appear twice; that
                                // exception is rethrown after finally closes the reader.
                                keyPairs.Add(sectionPair, value);
                            }
                        }
                        data = tr.ReadLine();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (tr != null) tr.Close();
                }
            }
            // Runs even when the file does not exist, so the fields end up holding either file
            // values or Constants defaults.
            LoadItems();
        }

        /// <summary>
        /// Returns the stored string, or stores Default under the key and returns it, so later
        /// lookups and the table see that value. A key read from a line without '=' returns null.
        /// </summary>
        public static string GetSetting(string sectionName, string settingName, string Default)
        {
            SectionPair sectionPair;
            sectionPair.Section = sectionName.ToUpper();
            sectionPair.Key = settingName.ToUpper();
            string currentVal = "";

            if (keyPairs.ContainsKey(sectionPair) == false)
            {
                currentVal = Default;
                AddSetting(sectionName, settingName, currentVal);
            }
            else
            {
                currentVal = (string)keyPairs[sectionPair];

            }
            return currentVal;
        } 

        /// <summary>
        /// Parses the stored text; a value that is not an integer, such as "abc", yields 0 rather
        /// than Default. A missing key stores Default as text and returns it.
        /// </summary>
        public static int GetSetting(string sectionName, string settingName, int Default)
        {
            SectionPair sectionPair;
            sectionPair.Section = sectionName.ToUpper();
            sectionPair.Key = settingName.ToUpper();
            int currentVal = 0;

            if (keyPairs.ContainsKey(sectionPair))
            {
                Int32.TryParse((string)keyPairs[sectionPair], out currentVal);
            }
            else
            {
                currentVal = Default;
                AddSetting(sectionName, settingName, currentVal.ToString());
            }
            return currentVal;
        }

        /// <summary>
        /// Inserts or overwrites; both names are upper-cased, so "General"/"serial" and
        /// "GENERAL"/"SERIAL" address the same entry.
        /// </summary>
        public static void AddSetting(string sectionName, string settingName, string settingValue)
        {
            SectionPair sectionPair;
            sectionPair.Section = sectionName.ToUpper();
            sectionPair.Key = settingName.ToUpper();
            if (keyPairs.ContainsKey(sectionPair))
            {
                keyPairs[sectionPair] = settingValue;
            }
            else
            {
                keyPairs.Add(sectionPair, settingValue);
            }
        }

        /// <summary>
        /// Does nothing when the entry is absent.
        /// </summary>
        public static void DeleteSetting(string sectionName, string settingName)
        {
            SectionPair sectionPair;
            sectionPair.Section = sectionName.ToUpper();
            sectionPair.Key = settingName.ToUpper();

            if (keyPairs.ContainsKey(sectionPair))
            {
                keyPairs.Remove(sectionPair);
            }
        }

        /// <summary>
        /// Called at the end of LoadFile; each GetSetting call here also adds the setting with its
        /// default when the file lacked it.
        /// </summary>
        private static void LoadItems()
        {
            m_strPath_InputScan = GetSetting(m_const.GENERAL, m_const.PATHINPUTSCAN, m_const.strPathFile_InputScan);
            m_strSerial = GetSetting(m_const.GENERAL, m_const.SERIAL, m_const.strSerial);
            m_strInstrumentName = GetSetting(m_const.GENERAL, m_const.INSTRUMENTNAME, m_const.strInstrumentName);
            // Only the exact text "1" turns logging on; values such as "true" or " 1" leave it
            // off.
            m_bLogActive = (string.Compare(Config.GetSetting(m_const.GENERAL, m_const.LOGACTIVE, "0"), "1") == 0);
        }

        /// <summary>
        /// Overwrites the file at the path from the last LoadFile with a single GENERAL section
        /// built from the four fields; other table entries, including ROOT or other sections, are
        /// not written. Without a prior LoadFile the path is empty or null and the StreamWriter
        /// constructor throws.
        /// </summary>
        public static void SaveFile()
        {
            ArrayList Settings = new ArrayList();
            string csData = "";

            // Configuration file format :
            // [HEADING1]
            // Key1=Value1
            // Key2=Value2
            // [HEADING2]
            // Key1=Value1
            // ... etc

            // Proceed to building the configuration text.
            csData += "[" + m_const.GENERAL + "]\r\n";
            csData += m_const.PATHINPUTSCAN + "=" + m_strPath_InputScan + "\r\n";
            csData += m_const.SERIAL + "=" + m_strSerial + "\r\n";
            csData += m_const.INSTRUMENTNAME + "=" + m_strInstrumentName + "\r\n";
            // Booleans are stored as "1" or "0", matching the comparison in LoadItems.
            csData += m_const.LOGACTIVE + "=" + (m_bLogActive == true ? "1" : "0") + "\r\n";
            try
            {
                StreamWriter sw = new StreamWriter(m_strCfgPathFile);
                sw.Write(csData);
                sw.Close();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The setter also updates the table, so GetSetting sees the new value before any SaveFile.
        /// </summary>
        public static string Path_InputScan
        {
            get
            {
                string strRetorno = "";
                lock (olock)
                {
                    strRetorno = m_strPath_InputScan;
                }
                return strRetorno;
            }
            set
            {
                lock (olock)
                {
                    m_strPath_InputScan = value;
                    AddSetting(m_const.GENERAL, m_const.PATHINPUTSCAN, m_strPath_InputScan);
                }
            }
        }

        public static string Serial
        {
            get
            {
                string strRetorno = "";
                lock (olock)
                {
                    strRetorno = m_strSerial;
                }
                return strRetorno;
            }
            set
            {
                lock (olock)
                {
                    m_strSerial = value;
                    AddSetting(m_const.GENERAL, m_const.SERIAL, m_strSerial);
                }
            }
        }

        public static string InstrumentName
        {
            get
            {
                string strRetorno = "";
                lock (olock)
                {
                    strRetorno = m_strInstrumentName;
                }
                return strRetorno;
            }
            set
            {
                lock (olock)
                {
                    m_strInstrumentName = value;
                    AddSetting(m_const.GENERAL, m_const.INSTRUMENTNAME, m_strInstrumentName);
                }
            }
        }


        /// <summary>
        /// Stored as "1" or "0" in the table; LogFiles reads this flag to decide whether to write
        /// anything.
        /// </summary>
        public static Boolean LogActive
        {
            get
            {
                return m_bLogActive;
            }
            set
            {
                m_bLogActive = value;
                AddSetting(m_const.GENERAL, m_const.LOGACTIVE, (m_bLogActive == true ? "1" : "0"));
            }
        }

        /// <summary>
        /// Held only in memory; it is neither read from nor written to the file.
        /// </summary>
        public static int ErrorState
        {
            get
            {
                return iErrorState;
            }
            set
            {
                iErrorState = value;
            }
        }


    }

    #endregion
}
