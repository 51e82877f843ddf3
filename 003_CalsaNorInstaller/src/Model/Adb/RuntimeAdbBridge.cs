/*
 * Drives the adb command-line tool to find the connected Android device and to install, remove,
 * start, stop and query an app on it. Every public command first resolves the adb executable
 * through tryGetADBPath. When adb is missing, the command does nothing beyond the error that
 * lookup logs. Commands that take a package identifier pass it through isSafeApplicationIdentifier
 * before it goes into an adb argument string. Queries run adb through TerminalRunner with an
 * output handler that sets a static field; the query resets that field beforehand and returns it
 * afterwards, so these calls share state and are not meant to overlap.
 */
using System.Diagnostics;
using System.IO;
using System;
using System.Text.RegularExpressions;

using CalsaNor.Installer.Runtime.Utility;
using CalsaNor.Installer.UserData;
using UnityEngine;

namespace CalsaNor.Installer.Model.Adb{
	
	public static class RuntimeAdbBridge{
		/// <summary>
		/// Holds the first adb path found to exist; once set, neither the user setting nor the file
		/// is checked again, so a later change to the setting has no effect here.
		/// </summary>
		private static string cachedAdbExePath;
		
		public static bool tryGetADBPath(out string adbExePath){
			if (cachedAdbExePath != null){
				adbExePath = cachedAdbExePath;
				return true;
			}
			
			if (File.Exists(UserSettings.AdbExePath)){
				cachedAdbExePath = UserSettings.AdbExePath;
				adbExePath = cachedAdbExePath;
				return true;
			}

			UnityEngine.Debug.LogError($"Cannot find Adb at {UserSettings.AdbExePath}");
			adbExePath = null;
			return false;
		}
		
		/// <summary>
		/// Accepts only letters, digits, underscores and dots. For example, "com.example.game"
		/// passes, while an identifier with a space, quote or semicolon is logged and rejected
		/// before it can reach an adb shell argument.
		/// </summary>
		private static bool isSafeApplicationIdentifier(string applicationIdentifier){
			if (!string.IsNullOrEmpty(applicationIdentifier) && Regex.IsMatch(applicationIdentifier, @"^[A-Za-z0-9_.]+$")) return true;
			UnityEngine.Debug.LogError($"Invalid application identifier: {applicationIdentifier}");
			return false;
		}

		/// <summary>
		/// Set by devicesConnectedStdOut while adb devices runs; it is cleared at the start of each
		/// check so that a device from an earlier call is not reported.
		/// </summary>
		private static string _connectedDeviceID;
		public static string connectedDeviceID => _connectedDeviceID;
		
		public static bool checkIfDeviceConnected(out string foundConnectedDeviceID, TerminalRunner.ErrorHandler errorHandler){
			//ADB will tell us our connected devices with the devices command like so:
			/*
				List of devices attached
				649KPYR07H13CQ		device
			 */
			_connectedDeviceID = null;
			
			if (tryGetADBPath(out var adbExePath)){


				string args = $"devices ";
				TerminalRunner.runProgram(adbExePath, args, devicesConnectedStdOut, errorHandler,true,true, false);
				
				if (string.IsNullOrEmpty(_connectedDeviceID)){
					foundConnectedDeviceID = null;
					return false;
				}
				
				foundConnectedDeviceID = _connectedDeviceID;
				return true;
			}
			
			foundConnectedDeviceID = null;
			return false;
		}
		
		private static void devicesConnectedStdOut (object sender, DataReceivedEventArgs args){

			if (String.IsNullOrEmpty(args.Data)) return;
			
			if (args.Data.Contains("List of devices attached")) return; //not a device
			
			// Keeps the text before the first space or tab; each output line overwrites the field,
			// so with several devices listed, the last one read is kept.
			_connectedDeviceID = args.Data.Split(' ','\t')[0];
		}
		
		
		public static void installApplicationToConnectedDevice(string fullExecutablePath, TerminalRunner.ErrorHandler errorHandler){
			
			
			if (tryGetADBPath(out var adbExePath)){

				// APK install:
				// adb install -r [APK]
				
				string args = $"install -r \"{fullExecutablePath}\"";
				TerminalRunner.runProgram(adbExePath, args, null, errorHandler,true,true, false);

				UnityEngine.Debug.Log("Android app installed");
			}

		}
		
		public static void removeApplicationFromConnectedDevice(string applicationIdentifier, TerminalRunner.ErrorHandler errorHandler){
			
			if (!isSafeApplicationIdentifier(applicationIdentifier)) return;
			
			if (tryGetADBPath(out string adbExePath)){
			
				// APK uninstall:
				// adb uninstall [PACKAGE_NAME]
				
				string args = $"uninstall \"{applicationIdentifier}\"";
				TerminalRunner.runProgram(adbExePath, args, null, errorHandler, true,true, false);

				UnityEngine.Debug.Log("Android app uninstalled");
			}
			
		}

