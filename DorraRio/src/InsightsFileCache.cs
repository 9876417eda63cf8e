/*
 * Manages the analytics log on disk and stages it for upload. All paths sit under a folder in
 * local application data, with the process name added as a subfolder on Windows, and the
 * constructor creates that folder and its UPLOAD subfolder. Events are appended to a single log
 * file, which gets a debug name when requested. For upload, the log is moved either to a hashed
 * name in the same folder or to a random name in the upload folder, so the next append starts a
 * new file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DorraRio.Interface;

namespace DorraRio
{
	public sealed class InsightsFileCache : IFileCache
	{
		#region Constants 

		private const string ANALYTICS_ROOT_DIRECTORY_NAME = "TDCAF_Analytics";
		private const string UPLOAD_DIRECTORY_NAME = "UPLOAD";
		private const string LOG_FILE_NAME = "TDCAFLogs.txt";

		private const string DEBUG_LOG_FILE_NAME = "TDCAFLogs_Debug.txt";

		#endregion

		#region Constructors

		readonly bool isDebugLogFile = false;
		public InsightsFileCache(bool isDebugLogFile = false)
		{
			this.isDebugLogFile = isDebugLogFile;
			// Errors creating the folders are logged, not thrown, so construction succeeds even on
			// an unwritable disk; IsLogFileValid tries again to create the main folder.
			try
			{
				string analyticsDirectory = GetAnalyticsDataFolder();

				if (!Directory.Exists(analyticsDirectory))
				{
					Directory.CreateDirectory(analyticsDirectory);
				}

				var uploadDirectory = GetUploadDirectoryPath();

				if (!Directory.Exists(uploadDirectory))
				{
					Directory.CreateDirectory(uploadDirectory);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Log(e, "File cache constructor");
			}
		}

		#endregion

		#region Implementation

		public string FilePath()
		{
			return Path.Combine(GetAnalyticsDataFolder(), GetFileName());
		}

		private string GetFileName()
		{
			if (isDebugLogFile)
				return DEBUG_LOG_FILE_NAME;
			return LOG_FILE_NAME;
		}

		public bool IsLogFileValid()
		{
			string logFile = FilePath();
			bool ableToEnsure = false;
			if (!File.Exists(logFile))
			{
				try
				{
					if (!Directory.Exists(GetAnalyticsDataFolder()))
						Directory.CreateDirectory(GetAnalyticsDataFolder());
				}
				catch (Exception exp)
				{
					System.Diagnostics.Debug.WriteLine(exp.ToString());
				}
				try
				{
					// The stream from File.Create is disposed at once so AppendFileContents can
					// open the file afterwards; an empty file counts as valid.
					using (File.Create(logFile))
					{
						System.Diagnostics.Debug.WriteLine("filecreated sucessfully");
						ableToEnsure = true;
					}
				}
				catch (Exception exp)
				{
					ableToEnsure = false;
					System.Diagnostics.Debug.WriteLine(exp.ToString());
				}
			}
			else
				ableToEnsure = true;
			return ableToEnsure;
		}

		public string GetAnalyticsDataFolder()
		{
			string pathDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string analyticsFolder = Path.Combine(pathDataFolder, ANALYTICS_ROOT_DIRECTORY_NAME);

			// Platform names such as Win32NT contain "WIN". Other platforms use the same folder
			// whatever the process name is.
			if (Environment.OSVersion.Platform.ToString().ToUpper().Contains("WIN"))
			{
				analyticsFolder = Path.Combine(analyticsFolder, Process.GetCurrentProcess().ProcessName);
			}

			return analyticsFolder;
		}

		public async Task<bool> AppendFileContents(bool append, string content)
		{
			// FileMode.Append creates the file if it is missing and starts at its end, so each
			// call adds after the existing content.
			using (var fileStream = CreateFile(FilePath()))
			using (var streamWriter = new StreamWriter(fileStream))
			{
				if (append)
				{
					await streamWriter.WriteAsync(content);
				}
				else
				{
					await streamWriter.WriteLineAsync(content);
				}
			}
			return true;
		}

		public string GetSyncFilePathForUpload(string deviceId)
		{
			string filePath = FilePath();

			// The name comes from the device id plus the log's creation time, passed through
			// NameHash.CreateMD5. Repeated calls for the same log give the same name, and an
			// existing file with that name is deleted first.
			var creationTime = File.GetCreationTime(filePath);
			var uniqueString = String.Format("{0}-{1}", deviceId, creationTime.ToString());
			var fileName = String.Format("{0}.txt", NameHash.CreateMD5(uniqueString));
			Logger.Instance.Log(String.Format("fileName {0}", fileName), TraceEventType.Information);
			string fullPath = Path.Combine(GetAnalyticsDataFolder(), fileName);
			if (File.Exists(fullPath))
			{
				File.Delete(fullPath);
			}

			// File.Move throws if the log does not exist; once the log is moved, the next append
			// creates a new one.
			File.Move(filePath, fullPath);
			Logger.Instance.Log("File Moved", TraceEventType.Information);

			return fullPath;
		}

		public bool FileExists(string filePath)
		{
			return File.Exists(filePath);
		}

		public void Delete(string filePath)
		{
			File.Delete(filePath);
		}

		public Stream CreateFile(string sAbsolutePath)
		{
			return new FileStream(sAbsolutePath, FileMode.Append);
		}

		public string getHashedFilePath(string deviceId)
		{
			string filePath = FilePath();

			// The name uses the current local time, so unlike GetSyncFilePathForUpload it differs
			// between calls; this method only builds the path and moves or creates nothing.
			var sNow = String.Format("{0}-{1}", deviceId, DateTime.Now.ToString());
			var fileName = String.Format("{0}.txt", NameHash.CreateMD5(sNow));
			Logger.Instance.Log(String.Format("fileName {0}", fileName), TraceEventType.Information);
			string fullPath = Path.Combine(GetAnalyticsDataFolder(), fileName);
			return fullPath;
		}

		public void MoveFile(string path)
		{
			File.Move(FilePath(), path);
		}

		public string GetUploadDirectoryPath()
		{
			return Path.Combine(GetAnalyticsDataFolder(), UPLOAD_DIRECTORY_NAME);
		}

		public void MoveLogFileToUploadDirectory()
		{
			// "N" format gives 32 hex digits with no dashes, which makes each staged file name
			// unique.
			var tempFileName = System.Guid.NewGuid().ToString("N") + ".txt";
			var targetUploadPath = Path.Combine(GetUploadDirectoryPath(), tempFileName);
			Logger.Instance.Log(String.Format("Move files to temp path : {0}", targetUploadPath), TraceEventType.Information);
			MoveFile(targetUploadPath);
		}

		public string[] GetUploadableFiles()
		{
			return Directory.GetFiles(GetUploadDirectoryPath());
		}

		#endregion
	}
}
