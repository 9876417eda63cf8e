using System;
using System.Threading.Tasks;

namespace DorraRio
{
    /// <summary>
    /// Represents the access and maintanence of file in local cache.
    /// </summary>
    public interface IFileCache
    {
        /// <summary>
        /// Represents the file path.
        /// </summary>
        /// <returns>Retuns the string value representing file path.</returns>
        string FilePath();

        string GetAnalyticsDataFolder();

        /// <summary>
        /// Logger calls this before each debug-log write and skips the write, without an error,
        /// when it returns false.
        /// </summary>
        bool IsLogFileValid();

        /// <summary>
        /// Logger passes false for append on every debug line and treats the returned value as the
        /// success of the write.
        /// </summary>
        Task<bool> AppendFileContents(bool append, String content);

		/// <summary>
        /// Will return a path to the file where the events will be stored.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        string GetSyncFilePathForUpload(string deviceId);

        /// <summary>
        /// Check if the specified file path's file exists
        /// </summary>
        /// <param name="filePath">File path to check.</param>
        /// <returns>true if the file exists, false otherwise.</returns>
        bool FileExists(string filePath);
        /// <summary>
        /// Deletes the specified file in file path
        /// </summary>
        /// <param name="filePath">The file path which to delete the file for</param>
        void Delete(string filePath);

        string getHashedFilePath(string deviceId);
        
        /// <summary>
        /// Moves the event file to upload directory.
        /// </summary>
        /// <param name="path"></param>
        void MoveFile(string path);
        
        /// <summary>
        /// Returns the full directory path based on current environment.
        /// </summary>
        /// <returns></returns>
        string GetUploadDirectoryPath();
        
        /// <summary>
        /// Move the log file to upload directory.
        /// </summary>
        void MoveLogFileToUploadDirectory();

        /// <summary>
        /// returns the filepath that are available in the upload directory.
        /// </summary>
        /// <returns></returns>
        string[] GetUploadableFiles();
    }
}
