namespace CalsaNor.Installer.InstallerConfig {
	[UnityEngine.CreateAssetMenu(menuName ="CalsaNor/Installer/Installer Config Singleton")]
	public class InstallerConfigSingleton:UnityEngine.ScriptableObject {
		public InstallerConfigPack activeConfigPack;
		
		//static used to internally access this from anywhere in the project without the need to load via resources...
		public static InstallerConfigSingleton singleton;
		

		/// <summary>
		/// The most recently enabled instance becomes the shared one, so only one such asset should
		/// be loaded.
		/// </summary>
		void OnEnable() {
			singleton = this;
		}
	}


	public class InstallerConfigRef:UnityEngine.MonoBehaviour {
		public InstallerConfigSingleton installerConfigSingleton;

		/// <summary>
		/// Throws if no singleton asset is assigned in the inspector.
		/// </summary>
		public InstallerConfigPack activeConfigPack => installerConfigSingleton.activeConfigPack;
	}
}
