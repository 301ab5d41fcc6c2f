using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Backend.Tests
{
    public class GoogleDriveTests
    {
        readonly string home = Run.TempDir();
        readonly string dir = Run.Install("004_googledrive");

        string Drive => Path.Combine(home, ".config", "google-drive-stand-in", "u1");

        // Signs u1 in through the stand-in, as a user would before running the program.
        public GoogleDriveTests()
        {
            Assert.Equal(0, Run.Start(Path.Combine(Run.Root, "stubs", "google-signin"), new[] { "u1" }, home, home, null).Exit);
        }

        Run GoogleDrive(params string[] args)
        {
            return Run.Mono(dir, "googledrive.exe", home, args);
        }

        // The stored files' metadata, each with the path of its bytes.
        (JsonElement meta, string data)[] Files()
        {
            return Directory.GetFiles(Drive, "*.json")
                .Select(f => (JsonDocument.Parse(File.ReadAllText(f)).RootElement, Path.ChangeExtension(f, ".data"))).ToArray();
        }

        static string Title((JsonElement meta, string data) file)
        {
            return file.meta.GetProperty("Title").GetString();
        }

        [Fact]
        public void AuthCreatesTheBackupFolder()
        {
            var run = GoogleDrive("--c=auth", "--uid=u1");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new[] { "u1" }, run.Tagged("INFO"));
            var folder = Assert.Single(Files());
            Assert.Equal("application/vnd.google-apps.folder", folder.meta.GetProperty("MimeType").GetString());
            Assert.Equal("root", folder.meta.GetProperty("Parents")[0].GetProperty("Id").GetString());
        }

        [Fact]
        public void TestLeavesNothingBehind()
        {
            var run = GoogleDrive("--c=test", "--uid=u1");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Empty(Directory.GetFiles(Drive));
        }

        [Fact]
        public void UploadStoresTheSourceChunkByChunkInTheBackupFolder()
        {
            string src = Path.Combine(Run.TempDir(), "src.zip");
            byte[] data = new byte[600000];
            new Random(2).NextBytes(data);
            File.WriteAllBytes(src, data);

            var run = GoogleDrive("--c=upload", "--uid=u1", "--src=" + src, "--dst=backup.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new[] { "43", "87", "99" }, run.Tagged("PROGRESS"));
            var files = Files();
            var folder = Assert.Single(files, f => f.meta.GetProperty("MimeType").GetString() == "application/vnd.google-apps.folder");
            var backup = Assert.Single(files, f => Title(f) == "backup.zip");
            Assert.Equal(folder.meta.GetProperty("Id").GetString(), backup.meta.GetProperty("Parents")[0].GetProperty("Id").GetString());
            Assert.Equal(data, File.ReadAllBytes(backup.data));
        }

        [Fact]
        public void DeleteRemovesTheFile()
        {
            string src = Path.Combine(Run.TempDir(), "src.zip");
            File.WriteAllText(src, "backup");
            Assert.Equal(0, GoogleDrive("--c=upload", "--uid=u1", "--src=" + src, "--dst=old.zip").Exit);

            var run = GoogleDrive("--c=delete", "--uid=u1", "--dst=old.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Contains("Del", run.Output);
            Assert.DoesNotContain(Files(), f => Title(f) == "old.zip");
        }

        // Writes the metadata of a file or folder straight into the stand-in's store.
        void Stored(string id, string title, string mimeType)
        {
            Directory.CreateDirectory(Drive);
            File.WriteAllText(Path.Combine(Drive, id + ".json"), JsonSerializer.Serialize(new { Id = id, Title = title, MimeType = mimeType, Labels = new { Trashed = false } }));
        }

        [Fact]
        public void UploadAndDeleteFindFilesBeyondTheFirstListingPage()
        {
            for (int i = 0; i < 100; i++) Stored(i.ToString("D32"), "other" + i + ".zip", "application/zip");
            Stored(new string('f', 32), "Cloud Backup Robot", "application/vnd.google-apps.folder");
            string src = Path.Combine(Run.TempDir(), "src.zip");
            File.WriteAllText(src, "backup");

            var upload = GoogleDrive("--c=upload", "--uid=u1", "--src=" + src, "--dst=late.zip");

            Assert.True(upload.Exit == 0, upload.ToString());
            var backup = Assert.Single(Files(), f => Title(f) == "late.zip");
            Assert.Equal(new string('f', 32), backup.meta.GetProperty("Parents")[0].GetProperty("Id").GetString());
            Assert.Single(Files(), f => Title(f) == "Cloud Backup Robot");

            var delete = GoogleDrive("--c=delete", "--uid=u1", "--dst=late.zip");

            Assert.True(delete.Exit == 0, delete.ToString());
            Assert.DoesNotContain(Files(), f => Title(f) == "late.zip");
        }

        // The listing still shows a backup folder that the service no longer holds.
        [Fact]
        public void UploadThatTheServiceRefusesFails()
        {
            Stored("listed", "Cloud Backup Robot", "application/vnd.google-apps.folder");
            File.Move(Path.Combine(Drive, "listed.json"), Path.Combine(Drive, "stale.json"));
            string src = Path.Combine(Run.TempDir(), "src.zip");
            File.WriteAllText(src, "backup");

            var run = GoogleDrive("--c=upload", "--uid=u1", "--src=" + src, "--dst=backup.zip");

            Assert.Equal(255, run.Exit);
            Assert.Equal(new[] { "File not found: listed" }, run.Tagged("ERROR"));
        }

        [Fact]
        public void UploadOfAMissingSourceFails()
        {
            var run = GoogleDrive("--c=upload", "--uid=u1", "--src=" + Path.Combine(home, "none.zip"), "--dst=none.zip");

            Assert.Equal(255, run.Exit);
            Assert.Single(run.Tagged("ERROR"));
        }
    }
}
