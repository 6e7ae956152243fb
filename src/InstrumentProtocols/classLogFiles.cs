/*
 * Writes timestamped, colour-coded lines to one HTML log file per day under LogPath, and prunes
 * old log files. Both SaveLogFile overloads build a span line and pass it to WriteFile, which
 * appends under a shared lock; these three methods return at once when Config.LogActive is false.
 * CreatNewLogFile moves the current day's file aside and deletes dated HTML files older than ten
 * days, while DeleteAllLogs deletes any dated file older than a given number of days. The pruning
 * methods call Directory.GetFiles on LogPath, which throws if that folder does not exist.
 */
using System;
using System.IO;
using System.Threading;

namespace InstrumentProtocols
{
    class LogFiles
    {
        private static string m_strLogPath;
        /// <summary>
        /// Serializes appends from different threads so that lines from concurrent callers do not
        /// interleave in the file.
        /// </summary>
        private static object csFileLock = new object();

        #region Constructors

        /// <summary>
        /// Sets the shared static path; the instance itself holds no state.
        /// </summary>
        public LogFiles(string filePath)
        {
            m_strLogPath = filePath;
        }

        #endregion

        #region Public Functions

        public static string LogPath
        {
            get { return m_strLogPath; }
            set { m_strLogPath = value; }
        }

        /// <summary>
        /// Logs the first _size bytes of _cmd as hex pairs joined by hyphens after the time and
        /// '#', e.g. bytes 0x02, 0x1F give "02-1F".
        /// </summary>
        public static void SaveLogFile(byte[] _cmd, int _size, int _color)
        {
            if (Config.LogActive == false)
                return;

            string sPath;
            DateTime _datetime = DateTime.Now;
            string time;
            string colour;

            _datetime = _datetime.ToLocalTime();
            time = _datetime.ToString("yyyy-MM-dd HH:mm:ss # ");
            time += BitConverter.ToString(_cmd, 0, _size);

            // One file per local day, named yyyyMMdd_log.html, so every line of that day lands in
            // the same file.
            sPath = m_strLogPath + "/" + DateTime.Now.ToLocalTime().ToString("yyyyMMdd") + "_log.html";
            // 1 gives red, 2 blue and 4 yellow; any other value, including 3, gives green.
            switch (_color)
            {
                case 1:
                    colour = "red";
                    break;
                case 2:
                    colour = "blue";
                    break;
                case 4:
                    colour = "yellow";
                    break;
                default:
                    colour = "green";
                    break;
            }
            // Each entry is a span followed by a line break tag, so the file grows as an HTML
            // fragment.
            time = "<span style='color:" + colour + "'>" + time + "</span>";
            time += "</BR>";
            WriteFile(sPath, time);
        }

        public static void SaveLogFile(string _message, int _color)
        {
            if (Config.LogActive == false)
                return;

            string sPath;
            DateTime _datetime = DateTime.Now;
            string time;
            string colour;

            _datetime = _datetime.ToLocalTime();
            time = _datetime.ToString("yyyy-MM-dd HH:mm:ss ");
            time += _message;

            sPath = m_strLogPath + "/" + DateTime.Now.ToLocalTime().ToString("yyyyMMdd") + "_log.html";
            switch (_color)
            {
                case 1:
                    colour = "red";
                    break;
                case 2:
                    colour = "blue";
                    break;
                case 4:
                    colour = "yellow";
                    break;
                default:
                    colour = "green";
                    break;
            }
            time = "<span style='color:" + colour + "'>" + time + "</span>";
            time += "</BR>";
            WriteFile(sPath, time);
        }

        /// <summary>
        /// Opens, appends and closes the file for every line; any failure, such as a locked file or
        /// missing folder, drops the line without notice.
        /// </summary>
        private static void WriteFile(string _path, string _content)
        {
            if (Config.LogActive == false)
                return;

            lock (csFileLock)
            {
                try
                {
                    StreamWriter strmWriteFile = new StreamWriter(_path, true);
                    strmWriteFile.Write(_content);
                    strmWriteFile.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }


        /// <summary>
        /// Moves today's file to a name with the time appended by copying it and deleting the
        /// original, so the next SaveLogFile starts a fresh daily file.
        /// </summary>
        public static void CreatNewLogFile()
        {
            if (Config.LogActive == false)
                return;

            string oldFilePath = m_strLogPath + "/" + DateTime.Now.ToLocalTime().ToString("yyyyMMdd") + "_log.html";
            string newFilePath = m_strLogPath + "/" + DateTime.Now.ToLocalTime().ToString("yyyyMMdd_HHmmss") + "_log.html";
            try
            {
                if (File.Exists(oldFilePath))
                {
                    File.Copy(oldFilePath, newFilePath, true);
                    Thread.Sleep(500);
                    File.Delete(oldFilePath);
                }
            }
            catch (Exception)
            {
            }

            #region Delete the log files older than ten days
            // The cutoff is today minus ten days as a yyyyMMdd number; since year, month and day
            // run from most to least significant, comparing these numbers orders the dates
            // correctly.
            DateTime _oldDate = DateTime.Now;
            _oldDate = _oldDate.AddDays(-10);
            string sOldDate = _oldDate.ToString("yyyyMMdd");
            long lOldDate = 0;
            long.TryParse(sOldDate, out lOldDate);

            string[] dirs = Directory.GetFiles(m_strLogPath, "*.html");
            long lDateFile;
            foreach (string dir in dirs)
            {
                string sFileName = Path.GetFileName(dir);
                try
                {
                    if (sFileName.Length > 8)
                    {
                        long.TryParse(sFileName.Substring(0, 8), out lDateFile);
                        // TryParse leaves 0 for names that do not start with eight digits, and the
                        // > 2000 test skips them; a file is deleted only when its date is strictly
                        // before the cutoff. The timestamped copies made above also start with the
                        // date, so they are pruned too.
                        if ((lDateFile > 2000) && (lOldDate > lDateFile))
                        {
                            File.Delete(dir);
                        }
                    }
                }
                catch (IOException ex)
                {
                    SaveLogFile(ex.Message, 3);
                }
            }
            #endregion
        }

        /// <summary>
        /// Deletes every file of any extension whose name starts with a yyyyMMdd date and whose age
        /// in whole days exceeds _olderThenDays, whether or not Config.LogActive is set. Names of
        /// eight characters or fewer, or without a parseable date, are left alone.
        /// </summary>
        public static void DeleteAllLogs(int _olderThenDays) 
        {
            String[] sLogFiles = Directory.GetFiles(m_strLogPath, "*.*");
            foreach (string sLogFile in sLogFiles)
            {
                string sFileName = Path.GetFileName(sLogFile);
                if (sFileName.Length > 8)
                {
                    DateTime _today = DateTime.Now;
                    DateTime dtFile = new DateTime();
                    string sYear = sFileName.Substring(0, 4) + "/";
                    string sMonth = sFileName.Substring(4, 2) + "/";
                    string sDay = sFileName.Substring(6, 2);
                    // The first eight characters are rebuilt as yyyy/MM/dd for DateTime.TryParse;
                    // with _olderThenDays 10, a file dated eleven days back gives Days 11 and is
                    // deleted, while one dated ten days back gives 10 and is kept.
                    if (DateTime.TryParse(sYear + sMonth + sDay, out dtFile) && (_today.Subtract(dtFile).Days > _olderThenDays))
                    {
                        try
                        {
                            File.Delete(sLogFile);
                        }
                        catch (Exception ex)
                        {
                            SaveLogFile("Delete files - " + ex.Message, 3);
                        }
                    }
                }
            }

        }
        #endregion
    }
}
