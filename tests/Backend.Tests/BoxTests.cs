using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class BoxTests
    {
        readonly string home = Run.TempDir();
        readonly string dir = Run.Install("002_boxcom");
        readonly string tokens;

        // The one folder that the program makes in the account's root folder.
        string BackupFolder => Directory.GetDirectories(Path.Combine(home, ".config", "box-stand-in", "0")).Single();

        // The tokens that auth would have stored for the uid.
        public BoxTests()
        {
            tokens = Run.Registry(Path.Combine(home, ".mono", "registry", "CurrentUser"), @"Software\CloudBackupRobot", "atoken_u1", "old-access", "rtoken_u1", "old-refresh");
        }

        Run Boxcom(params string[] args)
        {
            return Run.Mono(dir, "boxcom.exe", home, args);
        }

        [Fact]
        public void TestRefreshesAndStoresTheTokens()
        {
            var run = Boxcom("--c=test", "--uid=u1");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new[] { Environment.UserName }, run.Tagged("INFO"));
            Assert.Contains("RES:0", run.Output);
            string stored = File.ReadAllText(tokens);
            Assert.Contains("rtoken_u1", stored);
            Assert.DoesNotContain("old-refresh", stored);
        }

        [Fact]
        public void UploadStoresTheSourceInTheBackupFolder()
        {
            string src = Path.Combine(Run.TempDir(), "src.zip");
            File.WriteAllBytes(src, new byte[] { 1, 2, 3, 4, 5 });

            var run = Boxcom("--c=upload", "--uid=u1", "--src=" + src, "--dst=backup.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(Path.Combine(BackupFolder, "backup.zip")));
        }

        [Fact]
        public void DeleteRemovesTheFileAndWithoutABackupFolderHasNothingToDo()
        {
            var nothing = Boxcom("--c=delete", "--uid=u1", "--dst=old.zip");
            Assert.True(nothing.Exit == 0, nothing.ToString());
            string src = Path.Combine(Run.TempDir(), "src.zip");
            File.WriteAllText(src, "old");
            Assert.Equal(0, Boxcom("--c=upload", "--uid=u1", "--src=" + src, "--dst=old.zip").Exit);
            Assert.Equal(0, Boxcom("--c=upload", "--uid=u1", "--src=" + src, "--dst=keep.zip").Exit);

            var run = Boxcom("--c=delete", "--uid=u1", "--dst=old.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new[] { "keep.zip" }, Directory.GetFiles(BackupFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void AUidWithoutTokensFails()
        {
            var run = Boxcom("--c=upload", "--uid=nobody", "--src=" + Path.Combine(home, "none.zip"), "--dst=none.zip");

            Assert.Equal(255, run.Exit);
            Assert.Single(run.Tagged("ERROR"));
            Assert.Contains("RES:-1", run.Output);
        }
    }
}
