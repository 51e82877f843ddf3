/*
 * A Unity asset, created from the editor menu, that holds one installer's names, its pairs of
 * download URLs, logo, Android identifier and upload settings.
 */
using System;
using UnityEngine;

namespace CalsaNor.Installer.InstallerConfig {
	[CreateAssetMenu(menuName ="CalsaNor/Installer/Installer Config Pack")]
	public class InstallerConfigPack:ScriptableObject {
		public string installerDisplayName;
		public string installerProductName;
		public string installedAppsFolderName;
		public string defaultChannelName;

		public UrlSpec[] urlsToCheck;

		public Texture installerLogo;

		public string androidApplicationIdentifier;
		
		public string buildPackageUploadSpecName;
		public string defaultUploadDestinationName;
		
		/// <summary>
		/// Serializable so Unity saves each URL pair inline in the pack's array.
		/// </summary>
		[Serializable]
		public class UrlSpec {
			public string clientDownloadRootURL;
			public string availableDownloadsFullURL;
		}
	}
}
