using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Backend.Tests
{
    // The S3 stand-in (stubs/s3/s3-server) on the port that stubs/s3/amazons3.exe.config names.
    public class S3Server : IDisposable
    {
        public readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:4566/") };
        public readonly string Dir = Run.Install("001_amazons3", "s3/amazons3.exe.config", "s3/s3-endpoints.xml");
        readonly Process server;

        public S3Server()
        {
            // Private objects are read back as their owner; the stand-in does not check signatures.
            Http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "AWS AK:signature");
            server = Process.Start(new ProcessStartInfo(Path.Combine(Run.Root, "stubs", "s3", "s3-server"), "-H 127.0.0.1 -p 4566") { RedirectStandardError = true, RedirectStandardOutput = true });
            server.BeginErrorReadLine();
            server.BeginOutputReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { Http.GetAsync("").Result.Dispose(); return; }
                catch (AggregateException) { Thread.Sleep(200); }
            }
            throw new Exception("the S3 stand-in did not start");
        }

        public Run Amazons3(params string[] args)
        {
            return Run.Mono(Dir, "amazons3.exe", null, args);
        }

        public HttpStatusCode Status(string path)
        {
            using (var response = Http.GetAsync(path).Result) return response.StatusCode;
        }

        public void Dispose()
        {
            server.Kill(true);
            server.WaitForExit();
        }
    }

    public class AmazonS3Tests : IClassFixture<S3Server>
    {
        readonly S3Server s3;

        public AmazonS3Tests(S3Server s3)
        {
            this.s3 = s3;
        }

        [Fact]
        public void TestCreatesTheMissingBucketAndLeavesNoTestObject()
        {
            var run = s3.Amazons3("--c=test", "--a=AK", "--s=SK", "--b=test-bucket");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Contains("Success!", run.Output);
            Assert.Contains("test-bucket", run.Tagged("BUCKET"));
            Assert.Equal(HttpStatusCode.OK, s3.Status("test-bucket"));
            Assert.Equal(HttpStatusCode.NotFound, s3.Status("test-bucket/text_cloud_backup_robot.txt"));
        }

        [Fact]
        public void UploadStoresTheSourceUnderTheDestinationKey()
        {
            string src = Path.Combine(Run.TempDir(), "backup.zip");
            byte[] data = new byte[300000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(src, data);

            var run = s3.Amazons3("--c=upload", "--a=AK", "--s=SK", "--b=upload-bucket", "--src=" + src, "--dst=backup.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(data, s3.Http.GetByteArrayAsync("upload-bucket/backup.zip").Result);
        }

        [Fact]
        public void DeleteRemovesTheObject()
        {
            s3.Http.PutAsync("delete-bucket", null).Result.EnsureSuccessStatusCode();
            s3.Http.PutAsync("delete-bucket/old.zip", new ByteArrayContent(new byte[] { 1, 2, 3 })).Result.EnsureSuccessStatusCode();

            var run = s3.Amazons3("--c=delete", "--a=AK", "--s=SK", "--b=delete-bucket", "--dst=old.zip");

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(HttpStatusCode.NotFound, s3.Status("delete-bucket/old.zip"));
        }

        [Fact]
        public void UploadOfAMissingSourceFails()
        {
            var run = s3.Amazons3("--c=upload", "--a=AK", "--s=SK", "--b=upload-bucket", "--src=" + Path.Combine(Run.TempDir(), "none.zip"), "--dst=none.zip");

            Assert.Equal(255, run.Exit);
            Assert.Single(run.Tagged("ERROR"));
        }
    }
}