		public static void startAppOnDevice(string applicationIdentifier, TerminalRunner.ErrorHandler errorHandler){
			
			if (!isSafeApplicationIdentifier(applicationIdentifier)) return;
			
			if (tryGetADBPath(out string adbExePath)){

				// Runs pidof first and gives up when the app is already running, instead of
				// issuing am start again.
				if (checkIfAppIsRunning(applicationIdentifier, errorHandler)){
					UnityEngine.Debug.Log("Cannot start app - already running");
					return;
				}
				
				// App start: https://answers.unity.com/questions/636997/launch-your-android-build-from-the-editor.html
				// adb shell am start -n [PACKAGE_NAME]/com.unity3d.player.UnityPlayerActivity

				string args = $"shell am start -n {applicationIdentifier}/com.unity3d.player.UnityPlayerActivity";
				TerminalRunner.runProgram(adbExePath, args, null, errorHandler, true,true, false);

				UnityEngine.Debug.Log("Started app on Android");
				
			}
		}
		
		public static void startAppOnDeviceWithCommandLineArgs(string applicationIdentifier, string commandLineArgs, TerminalRunner.ErrorHandler errorHandler){

			// Throws before any other check, and a null commandLineArgs also throws here; double
			// quotes are refused outright, while single quotes are escaped below.
			if (commandLineArgs.Contains('"')) throw new Exception("Cannot pass in command line args to Android containing a quote");
			
			if (!isSafeApplicationIdentifier(applicationIdentifier)) return;
			
			if (tryGetADBPath(out string adbExePath)){


				if (checkIfAppIsRunning(applicationIdentifier, errorHandler)){
					UnityEngine.Debug.Log("Cannot start app - already running");
					return;
				}
				
				// App start: https://answers.unity.com/questions/636997/launch-your-android-build-from-the-editor.html
				// adb shell am start -n [PACKAGE_NAME]/com.unity3d.player.UnityPlayerActivity
				var quotedArgs = "'" + commandLineArgs.Replace("'", "'\\''") + "'";
				// The quoted text is passed as the string extra named args on the launch intent.
				string args = $"shell am start -n {applicationIdentifier}/com.unity3d.player.UnityPlayerActivity --es args " + quotedArgs;
				TerminalRunner.runProgram(adbExePath, args, null, errorHandler, true,true, false);

				UnityEngine.Debug.Log("Android app started");
				
			}
		}
		
		public static void stopAppOnDevice(string applicationIdentifier, TerminalRunner.ErrorHandler errorHandler){
			
			if (!isSafeApplicationIdentifier(applicationIdentifier)) return;
			
			if (tryGetADBPath(out string adbExePath)){
			
				// force-stop is sent only when pidof reports a process, so stopping an app that is
				// not running just logs a message.
				if (checkIfAppIsRunning(applicationIdentifier, errorHandler)){
					//App Kill:
					// ./adb shell am force-stop [PACKAGE_NAME]
					string args = $"shell am force-stop {applicationIdentifier}";
					TerminalRunner.runProgram(adbExePath, args, null, errorHandler, true,true, false);
					UnityEngine.Debug.Log("Android app stopped");
					return;
				}
				UnityEngine.Debug.Log("Cannot stop app - not running");
			}
			
		}
		
		private static bool _appIsInstalled;
		private static string _queriedApplicationIdentifier;
		public static bool checkIfAppIsInstalled(string applicationIdentifier, TerminalRunner.ErrorHandler errorHandler){
			
			if (!isSafeApplicationIdentifier(applicationIdentifier)) return false;
			
			if (tryGetADBPath(out string adbExePath)){
			
				// pm list packages treats the name as a filter, so it also lists any package whose
				// name contains this identifier; only the line naming it counts.
				string args = $"shell pm list packages {applicationIdentifier}";
				// Reset before adb runs, so no matching line leaves the answer false; if adb is
				// missing, the value from the previous query is returned unchanged.
				_appIsInstalled = false;
				_queriedApplicationIdentifier = applicationIdentifier;
				TerminalRunner.runProgram(adbExePath, args, appInstalledStdOut, errorHandler, true,true, false);
				
			}
			return _appIsInstalled;
			
		}
		
		private static void appInstalledStdOut (object sender, DataReceivedEventArgs args){

			if (String.IsNullOrEmpty(args.Data)) return;
			// pm prints each package as package:<name>, so only the line naming this one counts.
			if (args.Data == "package:" + _queriedApplicationIdentifier) _appIsInstalled = true;
		}
		
		private static bool _appIsRunning;
		public static bool checkIfAppIsRunning(string applicationIdentifier, TerminalRunner.ErrorHandler errorHandler){

			if (!isSafeApplicationIdentifier(applicationIdentifier)) return false;
			
			if (tryGetADBPath(out string adbExePath)){
			
				string args = $"shell pidof {applicationIdentifier}";
				// Reset before pidof runs; if adb is missing, the value from the previous query is
				// returned unchanged.
				_appIsRunning = false;
				TerminalRunner.runProgram(adbExePath, args, appRunningStdOut, errorHandler,true,true, false);
				
			}
			return _appIsRunning;
			
		}

		private static void appRunningStdOut (object sender, DataReceivedEventArgs args){

			if (String.IsNullOrEmpty(args.Data)) return;
			
			// A running app makes pidof print a process ID such as 12345, which parses as an
			// integer; any output that does not parse leaves the answer false.
			if (Int32.TryParse(args.Data, out int result)){
				_appIsRunning = true;
			}
		}
	}
}
