using System;
using System.IO;
using SsmsInstallation;

namespace Dell.Toad.SSMSAddin.Install
{
    /// <summary>
    /// Registers the add-in with SSMS by the .AddIn file in the shared AddIns folder.
    /// </summary>
    public static class CustomActions
    {
        /// <summary>
        /// Removes the registered .AddIn file; true when one was there and is now gone.
        /// </summary>
        public static bool UnregisterCustomAction(string addInFile)
        {
            try
            {
                if (!File.Exists(addInFile))
                    return false;
                File.Delete(addInFile);
                return !File.Exists(addInFile);
            }
            catch (Exception exception)
            {
                Program.OutputAndLog("Cannot remove " + addInFile + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the .AddIn file from the install folder beside the dll, pointing its Assembly at it.
        /// </summary>
        public static bool RegisterCustomAction(string addInSource, string dllDestination)
        {
            try
            {
                string addInDestination = Path.GetDirectoryName(dllDestination) + @"\" + Path.GetFileName(addInSource);
                File.Copy(addInSource, addInDestination, true);
                Program.modifyAddinDllConfig(addInDestination, dllDestination);
                return true;
            }
            catch (Exception exception)
            {
                Program.OutputAndLog("Cannot register " + addInSource + ": " + exception.Message);
                return false;
            }
        }
    }
}
