/*
 * Installs and removes the product using a fixed list of file names and folder names, all relative
 * to the install folder. Install reads the earlier location from the uninstall registry key and
 * clears it with DeleteOldFiles. It then copies whatever the source holds of the two lists to the
 * target, and only afterwards records the new location in that key. Uninstall clears a folder the
 * same way and deletes the key. DeleteOldFiles swallows every error, and any path it cannot delete
 * now is handed to MoveFileEx for later removal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Uninstall;

namespace SetUp {
	public class InstalledFilePath {
		/// <summary>
		/// Names of single files at the top of the install folder; only these are copied or deleted
		/// there, so other files in that folder are left alone.
		/// </summary>
		public static List<string> FilesList;

		/// <summary>
		/// Names of subfolders that are copied and deleted together with all their contents.
		/// </summary>
		public static List<string> DirsList;

		/// <summary>
		/// Runs once before the class is first used, so both lists are full before Install or any
		/// delete reads them; they are public and mutable, so entries added elsewhere change what
		/// both installing and deleting touch.
		/// </summary>
		static InstalledFilePath() {
			FilesList = new List<string>();
			DirsList = new List<string>();
			FilesList.Add("api-ms-win-core-com-l1-1-0.dll");
			FilesList.Add("api-ms-win-core-winrt-error-l1-1-0.dll");
			FilesList.Add("api-ms-win-core-winrt-error-l1-1-1.dll");
			FilesList.Add("api-ms-win-core-winrt-l1-1-0.dll");
			FilesList.Add("api-ms-win-core-winrt-string-l1-1-0.dll");
			FilesList.Add("avcodec-58.dll");
			FilesList.Add("avdevice-58.dll");
			FilesList.Add("avfilter-7.dll");
			FilesList.Add("avformat-58.dll");
			FilesList.Add("avresample-4.dll");
			FilesList.Add("avutil-56.dll");
			FilesList.Add("boost_chrono-vc142-mt-x64-1_66.dll");
			FilesList.Add("boost_system-vc142-mt-x64-1_66.dll");
			FilesList.Add("boost_thread-vc142-mt-x64-1_66.dll");
			FilesList.Add("BouncyCastle.Crypto.dll");
			FilesList.Add("Commonlib.dll");
			FilesList.Add("concrt140.dll");
			FilesList.Add("DragFileProcessHelper.exe");
			FilesList.Add("DragFileProcessHelper.exe.config");
			FilesList.Add("DragIconWindow.exe");
			FilesList.Add("DragIconWindow.exe.config");
			FilesList.Add("DragMaskHelper.exe");
			FilesList.Add("DragMaskHelper.exe.config");
			FilesList.Add("ffplay.dll");
			FilesList.Add("GalaSoft.MvvmLight.dll");
			FilesList.Add("GalaSoft.MvvmLight.Extras.dll");
			FilesList.Add("Google.Protobuf.dll");
			FilesList.Add("HeySynergyFun.dll");
			FilesList.Add("ICSharpCode.SharpZipLib.dll");
			FilesList.Add("Interop.IWshRuntimeLibrary.dll");
			FilesList.Add("Interop.TaskScheduler.dll");
			FilesList.Add("libcrypto-1_1-x64.dll");
			FilesList.Add("libssl-1_1-x64.dll");
			FilesList.Add("libuvDll.dll");
			FilesList.Add("log4net.dll");
			FilesList.Add("logo.ico");
			FilesList.Add("logo2.ico");
			FilesList.Add("mfc140.dll");
			FilesList.Add("mfc140u.dll");
			FilesList.Add("mfcm140.dll");
			FilesList.Add("mfcm140u.dll");
			FilesList.Add("Microsoft.Practices.ServiceLocation.dll");
			FilesList.Add("Microsoft.WindowsAPICodePack.dll");
			FilesList.Add("Microsoft.WindowsAPICodePack.Shell.dll");
			FilesList.Add("msvcp140.dll");
			FilesList.Add("msvcp140_1.dll");
			FilesList.Add("msvcp140_2.dll");
			FilesList.Add("msvcp140_codecvt_ids.dll");
			FilesList.Add("msvcr110.dll");
			FilesList.Add("Newtonsoft.Json.dll");
			FilesList.Add("oafSDKDll.dll");
			FilesList.Add("O+Connect.exe");
			FilesList.Add("O+Connect.exe.config");
			FilesList.Add("O+Connect.exe_RM.config");
			FilesList.Add("PCConnectService.exe");
			FilesList.Add("PCConnectShellDll.dll");
			FilesList.Add("PCConnectShellEx.dll");
			FilesList.Add("Qcode.jpg");
			FilesList.Add("QRBase.dll");
			FilesList.Add("SDL2.dll");
			FilesList.Add("Servicetask.exe");
			FilesList.Add("swresample-3.dll");
			FilesList.Add("swscale-5.dll");
			FilesList.Add("TaskStart.exe");
			FilesList.Add("TaskStart.exe.config");
			FilesList.Add("ucrtbase.dll");
			FilesList.Add("ucrtbased.dll");
			FilesList.Add("Uninstall.exe");
			FilesList.Add("Uninstall.exe.config");
			FilesList.Add("vccorlib140.dll");
			FilesList.Add("vcruntime140.dll");
			FilesList.Add("vcruntime140_1.dll");
			DirsList.Add("ANT");
			DirsList.Add("Drivers");
			DirsList.Add("PIE");
			DirsList.Add("service");
			DirsList.Add("Static");
		}

		public static void DeleteOldFiles(string oldPath) {
			// The outer catch swallows anything else, such as a null oldPath failing at Equals, so
			// callers never see an error from here.
			try {
				string folder = oldPath;
				// Builds the prefix that names are appended to: C:\App becomes C:\App\, so
				// log4net.dll resolves to C:\App\log4net.dll.
				if (!folder.Equals("\\")) {
					folder = oldPath + "\\";
				}
				foreach (string file in FilesList) {
					try {
						File.Delete(folder + file);
					}
					catch {
						try {
							// When deletion fails, MoveFileEx with no destination and flag 4 asks
							// Windows to remove the file at the next restart; a failure there is
							// ignored too.
							ConstDefine.MoveFileEx(folder + file, null, 4u);
						}
						catch {
						}
					}
				}
				foreach (string dir in DirsList) {
					DeleteFilesAndFolders(folder + dir);
				}
			}
			catch {
			}
		}

		public static void DeleteFilesAndFolders(string path) {
			// A missing folder is skipped, which lets DeleteOldFiles pass every DirsList name
			// without checking first.
			if (!Directory.Exists(path)) {
				return;
			}
			// Empties the folder depth first: its own files, then each subfolder through
			// recursion, and only then the folder itself, because Directory.Delete without the
			// recursive flag fails on a folder that still holds anything.
			foreach (string file in Directory.GetFiles(path)) {
				try {
					File.Delete(file);
				}
				catch {
					try {
						ConstDefine.MoveFileEx(file, null, 4u);
					}
					catch {
					}
				}
			}
			foreach (string dir in Directory.GetDirectories(path)) {
				DeleteFilesAndFolders(dir);
			}
			try {
				Directory.Delete(path);
			}
			catch {
				try {
					// A file that was only scheduled for later removal keeps the folder non-empty,
					// so the folder is scheduled the same way.
					ConstDefine.MoveFileEx(path, null, 4u);
				}
				catch {
				}
			}
		}

		/// <summary>
		/// The install folder that the uninstall key names, or null when there is none.
		/// </summary>
		public static string GetInstalledPath() {
			return UninstallRegister().ReadRegeditKey("InstallLocation")?.ToString();
		}

		/// <summary>
		/// Removes the earlier install that the uninstall key names, copies the listed files and
		/// folders that sourcePath holds to targetPath, then writes the uninstall key. progress gets
		/// the share done, from 0 to 1, after each file.
		/// </summary>
		public static void Install(string sourcePath, string targetPath, Action<double> progress) {
			string oldPath = GetInstalledPath();
			// The old folder is cleared before any copying, so installing over the same folder
			// first removes its listed files and then writes them again.
			if (!string.IsNullOrEmpty(oldPath) && Directory.Exists(oldPath)) {
				DeleteOldFiles(oldPath);
			}
			Directory.CreateDirectory(targetPath);
			var files = new List<string>();
			foreach (string file in FilesList) {
				// Only names the source actually holds are taken; missing ones are skipped without
				// error.
				if (File.Exists(Path.Combine(sourcePath, file))) {
					files.Add(file);
				}
			}
			foreach (string dir in DirsList) {
				string from = Path.Combine(sourcePath, dir);
				if (Directory.Exists(from)) {
					foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) {
						// Makes each path relative to sourcePath: D:\pkg\ trims to D:\pkg (6
						// characters), so skipping 7 turns D:\pkg\service\a.dll into
						// service\a.dll.
						files.Add(file.Substring(sourcePath.TrimEnd('\\', '/').Length + 1));
					}
				}
			}
			for (int i = 0; i < files.Count; i++) {
				string target = Path.Combine(targetPath, files[i]);
				// Creates the subfolder tree that a relative path such as service\a.dll needs;
				// File.Copy then overwrites any existing target.
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(Path.Combine(sourcePath, files[i]), target, true);
				// With 4 files progress gets 0.25, 0.5, 0.75 and 1; with no files it is never
				// called.
				progress?.Invoke((i + 1) / (double)files.Count);
			}
			// The key is written only after every copy has succeeded; a failed copy throws out of
			// Install and leaves the earlier key as it was.
			Register register = UninstallRegister();
			register.WriteRegeditKey("InstallLocation", targetPath);
			register.WriteRegeditKey("DisplayName", ConstDefine.ExeName);
			register.WriteRegeditKey("UninstallString", "\"" + Path.Combine(targetPath, "Uninstall.exe") + "\"");
			register.WriteRegeditKey("AllowDcs", ConstDefine.AllowDcs ? 1 : 0);
		}

		/// <summary>
		/// Removes the installed product from installPath and deletes its uninstall key.
		/// </summary>
		public static void Uninstall(string installPath) {
			// A null installPath is absorbed by DeleteOldFiles, so the key is still deleted.
			DeleteOldFiles(installPath);
			UninstallRegister().DeleteSubKeyTree();
		}

		private static Register UninstallRegister() {
			// A new Register is built on each call, always for the uninstall subkey under the
			// local machine hive.
			return new Register { SubKey = ConstDefine.UninstallKey, Domain = RegDomain.LocalMachine };
		}
	}
}
