/*
 * Runs as a console step of a larger installer and either installs or removes the shared add-in
 * files, taking a product type and an installation directory as arguments. Main picks the mode
 * from the product type and computes the shared add-in and menus folders. An uninstall checks the
 * registry for other installations, then unregisters and deletes files. An install copies the
 * files, re-registers the add-in, runs RegAsm and imports a .reg file. Every step reports through
 * OutputAndLog, which writes to the console and to the LogHelper buffer; that buffer is saved to a
 * per-user product folder at the end of an install or after a failure.
 */
using System;
using System.IO;
using System.Linq;
using Dell.Toad.SSMSAddin.Install;
using System.Xml;
using Microsoft.Win32;
using System.Reflection;
using System.Windows.Forms;

namespace SsmsInstallation
{
    public class Program
    {
        #region Main
        static void Main(string[] args)
        {
            // Both values start empty so the catch block below can tell, through sourceDirectory,
            // whether the arguments arrived.
            string productType = "";//F, T, B
            string sourceDirectory = "";
            try
            {
                OutputAndLog("------------SSMS Installer/Uninstaller-------------------");
                // A missing argument only shows a message box here and execution continues. With
                // one argument, productType is set while sourceDirectory stays empty.
                try
                {
                    productType = args[0];
                    sourceDirectory = args[1];
                    OutputAndLog("Product Type: " + productType + "\nInstallation Directory: " + sourceDirectory);
                }
                catch
                {
                    MessageBox.Show("Invalid parameters were passed from the installer to this SSMS custom " +
                    "installer module. It was expecting [Product type] \"[Installation Directory]\"");
                }

                //THIS IS ONLY FOR UNINSTALLATION.
                bool executingUninstallation = false;
                // Only the first character decides freeware, so "F" and "free" both count.
                // Freeware types never enter uninstall mode. Any other type does when it contains
                // "uninstall" in any case: "Uninstall" starts with 'u', is not freeware, and
                // matches.
                bool freewareProduct = productType.ToLower()[0] == 'f';
                if (false == freewareProduct)
                {
                    executingUninstallation = productType.ToLower().Contains("uninstall");
                }
                //--------------------------------

                string ssmsDestinationDirectory = Program.CreateSsmsDestinationDirectory();
                // Both folders are created before the mode is known, so an uninstall also creates
                // them if they are absent. The menus folder lies inside the add-in folder.
                string ssmsDestinationMenusDirectory = CreateSsmsDestinationMenuDirectory();


                //Put the SSMSInstallation Directory.
                string ssmsSourceDirectory = sourceDirectory + @"\SSMSInstallation";
                // The .reg file is read from the installation directory in both modes. An install
                // imports it, and an uninstall reads its key lines to learn which keys to delete,
                // so the file must still be there during an uninstall.
                string ssmsRegFileSourceDirectory = ssmsSourceDirectory + @"\RegisterAddIn35.reg";

                //if ssms is being uninstalled.. Custom Action uninstalling not executing..
                if (executingUninstallation)
                {
                    OutputAndLog("\n------------Multiple Toad for SQL Server Check-----");
                    // Removal runs only when the registry shows fewer than two installations.
                    if(!IfMultipleTssInstallationsExists())
                    {
                        OutputAndLog("\n------------Removing Import Data-------------------");
                        // Keys are removed while the .reg source file is still readable. RegAsm is
                        // pointed at the DLL path in the destination folder, so it runs before
                        // RemoveSSMSFiles deletes that file.
                        RegistryHelper.RemoveImportData(ssmsRegFileSourceDirectory);

                        OutputAndLog("\n------------Unregistering DLL File-------------------");
                        RegistryHelper.UnregisterDllFile(ssmsDestinationDirectory + @"\Dell.ToadSSMSAddin35.dll");
                        
                        OutputAndLog("\n------------Removing Shared Files-------------------");
                        // Menus go first because that folder is deleted recursively, while
                        // RemoveSSMSFiles deletes only named files and leaves the add-in folder in
                        // place.
                        RemoveSSMSMenusFiles(ssmsDestinationMenusDirectory);
                        RemoveSSMSFiles(ssmsDestinationDirectory);

                        OutputAndLog("\n------------End of Uninstallation of SSMS-------------------");
                    } else
                    {
                        OutputAndLog("\n------------SSMS Uninstallation Not Necessary.--------------");
                        OutputAndLog("Other Toad for SQL Server installations were detected. They may be dependent on the shared SSMS files. SSMS Files will not be removed.");
                    }
                    // The uninstall path returns without calling SaveLogToTxtFile, so its log goes
                    // only to the console unless an exception reaches the catch below.
                    return;
                }

                OutputAndLog("\n------------Copying Files-------------------");
                // Copies overwrite existing files. A missing source file throws and jumps to the
                // catch, which skips every registration step after it.
                CopyFilesToDestination(ssmsSourceDirectory, ssmsDestinationDirectory);
                CopyMenusFilesToDestination(ssmsSourceDirectory, ssmsDestinationMenusDirectory);


                //ToadSSMSAddin35 needs to be uninstalled and installed by the custom action.
                string Ssms35CustomActionDestination = ssmsDestinationDirectory + @"\Dell.ToadSSMSAddin.AddIn";   
                string ssms35DllDestination = ssmsDestinationDirectory + @"\Dell.ToadSSMSAddin.dll";

                
                OutputAndLog("\n------------Registration of Toad SSMS Addin Phase-------------------");
                // Unregistration gets the freshly copied .AddIn in the destination. Registration
                // gets the .AddIn in the source plus the DLL path in the destination and runs only
                // after a successful unregistration. Either result only picks a log message and
                // never stops the install.
                if (UnregisterCustomAction(Ssms35CustomActionDestination))
                {
                    string Ssms35CustomActionSource = ssmsSourceDirectory + @"\Dell.ToadSSMSAddin.AddIn";
                    bool successfulRegistration = RegisterCustomAction(Ssms35CustomActionSource, ssms35DllDestination);
                    if (successfulRegistration)
                    {
                        OutputAndLog("Unregistration and Registration Successful");
                    }
                    else
                    {
                        OutputAndLog("Unregistration Successful. However, Registration of Dell.ToadSSMSAddin.AddIndid not succeed. It may not be required.");
                    }
                }
                else
                {
                    OutputAndLog("Unregistration of Dell.ToadSSMSAddin.AddIndid not succeed. It may not be required.");
                }


                OutputAndLog("\n------------Registering DLL File-------------------");
                // Only the 35-suffixed add-in DLL goes through RegAsm; the other copied DLLs are
                // not registered here.
                RegistryHelper.RegisterDllFile(ssmsDestinationDirectory+ @"\Dell.ToadSSMSAddin35.dll");
                
                OutputAndLog("\n------------Registering .reg file to Registry-------------------");
                // The .reg file is imported straight from the source directory and is not copied
                // to the destination.
                RegistryHelper.ImportRegFile(ssmsRegFileSourceDirectory);

                OutputAndLog("\n------------Saving and outputting installation log-------------------");
                // The path is logged before saving so it appears in the saved file.
                // GetAppDataQuestPath does not create the folder, and SaveLogToTxtFile writes
                // nothing if the folder is missing.
                OutputAndLog("Log Save Directory: " + GetAppDataQuestPath(productType) + @"\SsmsLog.txt");
                LogHelper.GET.SaveLogToTxtFile(GetAppDataQuestPath(productType),"SsmsLog.txt");
 
            } 
            catch (Exception exception)
            {
                // The full exception text goes to the log and the message box. It is not rethrown,
                // so Main returns normally and the outer installer can continue.
                OutputAndLog("\n------------Exception Caught!-------------------");
                OutputAndLog(exception.ToString());

                // The failure log is offered only when sourceDirectory is non-blank, the sign that
                // both arguments were read. It is written to SsmsFailureLog.txt, so it does not
                // overwrite SsmsLog.txt.
                string stringAppender = "";
                if (sourceDirectory.Trim() != "")
                    stringAppender = "\nSsmsFailureLog.txt will be saved in: " + GetAppDataQuestPath(productType) + " if it already exists.";
                MessageBox.Show(exception.ToString() + "\nAn error has occured with the installation of SSMS. The Toad for SQL Server installation will continue."
                + stringAppender);

                if(sourceDirectory.Trim() != "")
                    LogHelper.GET.SaveLogToTxtFile(GetAppDataQuestPath(productType), "SsmsFailureLog.txt");
            }
        }
        #endregion

