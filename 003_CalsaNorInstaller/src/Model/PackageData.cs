/*
 * Defines the package records the installer works with: a local install, a remote listing, and a
 * linked record pairing the two. Each subclass maps the abstract buildReport to its own storage,
 * and guid reads buildGUID from it. The linked record keeps the report given at construction and
 * works out its state from which of its two packages are set.
 */
using System;
using Object = UnityEngine.Object;

namespace CalsaNor.Installer.Model
{
    // ---------- Base
    
    public abstract class PackageData_Base
    {
        public abstract RuntimeBuildReport buildReport { get; }
        /// <summary>
        /// Throws NullReferenceException when the subclass has no report set.
        /// </summary>
        public string guid => buildReport.buildGUID;
    }

    // ---------- Linked

    public class PackageData_Linked : PackageData_Base
    {
        public PackageData_Local localPackage;
        public PackageData_Remote remotePackage;
        /// <summary>
        /// Both set gives LocalAndRemoteSynced, only local LocalNotPresentOnRemote, only remote
        /// RemoteNotPresentLocally, neither Unknown.
        /// </summary>
        public LinkedPackageState state
        {
            get
            {
                if (localPackage != null && remotePackage != null)
                {
                    return LinkedPackageState.LocalAndRemoteSynced;
                }
                else if (localPackage != null)
                {
                    return LinkedPackageState.LocalNotPresentOnRemote;
                }
                else if (remotePackage != null)
                {
                    return LinkedPackageState.RemoteNotPresentLocally;
                }

                return LinkedPackageState.Unknown;
            }
        }

        private RuntimeBuildReport _buildReport;
        
        public PackageData_Linked(RuntimeBuildReport buildReport)
        {
            _buildReport = buildReport;
        }

        public override RuntimeBuildReport buildReport => _buildReport;
    }
    
    // ---------- Local
    
    [Serializable]
    public class PackageData_Local : PackageData_Base
    {
        public RuntimeBuildReport runtimeBuildReport;
        
        // Can be dir path on MacOS or file path on other platforms
        public string executablePath;
        /// <summary>
        /// The spec's parent folder, which holds the build report.
        /// </summary>
        public string executableFolderPath;

        public override RuntimeBuildReport buildReport => runtimeBuildReport;
    }
    
    // ---------- Remote
    
    [Serializable]
    public class PackageData_Remote : PackageData_Base
    {
        public RuntimeBuildReport runtimeBuildReportData;
        
        /// <summary>
        /// Slugs are joined to domainURL with a forward slash by the download code.
        /// </summary>
        public string remotePackageURLSlug;
        public long remotePackageSize;
        
        public string remoteBuildReportURLSlug;

        public string domainURL;
        
        public override RuntimeBuildReport buildReport => runtimeBuildReportData;
    }
}
