/*
 * Runs the external registration tools and edits the registry for the installer. RegAsm and
 * regedit are started as child processes through SetUpProcess with standard output redirected, and
 * each tool's output is read to the end and passed to the shared log. RemoveImportData reverses an
 * import by reading the same .reg file and deleting the key named on each HKEY_LOCAL_MACHINE line.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SsmsInstallation
{
    public static class RegistryHelper
    {
        #region Public Methods


        public static void RegisterDllFile(string dllFileToRegister)
        {
            // RegAsm comes from the directory of the running .NET runtime. The DLL path is quoted
            // so spaces in it survive.
            var regAsmDirectory = GetRegAsmDirectory();
            string regAsmCommandLineParameters = @"""" + dllFileToRegister + @""" /c";
            Program.OutputAndLog("The Command Line Parameters for RegAsm is: \n" + regAsmCommandLineParameters);

            //The reason why regedit cannot be called from the exe location: https://stackoverflow.com/questions/8429177/call-regedit-exe-from-c-sharp-code-but-it-seems-not-executing
            Process process = SetUpProcess(regAsmDirectory, regAsmCommandLineParameters);
        
            process.Start();
            string regAsmOutput;
            // Output is read to the end before WaitForExit, because waiting first could block once
            // the child fills the redirected output buffer.
            regAsmOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            Program.OutputAndLog(regAsmOutput);
        }

        public static void ImportRegFile(string regFileDirectory)
        {
            // The /s switch makes regedit import without prompting, and an empty output is
            // replaced with a note before logging.
            string regEditCommandLineParameters = @"/s """ + regFileDirectory + @"""";
            Program.OutputAndLog("The Command Line Parameters for Regedit is: \n" + regEditCommandLineParameters);
            var process = SetUpProcess("regedit.exe", regEditCommandLineParameters);

            process.Start();
            string regEditImportOutput = process.StandardOutput.ReadToEnd();
            if(regEditImportOutput == "")
            {
                regEditImportOutput = "No issues detected with importing reg file.";
            }
            process.WaitForExit();
            process.Dispose();
            Program.OutputAndLog(regEditImportOutput);
        }

        public static void UnregisterDllFile(string dllFileName)
        {
            string regAsmDirectory = GetRegAsmDirectory();
            // The /u switch asks RegAsm to unregister. As with registration, the exit code is not
            // checked, so problems show only in the logged output.
            string regAsmCommandLineParameters = @""""+ dllFileName + @""" /u";
            Program.OutputAndLog("The Input for RegAsm Unregistration is: " + regAsmCommandLineParameters);

            Process process = SetUpProcess(regAsmDirectory, regAsmCommandLineParameters);

            process.Start();
            string regAsmOutput;
            regAsmOutput = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            process.Dispose();
            Program.OutputAndLog(regAsmOutput);
        }

        public static Process SetUpProcess(string fileName, string commandLineText)
        {
            Process process = new Process();
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = commandLineText;
            // UseShellExecute must be false for RedirectStandardOutput to work.
            process.StartInfo.UseShellExecute = false; //The RegAsm giving paths will be formatted incorrectly.
            process.StartInfo.RedirectStandardOutput = true;
            return process;
        }
        #endregion

        #region Removing Import .reg file from list of paths.
        public static void RemoveImportData(string regFileDirectory)
        {
            using (TextReader file = new StreamReader(regFileDirectory))
            {
                string line;
                while ((line = file.ReadLine()) != null) //[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\.NETFramework\v4.0.30319\AssemblyFoldersEx\Dell.Toad.Local.SQL.Server\]
                {
                    // Any line containing the hive name is treated as a key header; other lines of
                    // the .reg file are skipped.
                    if (line.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        int elementCount = 2;
                        String[] stringToBuild = new String[elementCount];

                        // Example: [HKEY_LOCAL_MACHINE\SOFTWARE\A\B\] splits into
                        // HKEY_LOCAL_MACHINE, SOFTWARE, A, B, so count is 3. Indices 1 and 2 join
                        // to SOFTWARE\A, and B becomes the key to delete. Index 0, the hive name,
                        // is skipped because Registry.LocalMachine is opened directly.
                        string[] lineSplitAtBrackets = line.Split(new[] { "[", "]", "\\" }, StringSplitOptions.RemoveEmptyEntries);
                        int count = lineSplitAtBrackets.Count() - 1;
                        for(int i = 1; i < count; i++)
                        {
                            stringToBuild[0] += lineSplitAtBrackets[i];
                            if(i < count - 1)
                            {
                                stringToBuild[0] += @"\";
                            }
                        }
                        stringToBuild[1] = lineSplitAtBrackets.Last();

                        // The parent key is opened writable. OpenSubKey returns null when it is
                        // missing, so that line is skipped without a log entry.
                        using (RegistryKey hkeyLocalMachine = Registry.LocalMachine.OpenSubKey(stringToBuild[0], true))
                        
                        //Will be a subkey and delete all of the keys in the [ with \ on the end.
                        if (hkeyLocalMachine != null) {

                            try
                            {
                                // The key goes with its own subkeys; a missing key throws
                                // ArgumentException, which is only logged.
                                hkeyLocalMachine.DeleteSubKeyTree(stringToBuild[1]);
                                Program.OutputAndLog("Deleted Registry Key: " + line);
                            }
                            catch(ArgumentException ex)
                            {
                                Program.OutputAndLog("The registry key at the end does not exist: " + line + ".\nException Message:" + ex.Message);
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Registry Key and Tool Paths
        /// <summary>
        /// Opens the key read-only and returns null if it does not exist; the caller is expected to
        /// close it.
        /// </summary>
        public static RegistryKey GetHkeyLocalMachineKey(string key)
        {
            return Registry.LocalMachine.OpenSubKey(key);
        }

        static string GetRegEditDirectory()
        {
            string systemDirectory = Environment.SystemDirectory;
            string regeditDirectory = systemDirectory + @"..\regedit.exe";
            return regeditDirectory;
        }

        static string GetRegAsmDirectory()
        {
            // GetRuntimeDirectory ends with a directory separator, so the file name is appended
            // directly.
            string frameworkDirectory = RuntimeEnvironment.GetRuntimeDirectory();
            string regAsmDirectory = frameworkDirectory + "RegAsm.exe";
            return regAsmDirectory;
        }
        #endregion
    }
}