        /// <summary>
        /// Counts installations recorded under the vendor key in HKEY_LOCAL_MACHINE\SOFTWARE. For
        /// each subkey whose full path contains "sql server" in any case, every child key name that
        /// parses as a number of at least 6 counts once. Example: children 6.1 and 6.3 under one
        /// such key give 2 and return true, while a single 6.2 gives 1 and returns false.
        /// </summary>
        public static bool IfMultipleTssInstallationsExists()
        {
            RegistryKey hkeyLocalMachine = RegistryHelper.GetHkeyLocalMachineKey(@"SOFTWARE\Quest Software");

            int tssInstallationCount = 0;

            var allSubKeys = hkeyLocalMachine.GetSubKeyNames();

            foreach(string keyName in allSubKeys)
            {
                // Name is the full key path, so the text test also sees the hive and parent names.
                // The using statement disposes each subkey after its if-block.
                using (var subKey = hkeyLocalMachine.OpenSubKey(keyName))
                if (subKey.Name.ToLower().Contains("sql server"))
                {
                    //Of our installations, the only tss installation will have a subkey of
                    //6.1, 6.2, 6.3 etc.
                    var subKeyToSQLServer = subKey.GetSubKeyNames();
                    foreach(string keyNameForAllTss in subKeyToSQLServer)
                    {
                        double checkIfItIsParsedWhichWillGuaranteeItsTss = 0;
                        // A name that fails to parse leaves 0 and is ignored. Parsing uses the
                        // current culture's number format.
                        double.TryParse(keyNameForAllTss, out checkIfItIsParsedWhichWillGuaranteeItsTss);
                        if (checkIfItIsParsedWhichWillGuaranteeItsTss >= 6)
                        {
                            OutputAndLog("Detected: " + subKey.Name + " " + checkIfItIsParsedWhichWillGuaranteeItsTss.ToString());
                            tssInstallationCount++;
                        }
                    }

                }
            }
            hkeyLocalMachine.Close();

            // The count is summed over all matching keys, so two versions under a single key are
            // enough to keep the files.
            if(tssInstallationCount >= 2)
            {
                OutputAndLog(tssInstallationCount + " Toad for SQL Server installations detected. Shared SSMS files will remain.");
                return true;
            }
            else
            {
                OutputAndLog("Only " + tssInstallationCount + " Toad for SQL Server installation detected. Shared SSMS files will be removed.");
                return false;
            }

        }

