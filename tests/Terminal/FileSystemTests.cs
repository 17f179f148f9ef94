/*
 * Exercises IFileSystemService from a TerminalHost container inside a temporary folder, _root,
 * that is unique to each test instance. Dispose disposes the host first and then deletes the
 * folder tree. One test walks files and folders through writing, reading, listing and deleting.
 * The other clears read-only flags on a single file and on a whole folder tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autofac;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Services;
using Xunit;

namespace Tests.Terminal
{
    public class FileSystemTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly TerminalHost _host = new TerminalHost();
        /// <summary>
        /// The service is resolved anew from the container on each use.
        /// </summary>
        private IFileSystemService Files => _host.Container.Resolve<IFileSystemService>();

        public void Dispose()
        {
            _host.Dispose();
            if (Directory.Exists(_root))
                Directory.Delete(_root, true);
        }

        [Fact]
        public void FilesAndFoldersRoundTrip()
        {
            var folder = Path.Combine(_root, "a", "b");
            DirectoryHelper.CreateDirectoryRecursively(folder);
            Assert.True(Files.DirectoryExists(folder));
            var file = Path.Combine(folder, "data.bin");

            Assert.True(Files.WriteFile(file, new byte[] { 1, 2, 3, 4 }));
            // ReadByteArray returns the first given number of bytes, here 1 and 2 of 1 to 4.
            Assert.Equal(new byte[] { 1, 2 }, Files.ReadByteArray(file, 2));
            // Writing replaces the old content: after four bytes, "ab" leaves exactly "ab".
            Assert.True(Files.WriteFile(file, Encoding.UTF8.GetBytes("ab")));
            Assert.Equal("ab", ((FileSystemService)Files).ReadFile(file));
            Files.SaveFile(file, "text");
            Files.GetFileStream(file, out var stream);
            Assert.Equal("text", new StreamReader(stream, Encoding.UTF8).ReadToEnd());
            // The file is held open by another writer that allows shared read and write. Both
            // reads below still succeed.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                Assert.Equal("text", ((FileSystemService)Files).ReadFile(file));
                // Three bytes of "text" are asked for and three come back.
                Assert.Equal(3, Files.ReadByteArray(file, 3).Length);
            }

            Files.CreateFile(Path.Combine(folder, "empty.txt"));
            Files.CreateDirectory(Path.Combine(folder, "c"));
            // Listing is top-level by default, so folder "c" and deeper entries are left out.
            Assert.Equal(new[] { "data.bin", "empty.txt" }, Files.GetFiles(folder, "*").Select(Path.GetFileName).OrderBy(n => n));
            // The recursive search under _root finds only empty.txt.
            Assert.Single(Files.GetFiles(_root, "*.txt", SearchOption.AllDirectories));
            Assert.Equal(new[] { "c" }, Files.GetDirectories(folder, "*").Select(Path.GetFileName));
            // The recursive count is a, a/b and a/b/c.
            Assert.Equal(3, Files.GetDirectories(_root, "*", SearchOption.AllDirectories).Length);

            Files.DeleteFile(file);
            Assert.False(Files.FileExists(file));
            Files.DeleteDirectory(Path.Combine(folder, "c"));
            Assert.False(Files.DirectoryExists(Path.Combine(folder, "c")));
            // The folder still holds empty.txt, so deleting it throws IOException.
            Assert.Throws<IOException>(() => Files.DeleteDirectory(folder));
        }

        [Fact]
        public void DisableReadOnlyFlagClearsFilesAndFolders()
        {
            var folder = Path.Combine(_root, "locked");
            DirectoryHelper.TryCreateDirectoryWithFullAccess(folder, _host.Log.Logger());
            var file = Path.Combine(folder, "file.txt");
            var inner = Path.Combine(_root, "inner.txt");
            var deep = Path.Combine(folder, "a", "b", "deep.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(deep));
            File.WriteAllText(file, "x");
            File.WriteAllText(inner, "y");
            File.WriteAllText(deep, "z");
            File.SetAttributes(file, FileAttributes.ReadOnly);
            File.SetAttributes(inner, FileAttributes.ReadOnly);
            File.SetAttributes(deep, FileAttributes.ReadOnly);
            Assert.True(new FileInfo(file).IsReadOnly);

            // On a file the flag is cleared and true is returned. On a folder, files at every
            // depth below are cleared. A path that does not exist gives false.
            Assert.True(Files.DisableReadOnlyFlag(inner));
            Assert.False(new FileInfo(inner).IsReadOnly);
            Assert.True(Files.DisableReadOnlyFlag(folder));
            Assert.False(new FileInfo(file).IsReadOnly);
            Assert.False(new FileInfo(deep).IsReadOnly);
            Assert.False(Files.DisableReadOnlyFlag(Path.Combine(_root, "missing")));
        }
    }
}
