/*
 * Identifies the platform an executable build targets, including server variants.
 */
namespace CalsaNor.Installer.Model {
	public enum RunTimeExePlatform {
		Unknown,
		
		Windows,
		WindowsServer,
		
		Linux,
		LinuxServer,
		
		MacOS,
		MacOSServer,
		
		Android
	}
}
