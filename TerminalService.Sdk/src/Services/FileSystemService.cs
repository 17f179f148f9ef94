/*
 * Wraps System.IO file and folder operations behind IFileSystemService, which DeviceService uses
 * to store its device id. Binary and text reads open files with FileShare.ReadWrite so they don't
 * block other writers. SaveFile and GetFileStream log and rethrow, WriteFile and
 * DisableReadOnlyFlag log and return false, and the other methods let exceptions pass. Existence
 * checks make creating or deleting a no-op when the target is already present or already gone.
 */
using System;
using System.IO;
using System.Text;
using Serilog;
using TerminalService.Sdk.Interfaces;

namespace TerminalService.Sdk.Services
{
    public class FileSystemService : IFileSystemService
    {
        private readonly ILogger _logger;
        
        public FileSystemService(ILogger logger)
        {
            _logger = logger;
        }
        
        public byte[] ReadByteArray(string filePath, int byteCount)
        {
            using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new BinaryReader(fileStream, Encoding.UTF8, false);
            // ReadBytes returns fewer bytes when the file is shorter, so a 10-byte file read with
            // byteCount 16 gives a 10-byte array. A missing file throws FileNotFoundException.
            return reader.ReadBytes(byteCount);
        }

        public void SaveFile(string filename, string content)
        {
            try
            {
                // FileMode.Create replaces earlier content. A StreamWriter with Encoding.UTF8
                // writes a byte order mark first, which the StreamReader in ReadFile strips.
                using var fileStream = new FileStream(filename, FileMode.Create);
                using StreamWriter file = new StreamWriter(fileStream, System.Text.Encoding.UTF8);
                file.Write(content);
            }
            catch (Exception e)
            {
                // Logged at Information level and rethrown, so the caller still sees the failure.
                _logger?.Information(e, "[FileSystemService]: {Message}", e.Message);
                throw;
            }
        }

        public void GetFileStream(string path, out Stream stream)
        {
            try
            {
                // The whole file is copied into memory so the file handle is closed before
                // returning, and the caller owns the MemoryStream.
                stream = new MemoryStream();
                using var fileStream = File.OpenRead(path);
                fileStream.CopyTo(stream);
                // Rewound so the caller reads from the start instead of the end CopyTo left.
                stream.Position = 0;
            }
            catch (Exception e)
            {
                _logger?.Information(e, "[FileSystemService]: {Message}", e.Message);
                throw;
            }
        }

        public string ReadFile(string filePath)
        {
            using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fileStream, Encoding.UTF8);
            // Reads the whole file as text, as SaveFile and WriteFile write it.
            return reader.ReadToEnd();
        }
        
        public bool WriteFile(string filePath, byte[] data)
        {
            try
            {
                // Create truncates, so the file holds only the new bytes.
                using var fileStream = File.Open(filePath, FileMode.Create);
                using var writer = new BinaryWriter(fileStream, Encoding.UTF8, false);
                // Writes the raw bytes with no length prefix, as ReadByteArray and ReadFile read them.
                writer.Write(data);
                return true;
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
                return false;
            }
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }
        
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void CreateDirectory(string path)
        {
            if (DirectoryExists(path)) return;
            // Directory.CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(path);
        }
        
        public void CreateFile(string path)
        {
            if(FileExists(path)) return;
            // Dispose closes the handle File.Create opens, leaving an empty file that other code
            // can open at once.
            File.Create(path).Dispose();
        }

        public void DeleteFile(string path)
        {
            if(FileExists(path) is false) return;
            File.Delete(path);
        }
        
        public void DeleteDirectory(string path)
        {
            if(DirectoryExists(path) is false) return;
            // Without the recursive flag, Directory.Delete throws IOException when the folder is
            // not empty.
            Directory.Delete(path);
        }
        
        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }
        
        public string[] GetFiles(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetFiles(path, searchPattern, searchOption);
        }
        
        public string[] GetDirectories(string path, string searchPattern)
        {
            return Directory.GetDirectories(path, searchPattern);
        }
        
        public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption)
        {
            return Directory.GetDirectories(path, searchPattern, searchOption);
        }
        

        /// <summary>
        /// Clears the read-only flag of a file, or of a folder and what it holds. False when the
        /// path is missing or the flag could not be cleared.
        /// </summary>
        public bool DisableReadOnlyFlag(string path)
        {
            try
            {
                if (FileExists(path))
                    File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                else if (DirectoryExists(path))
                    Extensions.DirectoryHelper.ClearReadOnlyDeep(new DirectoryInfo(path));
                else
                    return false;
                return true;
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
                return false;
            }
        }
    }
}
