/*
 * Drives a row for a desktop build: the download goes to DataController with no completion
 * callback, and run starts the local executable with its log written next to it.
 */
using System.IO;
using CalsaNor.Installer.Model;
using CalsaNor.Installer.Runtime.Utility;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class AppItemUI_Standalone : AppItemUI_Base
    {
        private const string logFileName = "Player.log";

        protected override void requestDownload()
        {
            DataController.downloadStandaloneApp(linkedPackageData.remotePackage);
        }

        public override void runPressed()
        {
            // For example, C:\Apps\Game\Game.exe gives -logFile "C:\Apps\Game\Player.log". The
            // quotes keep a path with spaces as one argument.
            string additionalArguments = "-logFile \"" + getLogPath(linkedPackageData.localPackage.executablePath) + "\"";
            
            TerminalRunner.runProgram(linkedPackageData.localPackage.executablePath, additionalArguments, null, null, false, true, true);
        }
        
        private string getLogPath(string executablePath)
        { 
            return Path.Combine(Directory.GetParent(executablePath).FullName, logFileName);
        }
    }
}
