/*
 * Exercises InstalledFilePath's fresh install, cover install and folder deletion against real
 * temporary folders and the uninstall registry key. Each test builds its own files under a fresh
 * temp root. The shared key is wiped before and after every test, so an InstallLocation written by
 * one test cannot be read by the next. Folder writes each file's relative path as its content, so
 * a copied file can be traced to its source by reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Uninstall;
using Xunit;

namespace SetUp.Tests
{
    /// <summary>
    /// Runs the install through the plain classes, on Mono's registry.
    /// </summary>
    public class InstallTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "setup_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Static, so every test instance uses one handle to the uninstall key under LocalMachine.
        /// </summary>
        static readonly Register Key = new Register { SubKey = ConstDefine.UninstallKey, Domain = RegDomain.LocalMachine };

        public InstallTests()
        {
            // Removes any key left by an earlier run, so the test starts with no recorded install.
            Key.DeleteSubKeyTree();
        }

        public void Dispose()
        {
            Key.DeleteSubKeyTree();
            Directory.Delete(root, true);
        }

        string Folder(string name, params string[] files)
        {
            string dir = Path.Combine(root, name);
            foreach (string file in files)
            {
                string path = Path.Combine(dir, file);
                // Creates nested folders such as Static/css first, because WriteAllText does not
                // create missing directories.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file);
            }
            return dir;
        }

        [Fact]
        public void FreshInstallCopiesTheListedFilesAndWritesInstallLocation()
        {
            string source = Folder("source", "Uninstall.exe", "log4net.dll", Path.Combine("Static", "css", "a.css"), "notes.txt");
            string target = Path.Combine(root, "target");
            var shares = new List<double>();

            InstalledFilePath.Install(source, target, shares.Add);

            Assert.True(File.Exists(Path.Combine(target, "Uninstall.exe")));
            Assert.True(File.Exists(Path.Combine(target, "log4net.dll")));
            Assert.Equal(Path.Combine("Static", "css", "a.css"), File.ReadAllText(Path.Combine(target, "Static", "css", "a.css")));
            Assert.False(File.Exists(Path.Combine(target, "notes.txt")));
            // Only the three copied files report progress, in order 1/3, 2/3 and then 1.0;
            // notes.txt is neither copied nor counted.
            Assert.Equal(new[] { 1 / 3.0, 2 / 3.0, 1.0 }, shares);
            Assert.Equal(target, InstalledFilePath.GetInstalledPath());
            Assert.Equal(target, Key.ReadRegeditKey("InstallLocation"));
        }

        [Fact]
        public void CoverInstallRemovesTheEarlierFilesFirst()
        {
            string first = Path.Combine(root, "first");
            // A null progress callback is accepted.
            InstalledFilePath.Install(Folder("v1", "Qcode.jpg", "Uninstall.exe", Path.Combine("PIE", "x.bin")), first, null);
            // This file was not installed, so it shows that the cover install removes only the
            // files it placed there.
            File.WriteAllText(Path.Combine(first, "user.txt"), "kept");

            string second = Path.Combine(root, "second");
            // The second install targets another folder, yet it first clears the installed files
            // from the first location and then records the new one.
            InstalledFilePath.Install(Folder("v2", "Uninstall.exe"), second, null);

            Assert.False(File.Exists(Path.Combine(first, "Qcode.jpg")));
            Assert.False(File.Exists(Path.Combine(first, "Uninstall.exe")));
            Assert.False(Directory.Exists(Path.Combine(first, "PIE")));
            Assert.True(File.Exists(Path.Combine(first, "user.txt")));
            Assert.True(File.Exists(Path.Combine(second, "Uninstall.exe")));
            Assert.Equal(second, InstalledFilePath.GetInstalledPath());
        }

        [Fact]
        public void DeleteFilesAndFoldersEmptiesNestedFolders()
        {
            string dir = Folder("tree", "a.txt", Path.Combine("b", "c", "d.txt"), Path.Combine("e", "f.txt"));
            Directory.CreateDirectory(Path.Combine(dir, "empty", "deeper"));

            InstalledFilePath.DeleteFilesAndFolders(dir);

            Assert.False(Directory.Exists(dir));
            // A second call on a folder that is already gone must not throw.
            InstalledFilePath.DeleteFilesAndFolders(dir);
        }
    }
}
