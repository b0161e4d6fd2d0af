using System;
using System.Collections.Generic;
using System.IO;

namespace Library
{
    /// <summary>
    /// The program's log and its job-file reader. Each log line goes to the log file and to the
    /// console.
    /// </summary>
    public class G
    {
        String programName;
        String logFile;

        public G(String programName, String logFileName, String logFolder)
        {
            this.programName = programName;
            logFile = Path.Combine(logFolder, logFileName);
        }

        /// <summary>
        /// The folder the running program's files are in.
        /// </summary>
        public static String getExecutablePath()
        {
            return AppContext.BaseDirectory;
        }

        public void WriteLog(String message)
        {
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + programName + ": " + message;
            File.AppendAllText(logFile, line + Environment.NewLine);
            Console.WriteLine(line);
        }

        /// <summary>
        /// Reads one "name=value" a line. Names keep their case, the value is all after the first
        /// '=', a line with no '=' gets the value "null", and a repeated name keeps its last
        /// value. A file that cannot be opened throws.
        /// </summary>
        public Dictionary<string, string> processFile(String file)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (String line in File.ReadAllLines(file))
            {
                if (line.Trim() == "")
                    continue;
                Int32 i = line.IndexOf('=');
                if (i == -1)
                    dic[line.Trim()] = "null";
                else
                    dic[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return dic;
        }
    }
}
