/*
 * Holds the build metadata read from a BuildReport.json file through JsonUtility, with every
 * scalar stored as a string. The installer uses the channel and folder fields to place and group
 * installs, productVersion to sort packages and exePlatformName to locate executables.
 */
using System;

namespace CalsaNor.Installer.Model
{
    [System.Serializable]
    public class RuntimeBuildReport
    {
        // Product
        public string productName;
        /// <summary>
        /// Compared as text when packages are sorted.
        /// </summary>
        public string productVersion;
        public string developer;

        // Unity environment
        public string unityVersion;

        // Package
        public string channelName;
        /// <summary>
        /// Install paths are install folder/channelVersionFolder/appFolderName, with appExeName
        /// below that.
        /// </summary>
        public string channelVersionFolder;
        public string appFolderName;
        public string appExeName;
        public string buildPath;
        public string buildGUID;
        public string buildTime;
        public string buildDuration;
        public string buildSize;

        // Settings
        public string sceneSpecName;
        public string platformSpecName;
        public string scriptingBackend;
        public string[] additionalPlatformParameters;
        
        public string exePlatformName;
        public string buildTarget;
        public string buildTargetGroup;
        public string subTarget;
        public string deployment;
        
        public string injectedScene;
        public string[] includedScenes;
        
        public string[] buildOptions;
        public string[] scriptingDefineSymbols;
        public string[] additionalBuildDefineSymbols;

        public string[] additionalData;
        
        [Serializable]
        public class ServerAddedData
        {
            public string remoteBuildReportPath;
            public string remotePackagePath;
        }

        public ServerAddedData serverAddedData;

        /// <summary>
        /// MemberwiseClone is shallow: the arrays and serverAddedData stay shared with the
        /// original.
        /// </summary>
        public RuntimeBuildReport copy()
        {
            return this.MemberwiseClone() as RuntimeBuildReport;
        }
    }
}
