/*
 * Appends timestamped lines to a log file in a folder under the user's application data,
 * discarding any write failure so logging errors are not raised to callers.
 */
using System;
using System.IO;
using a;

namespace App.Awards {
	internal static class AppLog {
		public static void AppendLog(string message) {
			try {
				// Creating the folder first lets the append succeed on first run.
				Directory.CreateDirectory(LogFolder);
				File.AppendAllText(LogFilePath, Constants.fbf() + DateTime.Now.ToString(Constants.fbg()) + Constants.fbh() + message + Environment.NewLine);
			} catch {
			}
		}
		public static readonly string LogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Constants.fbi(), Constants.fbj());
		public static readonly string LogFilePath = Path.Combine(LogFolder, Constants.fbk());
	}
}
