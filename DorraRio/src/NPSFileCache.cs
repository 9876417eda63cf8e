/*
 * Keeps NPS data as JSON lines in a single text file under the user's local application data
 * folder, and implements the IFileCache operations used by the sync and NPS code. The constructor
 * creates the analytics folder and its NPS subfolder. FileExists and Delete ignore their path
 * argument and act on FilePath(). Every write opens the file in append mode and adds to its end.
 * ReadNPSRulesFromFile parses the first or second line as rules, while ReadUserCountFromFile
 * parses the last line from the third onward as counts and then deletes the file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DorraRio.Http;
using DorraRio.Shared.Shared;

namespace DorraRio
{
    public sealed class NPSFileCache : IFileCache
    {
        /// <summary>
        /// The analytics root directory name.
        /// </summary>
        private const string ANALYTICS_ROOT_DIRECTORY_NAME = "TDCAF_Analytics";
        /// <summary>
        /// Upload directory name
        /// </summary>
        private const string UPLOAD_DIRECTORY_NAME = "NPS";

        /// <summary>
        /// The log file name.
        /// </summary>
        private const string LOG_FILE_NAME = "NPS.txt";

        public NPSFileCache() {
            // Folder creation errors are logged instead of thrown, so a cache object is still
            // built when the folders cannot be made.
            try {
                if (!Directory.Exists(this.GetAnalyticsDataFolder())) {
                    Directory.CreateDirectory(this.GetAnalyticsDataFolder());
                }

                if (!Directory.Exists(this.GetUploadDirectoryPath())) {
                    Directory.CreateDirectory(this.GetUploadDirectoryPath());
                }
            }
            catch (Exception exp)
            {
                Logger.Instance.Log(exp, "File cache constructor");
            }
        }

        /// <summary>
        /// Give the filepath for where exactly the file is present
        /// </summary>
        /// <returns>file path</returns>
        public string FilePath()
        {
            // When the app data path is absolute, GetUploadDirectoryPath is already rooted and
            // Path.Combine restarts at a rooted argument, so the result is <upload
            // directory>/NPS.txt. That places NPS.txt inside the directory that GetUploadableFiles
            // lists.
            return Path.Combine(this.GetAnalyticsDataFolder(), this.GetUploadDirectoryPath(), this.GetFileName());
        }

        private string GetFileName()
        {
            return LOG_FILE_NAME;
        }

        public bool IsLogFileValid()
        {
            var path = FilePath(); //for debug purpose
            var dirPath = Path.Combine(this.GetAnalyticsDataFolder(), this.GetUploadDirectoryPath()); //for debug purpose
            bool isFileCreated = false;
            // Makes sure the NPS file exists, creating the folder and an empty file when needed.
            // The result is true when the file already existed or was created, and false when
            // creation threw.
            if (!File.Exists(path))
            {
                try
                {
                    if (!Directory.Exists(dirPath)) Directory.CreateDirectory(dirPath);
                }
                catch (Exception e)
                {
                    Debug.WriteLine(e.ToString());
                }
                try
                {
                    using (File.Create(path))
                    {
                        Debug.WriteLine("filecreated sucessfully");
                        isFileCreated = true;
                    }
                }
                catch (Exception e)
                {
                    isFileCreated = false;
                    Debug.WriteLine(e.ToString());
                }
            }
            else
                isFileCreated = true;
            return isFileCreated;
        }

        /// <summary>
        /// Get analytics data path in user's app data directory.
        /// </summary>
        /// <returns>Absolute path of analytics logs directory.</returns>
        public string GetAnalyticsDataFolder()
        {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string analyticsPath = Path.Combine(appDataPath, ANALYTICS_ROOT_DIRECTORY_NAME);
            // Platform names such as Win32NT contain WIN, so on Windows a subfolder named after
            // the current process name is added; on other platforms every process shares one
            // folder.
            if (Environment.OSVersion.Platform.ToString().ToUpper().Contains("WIN"))
            {
                analyticsPath = Path.Combine(analyticsPath, System.Diagnostics.Process.GetCurrentProcess().ProcessName);
            }
            return analyticsPath;
        }

        /// <summary>
        /// Appends the file contents.
        /// </summary>
        /// <returns>The file contents.</returns>
        /// <param name="append">If set to <c>true</c> append.</param>
        /// <param name="content">Content.</param>
        public async Task<bool> AppendFileContents(bool append, string content)
        {
            // CreateFile opens in FileMode.Append, so content always goes at the end of the file;
            // the append flag only picks WriteAsync, which adds no newline, or WriteLineAsync,
            // which adds one.
            using (Stream fileStream = CreateFile(FilePath()))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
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
            }
            // Errors from opening or writing propagate to the caller; when none occur the result
            // is always true.
            return true;
        }

        public string GetSyncFilePathForUpload(string deviceId)
        {
            return FilePath();
        }

        public bool FileExists(string filePath = null)
        {
            return File.Exists(FilePath());
        }


        public void Delete(string filePath = null)
        {
            File.Delete(FilePath());
        }

        public Stream CreateFile(string sAbsolutePath)
        {
            // FileMode.Append creates the file when it is missing, positions the stream at its end
            // and opens it write-only.
            return new FileStream(sAbsolutePath, FileMode.Append);
        }

        /// <summary>
        /// Moves the file.
        /// </summary>
        /// <param name="path">Path.</param>
        public void MoveFile(string path)
        {
            // Renames the NPS file to the given destination; File.Move throws when the destination
            // already exists or the source file is missing.
            File.Move(FilePath(), path);
        }

        public string GetUploadDirectoryPath()
        {
            return Path.Combine(this.GetAnalyticsDataFolder(), UPLOAD_DIRECTORY_NAME);
        }

        public string getHashedFilePath(string deviceId)
        {
            // The file name is the MD5 hex of the device id joined to the current local time text,
            // and the file sits directly in the analytics folder rather than in the upload
            // directory.
            var data = string.Format("{0}-{1}", deviceId, DateTime.Now.ToString());
            var fileName = string.Format("{0}.txt", NameHash.CreateMD5(data));
            Logger.Instance.Log($"fileName {fileName}", System.Diagnostics.TraceEventType.Information);
            return Path.Combine(this.GetAnalyticsDataFolder(), fileName);
        }




        /// <summary>
        /// Moves the log file to upload directory.
        /// </summary>
        public void MoveLogFileToUploadDirectory()
        {
            // The N format gives 32 hex digits with no hyphens, so each moved file gets a distinct
            // .txt name in the upload directory.
            string tempfileGUID = Guid.NewGuid().ToString("N") + ".txt";
            string destPath = Path.Combine(this.GetUploadDirectoryPath(), tempfileGUID);
            Logger.Instance.Log($"Move files to temp path : {destPath}", System.Diagnostics.TraceEventType.Information);
            this.MoveFile(destPath);
        }

        public string[] GetUploadableFiles()
        {
            // Lists every file in the upload directory, including NPS.txt itself when it exists.
            return Directory.GetFiles(this.GetUploadDirectoryPath());
        }

        /// <summary>
        /// Read the user event counts from file
        /// </summary>
        /// <returns>The File data.</returns>
        public async Task<Dictionary<string, int>> ReadUserCountFromFile()
        {
            var path = this.FilePath();
            string ln;
            Dictionary<string, int> userCount = new Dictionary<string, int>();
            int counter = 0;
            // new StreamReader throws FileNotFoundException when the file is missing; nothing here
            // catches it, so the caller sees the exception.
            using (StreamReader file = new StreamReader(path))
            {
                while ((ln = await file.ReadLineAsync()) != null)
                {
                    counter++;
                    // The first two lines are skipped, and each later line is parsed and replaces
                    // the previous result, so the last line wins. A file with two or fewer lines
                    // yields an empty dictionary.
                    if (counter < 3) continue;
                    userCount = JsonConvert.DeserializeObject<Dictionary<string, int>> (ln);
                }
                file.Close();
            }
            // The file is deleted after every read that completes, so the stored counts can be
            // read only once.
            File.Delete(this.FilePath());
            return userCount;
        }

        /// <summary>
        /// Read the NPS rules from file
        /// </summary>
        /// <returns>The File data.</returns>
        public async Task<EventDetailsResponse> ReadNPSRulesFromFile(int counter = 0)
        {
            // Starts as an empty object, so a missing or unreadable file still returns a non-null
            // value; the catch below only prints the message.
            EventDetailsResponse npsRules = new EventDetailsResponse();
            string ln;
            int localCounter = 0;
            try
            {
                var path = this.FilePath();
                using (StreamReader file = new StreamReader(path))
                {
                    while ((ln = await file.ReadLineAsync()) != null)
                    {
                        // A positive counter skips the first line and parses the second; otherwise
                        // the first line is parsed. The break below stops after one parsed line.
                        if (counter > 0 && localCounter == 0) {
                            localCounter++;
                            continue;
                        }
                        npsRules = JsonConvert.DeserializeObject<EventDetailsResponse>(ln);
                        break;
                    }
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
            return npsRules;
        }
    }
}
