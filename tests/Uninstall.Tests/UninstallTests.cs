/*
 * Installs a small tree into a temp folder and adds a file of its own there. It then uninstalls
 * and checks that only the installed files and folders are removed and that the recorded install
 * location is cleared.
 */
using System;
using System.IO;
using SetUp;
using Xunit;

namespace TelvoRix.Tests
{
    public class UninstallTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "uninstall_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Guarded because the root exists only once the test has created files under it.
            if (Directory.Exists(root))
                Directory.Delete(root, true);
        }

        [Fact]
        public void UninstallRemovesTheListedFilesAndTheKeyThatAnInstallWrote()
        {
            string source = Path.Combine(root, "source");
            Directory.CreateDirectory(Path.Combine(source, "Drivers"));
            File.WriteAllText(Path.Combine(source, "Uninstall.exe"), "");
            File.WriteAllText(Path.Combine(source, "Drivers", "d.sys"), "");
            string target = Path.Combine(root, "target");
            InstalledFilePath.Install(source, target, null);
            // user.txt was not part of the install, so Uninstall must leave it in place.
            File.WriteAllText(Path.Combine(target, "user.txt"), "");
            Assert.Equal(target, InstalledFilePath.GetInstalledPath());

            InstalledFilePath.Uninstall(target);

            Assert.False(File.Exists(Path.Combine(target, "Uninstall.exe")));
            Assert.False(Directory.Exists(Path.Combine(target, "Drivers")));
            Assert.True(File.Exists(Path.Combine(target, "user.txt")));
            Assert.Null(InstalledFilePath.GetInstalledPath());
        }
    }
}
