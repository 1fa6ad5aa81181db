/*
 * Keeps log lines in memory in one lazily created shared instance and writes them all to a text
 * file on request. Lines added after a save reach disk only with another save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SsmsInstallation
{
    /// <summary>
    /// The simplest singleton.. Will save the output log to a txt file how we want it..
    /// </summary>
    public class LogHelper
    {
        private static LogHelper instance;
        public static LogHelper GET
        {
            get
            {
                if (instance == null)
                    instance = new LogHelper();
                return instance;
            }
        } 

        private List<String> messageLog;
        public LogHelper()
        {
            messageLog = new List<string>();
        }

        public void WriteNewLineToLog(string newLine)
        {
            messageLog.Add(newLine);
        }

        public void SaveLogToTxtFile(string directoryToSave, string fileName)
        {
            // Nothing is written when the directory is empty or does not exist, and an existing
            // file with that name is overwritten.
            if(directoryToSave != ""&& Directory.Exists(directoryToSave))
            {
                var logPath = directoryToSave + @"\" + fileName;
                File.WriteAllLines(logPath, this.messageLog.ToArray());
            }

        }

    }
}
