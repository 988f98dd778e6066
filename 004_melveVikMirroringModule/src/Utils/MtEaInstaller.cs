/*
 * Extracts the embedded MetaTrader expert files (.ex4 and .ex5) into an MtExperts folder under the
 * data folder. It then copies the master and slave experts into the Experts subfolder of every
 * MetaTrader terminal folder found under the user's roaming application data. Install drives the
 * flow: CopyExpertFilesToDataFolder writes the resources out, GetDirectoryPaths builds one
 * destination per terminal folder for MQL4 and for MQL5, and the two CopyFileIfHashIsDifferent
 * overloads write only where the MD5 of the existing file differs. The returned count covers only
 * files written into terminal folders, so zero means every terminal was already current or none
 * was found.
 */
using melveVik.MirroringModule.Extensions;
using melveVik.MirroringModule.SlaveAccounts;
using NetUtility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace melveVik.MirroringModule.Utils
{
    public static class MtEaInstaller
    {
        // Copies the master and slave EAs for MT4 and 5 terminals installations
        public static async Task<int> Install(string dataFolder, string eaDirectoryName)
        {
            var expertFilePaths = await CopyExpertFilesToDataFolder(dataFolder);

            // Both lists come from the same terminal folders. Example: terminal folder T and
            // directory name D give T\MQL4\Experts\D and T\MQL5\Experts\D, so every terminal
            // receives both variants.
            var mt4DestinationPaths = GetDirectoryPaths(eaDirectoryName, "MQL4");
            var mt5DestinationPaths = GetDirectoryPaths(eaDirectoryName, "MQL5");

            // No installation paths, so no need to install for MT4/5
            if (mt4DestinationPaths.Length == 0 && mt5DestinationPaths.Length == 0)
                return 0;

            var mtMasterEa4FilePath = expertFilePaths.FirstOrDefault(expertFilePath => expertFilePath.EndsWith("melveVik Master.ex4", StringComparison.OrdinalIgnoreCase));
            var mtSlaveEa4FilePath = expertFilePaths.FirstOrDefault(expertFilePath => expertFilePath.EndsWith("melveVik Slave.ex4", StringComparison.OrdinalIgnoreCase));

            var mtMasterEa5FilePath = expertFilePaths.FirstOrDefault(expertFilePath => expertFilePath.EndsWith("melveVik Master.ex5", StringComparison.OrdinalIgnoreCase));
            var mtSlaveEa5FilePath = expertFilePaths.FirstOrDefault(expertFilePath => expertFilePath.EndsWith("melveVik Slave.ex5", StringComparison.OrdinalIgnoreCase));

            if (!File.Exists(mtMasterEa4FilePath)
                || !File.Exists(mtSlaveEa4FilePath)
                || !File.Exists(mtMasterEa5FilePath)
                || !File.Exists(mtSlaveEa5FilePath))
            {
                throw new FileNotFoundException("Either MetaTrader master/slave EA or both aren't existed in installation directory");
            }

            // Each source hash is computed once and reused for every destination, instead of
            // hashing the source again for each terminal.
            var masterEa4Hash = MD5HashCalculator.GetHash(mtMasterEa4FilePath);
            var slaveEa4Hash = MD5HashCalculator.GetHash(mtSlaveEa4FilePath);

            var masterEa5Hash = MD5HashCalculator.GetHash(mtMasterEa5FilePath);
            var slaveEa5Hash = MD5HashCalculator.GetHash(mtSlaveEa5FilePath);

            // Example: with two terminals, one already current and one outdated, each of the four
            // calls below copies once, so Install returns 4.
            var returnValue = 0;

            // Finally copy these files to the MT4 destination(s)
            returnValue += CopyFileIfHashIsDifferent(mtMasterEa4FilePath, mt4DestinationPaths, masterEa4Hash);
            returnValue += CopyFileIfHashIsDifferent(mtSlaveEa4FilePath, mt4DestinationPaths, slaveEa4Hash);

            // Finally copy these files to the MT5 destination(s)
            returnValue += CopyFileIfHashIsDifferent(mtMasterEa5FilePath, mt5DestinationPaths, masterEa5Hash);
            returnValue += CopyFileIfHashIsDifferent(mtSlaveEa5FilePath, mt5DestinationPaths, slaveEa5Hash);

            return returnValue;
        }

        /// <summary>
        /// Returns the destination path of every embedded .ex4 or .ex5 resource, whether or not it
        /// was rewritten. Resource names are dot-separated, and the last two segments become the
        /// file name and extension: "A.B.melveVik Master.ex4" becomes "melveVik Master.ex4".
        /// </summary>
        public static async Task<IEnumerable<string>> CopyExpertFilesToDataFolder(string dataFolder)
        {
            var assembly = Assembly.GetExecutingAssembly();

            var resourceNames = assembly.GetManifestResourceNames()
                .Where(resourceName => resourceName.EndsWith("ex4", StringComparison.OrdinalIgnoreCase)
                || resourceName.EndsWith("ex5", StringComparison.OrdinalIgnoreCase));

            var expertFilePaths = new List<string>();
            var expertsDirectory = Path.Combine(dataFolder, "MtExperts");

            if (!Directory.Exists(expertsDirectory))
                Directory.CreateDirectory(expertsDirectory);

            foreach (var resourceName in resourceNames)
            {
                var actualName = resourceName.Split('.').TakeLast(2).ToArray();
                var fileName = $"{actualName[0]}.{actualName[1]}";

                var destinationFileName = Path.Combine(expertsDirectory, fileName);

                expertFilePaths.Add(destinationFileName);

                // A file already on disk is kept when its hash equals the hash of the resource
                // stream, compared ignoring case; otherwise the resource is written over it.
                await using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                {
                    // Copy to data folder only if the resource stream hash is different from the file existed
                    if (!File.Exists(destinationFileName)
                    || !resourceStream!.GetMd5Hash().Equals(MD5HashCalculator.GetHash(destinationFileName), StringComparison.OrdinalIgnoreCase))
                    {
                        // The hash above read the stream to its end; rewind so the whole resource is written.
                        resourceStream!.Position = 0;
                        await resourceStream!.Copy(destinationFileName);
                    }
                }
            }

            return expertFilePaths;
        }

        /// <summary>
        /// Returns one &lt;terminal&gt;\&lt;terminalType&gt;\Experts\&lt;directoryName&gt; path per
        /// terminal folder. The folders may not exist yet; they are created just before copying.
        /// </summary>
        private static string[] GetDirectoryPaths(string directoryName, string terminalType)
        {
            var mtTerminalsAppDataPaths = GetMtTerminalsAppDataPaths();
            var destinationPaths = new List<string>();

            foreach (var terminalPath in mtTerminalsAppDataPaths)
            {
                var destinationPath = Path.Combine(terminalPath, terminalType, "Experts", directoryName);
                destinationPaths.Add(destinationPath);
            }

            return destinationPaths.ToArray();
        }

        // This gets the app data path for each terminal that's existed in this PC.
        private static IEnumerable<string> GetMtTerminalsAppDataPaths()
        {
            var metaTerminalsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal");

            // With no MetaQuotes terminal folder the result is empty, and Install returns 0 after
            // extracting the files.
            if (!Directory.Exists(metaTerminalsPath))
            {
                return new List<string>();
            }

            var mtTerminalsAppDataPaths = Directory.GetDirectories(metaTerminalsPath)
                .Select(terminalPath => new
                {
                    terminalPath,
                    directoryInfo = new DirectoryInfo(terminalPath)
                })
                .Where(e =>
                    // Skip the common MT EA dir
                    !e.directoryInfo.Name.Equals("Common", StringComparison.OrdinalIgnoreCase) &&
                    // Skip community MT terminal dir
                    !e.directoryInfo.Name.Equals("Community", StringComparison.OrdinalIgnoreCase) &&
                    // Skip the help dir
                    !e.directoryInfo.Name.Equals("Help", StringComparison.OrdinalIgnoreCase))
                .Select(e => e.terminalPath);

            // Each terminal has it's own folder named after the terminal ID
            return mtTerminalsAppDataPaths;
        }

        /// <summary>
        /// Counts the destinations that were actually written. A missing Experts\&lt;name&gt;
        /// folder is created first so that File.Copy has a target.
        /// </summary>
        private static int CopyFileIfHashIsDifferent(string sourceFileName, string[] destinations, string hashToCompare)
        {
            var returnValue = 0;

            var sourceFileInfo = new FileInfo(sourceFileName);

            foreach (var destination in destinations)
            {
                if (!Directory.Exists(destination))
                    Directory.CreateDirectory(destination);

                if (CopyFileIfHashIsDifferent(sourceFileName, Path.Combine(destination, sourceFileInfo.Name), hashToCompare))
                    returnValue++;
            }

            return returnValue;
        }

        /// <summary>
        /// Returns true only when a copy was made. A destination with a matching hash is left
        /// alone. A different one is deleted first, because File.Copy without overwrite throws when
        /// the target exists.
        /// </summary>
        private static bool CopyFileIfHashIsDifferent(string sourceFileName, string destinationFileName, string hashToCompare)
        {
            if (File.Exists(destinationFileName))
            {
                if (MD5HashCalculator.GetHash(destinationFileName)
                    .Equals(hashToCompare, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                File.Delete(destinationFileName);
            }

            File.Copy(sourceFileName, destinationFileName);
            return true;
        }
    }
}
