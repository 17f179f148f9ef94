/*
 * File and directory operations behind an interface; TerminalClient uses GetFileStream to attach a
 * task result file.
 */
using System.IO;



namespace TerminalService.Sdk.Interfaces
{
    public interface IFileSystemService
    {
        bool WriteFile(string filePath, byte[] data);

        byte[] ReadByteArray(string filePath, int byteCount);
        void SaveFile(string filename, string content);
        /// <summary>
        /// Returns the stream through an out parameter rather than as a return value;
        /// TerminalClient passes it straight into StreamContent.
        /// </summary>
        void GetFileStream(string path, out Stream stream);
        bool DirectoryExists(string path);
        bool FileExists(string path);
        void CreateDirectory(string path);

        void CreateFile(string path);

        void DeleteFile(string path);

        void DeleteDirectory(string path);

        string[] GetFiles(string path, string searchPattern);

        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);

        string[] GetDirectories(string path, string searchPattern);

        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);

        bool DisableReadOnlyFlag(string path);
    }
}