        /// <summary>
        /// Builds a path under the per-user roaming application data folder: the vendor folder plus
        /// a product folder chosen by the first letter of productType. The letters f, t and b pick
        /// the freeware, trial and beta folders; anything else gets the default folder, so
        /// "Uninstall" ('u') gets the default.
        /// </summary>
        public static string GetAppDataQuestPath(string productType)
        {
            string retString = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Quest Software";

            // An empty productType makes the index throw, and the empty catch then returns just
            // the vendor folder.
            try
            {
                if (productType.ToLower()[0] == 'f')
                {
                    retString += @"\Toad for SQL Server Freeware 6.1";
                }
                else if (productType.ToLower()[0] == 't')
                {
                    retString += @"\Toad for SQL Server Trial 6.1";
                }
                else if (productType.ToLower()[0] == 'b')
                {
                    retString += @"\Toad for SQL Server Beta 6.1";
                }
                else
                {
                    retString += @"\Toad for SQL Server 6.1";
                }
            }
            catch(Exception)
            {

            }

            return retString;
        }

        #region Helper Methods
        /// <summary>
        /// Every step logs through here, so the console and the saved file show the same lines in
        /// the same order.
        /// </summary>
        public static void OutputAndLog(string message)
        {
            Console.WriteLine(message);
            LogHelper.GET.WriteNewLineToLog(message);
        }

        /// <summary>
        /// Loads the XML file at the given path (it must be a file, whatever the parameter name
        /// says), sets the text of Extensibility/Addin/Assembly to assemblyPath and saves over the
        /// same file. All three elements must exist, or the indexer chain yields null and the
        /// assignment throws.
        /// </summary>
        internal static void modifyAddinDllConfig(string destinationDirectory, string assemblyPath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(destinationDirectory);

            XmlElement addinAssemblyElement;
            addinAssemblyElement = document["Extensibility"]["Addin"]["Assembly"];
            addinAssemblyElement.InnerText = assemblyPath;
           
            document.Save(destinationDirectory);
        }

        /// <summary>
        /// Logs the target path, calls CustomActions and passes its success flag back to Main,
        /// where it only selects log messages.
        /// </summary>
        private static bool UnregisterCustomAction(string destinationDirectory)
        {
            OutputAndLog("UnregisterCustomAction applied to " + destinationDirectory);
            return CustomActions.UnregisterCustomAction(destinationDirectory);
        }

        private static bool RegisterCustomAction(string sourceDirectory, string destDirectory)
        {
            OutputAndLog("RegisterCustomAction applied to " + destDirectory);
            return CustomActions.RegisterCustomAction(sourceDirectory, destDirectory);
        }

