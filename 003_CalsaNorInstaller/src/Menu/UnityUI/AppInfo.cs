/*
 * Shows the installer's display name from the active config pack in a TextMeshPro label once the
 * component starts.
 */
using CalsaNor.Installer.InstallerConfig;
using UnityEngine;
using TMPro;

namespace CalsaNor.Installer.Menu.UnityUI
{
	public class AppInfo : MonoBehaviour
	{
#pragma warning disable 0649
		[SerializeField] private TMP_Text appName;
#pragma warning restore 0649
		
		private void Start(){
			appName.text = CalsaNor.Installer.InstallerConfig.InstallerConfigSingleton.singleton.activeConfigPack.installerDisplayName;
		}
	}
}
