/*
 * Static delegate fields let installer parts publish status text and remote, local or linked
 * channel arrays to any subscriber.
 */
using System;
using CalsaNor.Installer.Model;

namespace CalsaNor.Installer.CentralService {
	public static class CentralEvents {
		//status messages...
		public static Action<string> statusUpdate;
		public static Action<ChannelData_Remote[]> remotesReceived;
		public static Action<ChannelData_Local[]> localsParsed;
		public static Action<ChannelData_Linked[]> linkedChannelsUpdated;

	}
}
