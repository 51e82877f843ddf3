using System.ComponentModel;

namespace CalsaNor.Installer.Model {
	public delegate void DownloadCompletedEventHandler( string downloadToken, AsyncCompletedEventArgs completedArgs );
	public delegate void DownloadProgressUpdatedEventHandler( string downloadToken, string progressText );
	public delegate void InstallCompletedEventHandler( string downloadToken );

	/// <summary>
	/// How a package compares between the local install and the remote list.
	/// </summary>
	public enum LinkedPackageState {
		Unknown,
		
		LocalNotPresentOnRemote,	//local only is available..
		RemoteNotPresentLocally,	//remote only is available
		LocalAndRemoteSynced,		//both are present..
		
		/// <summary>
		/// Set while a download is running, overriding the sync state.
		/// </summary>
		Downloading
	}
}
