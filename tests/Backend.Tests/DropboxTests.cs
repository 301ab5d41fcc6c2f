using System;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class DropboxTests
    {
        readonly string home = Run.TempDir();
        readonly string dir = Run.Install("003_dropbox");

        string AppFolder => Path.Combine(home, ".config", "dropbox-stand-in", "Apps", "YOUR_APP_KEY");

        Run Dropbox(params string[] args)
        {
            return Run.Mono(dir, "dropbox.exe", home, args);
        }

        [Fact]
        public void TestShowsTheAccount()
        {
            var run = Dropbox("--c=test", "--t=TOKEN", "--s=SECRET");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new[] { Environment.UserName + " / " + Environment.UserName + "@" + Environment.MachineName }, run.Tagged("INFO"));
        }

        [Fact]
        public void UploadStoresTheSourceInTheAppFolder()
        {
            string src = Path.Combine(Run.TempDir(), "src.zip");
            File.WriteAllBytes(src, new byte[] { 9, 8, 7 });

            var run = Dropbox("--c=upload", "--t=TOKEN", "--s=SECRET", "--src=" + src, "--dst=backup.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new byte[] { 9, 8, 7 }, File.ReadAllBytes(Path.Combine(AppFolder, "backup.zip")));
        }

        [Fact]
        public void DeleteRemovesTheFileAndAMissingOneIsNoError()
        {
            Directory.CreateDirectory(AppFolder);
            File.WriteAllText(Path.Combine(AppFolder, "old.zip"), "old");

            var run = Dropbox("--c=delete", "--t=TOKEN", "--s=SECRET", "--dst=old.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Contains("Del:True", run.Output);
            Assert.False(File.Exists(Path.Combine(AppFolder, "old.zip")));
            Assert.Equal(0, Dropbox("--c=delete", "--t=TOKEN", "--s=SECRET", "--dst=old.zip").Exit);
        }

        [Fact]
        public void AMissingSecretFails()
        {
            var run = Dropbox("--c=test", "--t=TOKEN");

            Assert.Equal(255, run.Exit);
            Assert.Empty(run.Tagged("INFO"));
        }
    }
}
