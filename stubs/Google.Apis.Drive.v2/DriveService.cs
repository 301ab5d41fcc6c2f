/*
 * Stand-in for Google.Apis.Drive.v2 and the Drive service, used by 004_googledrive. Each signed-in
 * user's files are kept below the user's application-data folder, in google-drive-stand-in/USER_ID:
 * ID.json holds a file's metadata and ID.data its bytes. "root" is the id of the top level; a folder
 * is a file with the MIME type application/vnd.google-apps.folder. A listing gives 100 files a page,
 * in the order of their ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string MimeType { get; set; }
        public IList<ParentReference> Parents { get; set; }
        public LabelsData Labels { get; set; }
        public string OriginalFilename { get; set; }

        public class LabelsData
        {
            public bool? Trashed { get; set; }
            public bool? Viewed { get; set; }
        }
    }

    public class ParentReference
    {
        public string Id { get; set; }
    }

    public class FileList
    {
        public IList<File> Items { get; set; }
        public string NextPageToken { get; set; }
    }

    public class About
    {
        public User User { get; set; }
    }

    public class User
    {
        public string DisplayName { get; set; }
    }
}

namespace Google.Apis.Drive.v2
{
    public class DriveService : BaseClientService
    {
        public class Scope
        {
            public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        public DriveService(Initializer initializer) : base(initializer)
        {
            string user = ((UserCredential)initializer.HttpClientInitializer).UserId;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "google-drive-stand-in", user);
            Directory.CreateDirectory(folder);
            About = new AboutResource(user);
            Files = new FilesResource(folder);
        }

        public AboutResource About { get; private set; }
        public FilesResource Files { get; private set; }

        public override string Name => "drive";
        public override string BaseUri => "https://www.googleapis.com/drive/v2/";
        public override string BasePath => "drive/v2/";
        public override IList<string> Features => new string[0];
    }

    public class Request<T>
    {
        private readonly Func<T> execute;

        internal Request(Func<T> execute)
        {
            this.execute = execute;
        }

        public T Execute()
        {
            return execute();
        }
    }

    public class AboutResource
    {
        private readonly string user;

        internal AboutResource(string user)
        {
            this.user = user;
        }

        public Request<About> Get()
        {
            return new Request<About>(() => new About { User = new User { DisplayName = user } });
        }
    }

    public class FilesResource
    {
        private readonly string folder;

        internal FilesResource(string folder)
        {
            this.folder = folder;
        }

        public class InsertRequest : Request<Data.File>
        {
            internal InsertRequest(Func<Data.File> execute) : base(execute)
            {
            }
        }

        // The page token is the place in the listing where the page starts.
        public class ListRequest
        {
            private readonly string folder;

            internal ListRequest(string folder)
            {
                this.folder = folder;
            }

            public string PageToken { get; set; }

            public FileList Execute()
            {
                string[] all = Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray();
                int start = PageToken == null ? 0 : int.Parse(PageToken);
                return new FileList
                {
                    Items = all.Skip(start).Take(100).Select(f => JsonConvert.DeserializeObject<Data.File>(System.IO.File.ReadAllText(f))).ToList(),
                    NextPageToken = start + 100 < all.Length ? (start + 100).ToString() : null
                };
            }
        }

        public ListRequest List()
        {
            return new ListRequest(folder);
        }

        public InsertRequest Insert(Data.File body)
        {
            return new InsertRequest(() => Store(body, new MemoryStream()));
        }

        public InsertMediaUpload Insert(Data.File body, Stream stream, string contentType)
        {
            return new InsertMediaUpload(this, body, stream);
        }

        public Request<string> Delete(string fileId)
        {
            return new Request<string>(() =>
            {
                string path = Path.Combine(folder, fileId);
                if (!System.IO.File.Exists(path + ".json")) throw new FileNotFoundException("File not found: " + fileId);
                System.IO.File.Delete(path + ".json");
                System.IO.File.Delete(path + ".data");
                return "";
            });
        }

        // Saves the metadata and the stream's bytes, telling the bytes stored after each chunk.
        private Data.File Store(Data.File body, Stream content, int chunkSize = 1, Action<long> sent = null)
        {
            foreach (var parent in body.Parents ?? new List<ParentReference>())
            {
                if (parent.Id != "root" && !System.IO.File.Exists(Path.Combine(folder, parent.Id + ".json"))) throw new FileNotFoundException("File not found: " + parent.Id);
            }
            body.Id = Guid.NewGuid().ToString("N");
            body.Labels = new Data.File.LabelsData { Trashed = false, Viewed = true };
            string path = Path.Combine(folder, body.Id);
            using (var data = System.IO.File.Create(path + ".data"))
            {
                byte[] chunk = new byte[chunkSize];
                int read;
                while ((read = content.Read(chunk, 0, chunk.Length)) > 0)
                {
                    data.Write(chunk, 0, read);
                    sent?.Invoke(data.Length);
                }
            }
            System.IO.File.WriteAllText(path + ".json", JsonConvert.SerializeObject(body));
            return body;
        }

        public class InsertMediaUpload
        {
            private readonly FilesResource files;
            private readonly Data.File body;
            private readonly Stream stream;

            internal InsertMediaUpload(FilesResource files, Data.File body, Stream stream)
            {
                this.files = files;
                this.body = body;
                this.stream = stream;
            }

            public int ChunkSize { get; set; } = 10 * 1024 * 1024;
            public Data.File ResponseBody { get; private set; }
            public event Action<IUploadProgress> ProgressChanged;

            // Stores the stream chunk by chunk, telling the bytes sent after each chunk and at the end.
            public IUploadProgress Upload()
            {
                var progress = new Progress { Status = UploadStatus.Uploading };
                try
                {
                    ResponseBody = files.Store(body, stream, ChunkSize, sent => { progress.BytesSent = sent; ProgressChanged?.Invoke(progress); });
                    progress.Status = UploadStatus.Completed;
                }
                catch (Exception e)
                {
                    progress.Status = UploadStatus.Failed;
                    progress.Exception = e;
                }
                ProgressChanged?.Invoke(progress);
                return progress;
            }
        }

        private class Progress : IUploadProgress
        {
            public UploadStatus Status { get; set; }
            public long BytesSent { get; set; }
            public Exception Exception { get; set; }
        }
    }
}
