/*
 * Stand-in for DropNet and the Dropbox service, used by 003_dropbox. The sign-in approves at once
 * and issues random tokens. The account's files are real files below the user's application-data
 * folder (dropbox-stand-in), the app's own folder being dropbox-stand-in/Apps/APP_KEY.
 */
using System;
using System.IO;
using DropNet.Models;

namespace DropNet.Models
{
    public class AccountInfo
    {
        public string display_name { get; set; }
        public string email { get; set; }
    }

    public class MetaData
    {
        public string Size { get; set; }
        public bool Is_Deleted { get; set; }
    }

    public class UserLogin
    {
        public string Token { get; set; }
        public string Secret { get; set; }
    }
}

namespace DropNet
{
    public class DropNetClient
    {
        private static readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dropbox-stand-in");

        private readonly string apiKey;
        private UserLogin login;

        public bool UseSandbox { get; set; }

        public DropNetClient(string apiKey, string apiSecret)
        {
            this.apiKey = apiKey;
        }

        public DropNetClient(string apiKey, string apiSecret, string userToken, string userSecret) : this(apiKey, apiSecret)
        {
            login = new UserLogin { Token = userToken, Secret = userSecret };
        }

        // Makes a request token; the stand-in approves it at once.
        public string GetTokenAndBuildUrl(string callbackUrl)
        {
            login = new UserLogin { Token = Guid.NewGuid().ToString("N"), Secret = Guid.NewGuid().ToString("N") };
            return (callbackUrl ?? "http://localhost/") + "?oauth_token=" + login.Token;
        }

        public UserLogin GetAccessToken()
        {
            if (login == null) throw new InvalidOperationException("No request token: call GetTokenAndBuildUrl first");
            login = new UserLogin { Token = Guid.NewGuid().ToString("N"), Secret = Guid.NewGuid().ToString("N") };
            return login;
        }

        public AccountInfo AccountInfo()
        {
            return new AccountInfo { display_name = Environment.UserName, email = Environment.UserName + "@" + Environment.MachineName };
        }

        public MetaData UploadFile(string path, string fileName, Stream fileStream)
        {
            string remoteFile = path.TrimEnd('/') + "/" + fileName;
            string file = Local(remoteFile);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var stored = File.Create(file))
            {
                fileStream.CopyTo(stored);
            }
            return GetMetaData(remoteFile);
        }

        public MetaData GetMetaData(string path)
        {
            string file = Local(path);
            if (!File.Exists(file)) throw new FileNotFoundException("Path '" + path + "' not found");
            return new MetaData { Size = new FileInfo(file).Length + " bytes" };
        }

        public MetaData Delete(string path)
        {
            MetaData metaData = GetMetaData(path);
            File.Delete(Local(path));
            metaData.Is_Deleted = true;
            return metaData;
        }

        private string Local(string path)
        {
            return Path.Combine(UseSandbox ? Path.Combine(root, "Apps", apiKey) : root, path.TrimStart('/'));
        }
    }
}
