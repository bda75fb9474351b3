/*
 * Runs the installer through Program.Main against a fresh temporary target directory, which
 * contains a space and ends in a slash, while controlling the app-paths registry key that Commit
 * reads. The constructor deletes that key before each test. Tests then read the order of manager
 * runs from the log named by CEAPPMGR_LOG.
 */
using System;
using System.ComponentModel;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CABInstallCustomAction
{
    public class CABFileInstallerTests
    {
        const string AppKey = @"Software\microsoft\windows\currentversion\app paths\ceappmgr.exe";
        /// <summary>
        /// The trailing slash lets tests build paths by plain concatenation, such as dir +
        /// "sql.ini".
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "target dir") + "/";

        static CABFileInstallerTests()
        {
            // Mono keeps HKLM in this folder; a fresh one leaves the machine's registry alone.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public CABFileInstallerTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("CEAPPMGR_LOG", dir + "ran.log");
            // Passing false means no exception when the key is absent, so each test starts without
            // it.
            Registry.LocalMachine.DeleteSubKeyTree(AppKey, false);
        }

        void Commit()
        {
            Program.Main(new[] { "targetdir=" + dir });
        }

        [Fact]
        public void CommitRunsManagerOnRuntimeThenDatabaseIni()
        {
            // Climbs four folders from the test output directory to reach the stubs folder.
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ceappmgr"));
            Registry.LocalMachine.CreateSubKey(AppKey).SetValue(null, stub);
            Commit();
            // The runtime ini must be run before sql.ini.
            Assert.Equal(new[] { dir + "NETCFv35.ini", dir + "sql.ini" }, File.ReadAllLines(dir + "ran.log"));
        }

        [Fact]
        public void CommitWithoutManagerKeyThrows()
        {
            Assert.Equal("ActiveSync Not Installed", Assert.Throws<Exception>(Commit).Message);
        }

        [Fact]
        public void CommitWithStaleManagerPathThrows()
        {
            Registry.LocalMachine.CreateSubKey(AppKey).SetValue(null, dir + "ceappmgr.exe");
            Assert.IsType<Win32Exception>(Assert.Throws<Exception>(Commit).InnerException);
        }

        [Fact]
        public void CommitWithKeyButNoPathRunsNothing()
        {
            // The key exists, but its default value, which holds the manager path, stays unset.
            Registry.LocalMachine.CreateSubKey(AppKey).SetValue("other", "x");
            Commit();
            Assert.False(File.Exists(dir + "ran.log"));
        }

        [Fact]
        public void InstallParamsRejectsNullEvent()
        {
            Assert.Throws<Exception>(() => new CABFileInstaller.InstallParams(null, "sql.ini"));
        }
    }
}