        private static string CreateSsmsDestinationDirectory()
        {
            
            // The add-in paths are rooted in the all-users application data folder, not the
            // per-user one used for logs. CreateDirectory also makes any missing parent folders.
            string allUsersApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string directoryToSsmsAddIns = allUsersApplicationDataFolder + @"\Application Data\Microsoft\MSEnvShared\AddIns";

            if(!Directory.Exists(directoryToSsmsAddIns))
            {
                Directory.CreateDirectory(directoryToSsmsAddIns);
            }

            return directoryToSsmsAddIns;
        }

        private static string CreateSsmsDestinationMenuDirectory()
        {
            
            string allUsersApplicationDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // Same root as the add-in folder with Menus appended, so creating it also creates the
            // add-in folder if needed.
            string directoryToSsmsMenus = allUsersApplicationDataFolder + @"\Application Data\Microsoft\MSEnvShared\AddIns\Menus";

            if (!Directory.Exists(directoryToSsmsMenus))
            {
                Directory.CreateDirectory(directoryToSsmsMenus);
            }

            return directoryToSsmsMenus;
        }

        private static void RemoveFileAndOutputDeletion(string fileDirectory)
        {
            // File.Delete does not throw when the file is absent, so an already-removed file still
            // produces a Deleted line. It does throw if the folder itself is missing.
            File.Delete(fileDirectory);
            OutputAndLog("Deleted: " + fileDirectory);
        }
        private static void RemoveSSMSMenusFiles(string destinationDirectory)
        {
            string fileNameToRemove = @"\DbContextMenu.xaml";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);

            fileNameToRemove = @"\ServerContextMenu.xaml";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);

            fileNameToRemove = @"\DbContextMenu35.xaml";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);

            fileNameToRemove = @"\ServerContextMenu35.xaml";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);

            // The recursive delete also removes anything else left in the menus folder. Failures
            // here are logged and swallowed so the uninstall carries on, while failures in the
            // four file deletions above still propagate to Main.
            DirectoryInfo directoryInfo = new DirectoryInfo(destinationDirectory);
            try
            {

                directoryInfo.Delete(true);
                OutputAndLog("Deleted Folder: " + destinationDirectory);
            }
            catch(System.IO.DirectoryNotFoundException exception)
            {
                OutputAndLog(destinationDirectory + " cannot be deleted. It already doesn't exist!\n" + exception.Message); 
            }
            catch(Exception exception)
            {
                OutputAndLog("Exception when deleting Folder: " + destinationDirectory + ". \n" + exception.Message);
                //No need to throw exception because we are uninstalling. Ommitting will not hurt the user in the future.
            }
        }


        /// <summary>
        /// Deletes the eleven add-in files by name and leaves the folder itself. The list must
        /// match CopyFilesToDestination, or a newly copied file will never be removed.
        /// </summary>
        private static void RemoveSSMSFiles(string destinationDirectory)
        {
            string fileNameToRemove;

            fileNameToRemove = @"\Dell.ToadCommunication.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadGeneral.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddin.AddIn";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddin.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddin.dll.config";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddinCore.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadCommunication35.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadGeneral35.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddin35.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddin35.dll.config";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
            fileNameToRemove = @"\Dell.ToadSSMSAddinCore35.dll";
            RemoveFileAndOutputDeletion(destinationDirectory + fileNameToRemove);
        }

        /// <summary>
        /// Copies the same eleven files RemoveSSMSFiles deletes, overwriting existing copies and
        /// logging each pair. The first missing source file throws and stops the rest.
        /// </summary>
        private static void CopyFilesToDestination(string sourceDirectory, string destinationDirectory)
        {
            string fileNameToCopy;

            fileNameToCopy = @"\Dell.ToadCommunication.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadGeneral.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddin.AddIn";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddin.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddin.dll.config";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddinCore.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadCommunication35.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadGeneral35.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddin35.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddin35.dll.config";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\Dell.ToadSSMSAddinCore35.dll";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
        }

        /// <summary>
        /// Copies the four menu XAML files from the same source folder into the Menus folder;
        /// RemoveSSMSMenusFiles deletes the same four.
        /// </summary>
        private static void CopyMenusFilesToDestination(string sourceDirectory, string destinationDirectory)
        {
            string fileNameToCopy;

            fileNameToCopy = @"\DbContextMenu.xaml";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\ServerContextMenu.xaml";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);


            fileNameToCopy = @"\DbContextMenu35.xaml";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
            fileNameToCopy = @"\ServerContextMenu35.xaml";
            File.Copy(sourceDirectory + fileNameToCopy, destinationDirectory + fileNameToCopy, true);
            OutputAndLog("Copied from " + sourceDirectory + fileNameToCopy + " to " + destinationDirectory + fileNameToCopy);
        }
        #endregion
    }    
}
