/*
 * Stand-in for the Box .NET SDK v2 and the Box service, used by 002_boxcom. The sign-in approves at
 * once and issues random tokens. The account's folders and files are real folders and files below
 * the user's application-data folder (box-stand-in/0 is the root folder "0"); an item's id is its
 * path from there, so ids stay the same from one run to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoxApi.V2.Model;
using File = BoxApi.V2.Model.File;

namespace BoxApi.V2.Authentication
{
    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}

namespace BoxApi.V2.Authentication.OAuth2
{
    public class TokenProvider
    {
        public TokenProvider(string clientId, string clientSecret)
        {
        }

        // The stand-in approves at once: the URL leads straight back to the redirect URI with a code.
        public string GetAuthorizationUrl(string redirectUri)
        {
            return redirectUri + "/?code=" + Guid.NewGuid().ToString("N");
        }

        public OAuthToken GetAccessToken(string code)
        {
            return Grant("authorization code", code);
        }

        public OAuthToken RefreshAccessToken(string refreshToken)
        {
            return Grant("refresh token", refreshToken);
        }

        private static OAuthToken Grant(string grant, string value)
        {
            if (string.IsNullOrEmpty(value)) throw new InvalidOperationException("invalid_request: the " + grant + " is missing");
            return new OAuthToken { AccessToken = Guid.NewGuid().ToString("N"), RefreshToken = Guid.NewGuid().ToString("N") };
        }
    }
}

namespace BoxApi.V2.Model
{
    public class Item
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class File : Item
    {
        public override string ToString()
        {
            return "File " + Name + " (" + Id + ")";
        }
    }

    public class Folder : Item
    {
        public List<File> Files { get; set; }
    }

    public class ItemCollection
    {
        public List<Item> Entries { get; set; }
    }

    public class User
    {
        public string Name { get; set; }
    }
}

namespace BoxApi.V2
{
    public class BoxManager
    {
        private static readonly string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "box-stand-in");

        public BoxManager(string accessToken)
        {
            Directory.CreateDirectory(Path.Combine(root, "0"));
        }

        public User Me()
        {
            return new User { Name = Environment.UserName };
        }

        public ItemCollection GetItems(string folderId)
        {
            string dir = FolderPath(folderId);
            var entries = Directory.GetDirectories(dir).Select(d => (Item)new Folder { Id = folderId + "/" + Path.GetFileName(d), Name = Path.GetFileName(d) });
            return new ItemCollection { Entries = entries.Concat(Files(folderId)).ToList() };
        }

        public Folder CreateFolder(string parentId, string name)
        {
            Directory.CreateDirectory(Path.Combine(FolderPath(parentId), name));
            return GetFolder(parentId + "/" + name);
        }

        public File CreateFile(string folderId, string name, Stream content)
        {
            using (var file = System.IO.File.Create(Path.Combine(FolderPath(folderId), name)))
            {
                content.CopyTo(file);
            }
            return new File { Id = folderId + "/" + name, Name = name };
        }

        public Folder GetFolder(string id)
        {
            FolderPath(id);
            return new Folder { Id = id, Name = Path.GetFileName(id), Files = Files(id).ToList() };
        }

        public void DeleteFile(string id)
        {
            string path = Path.Combine(root, id);
            if (!System.IO.File.Exists(path)) throw new FileNotFoundException("not_found: no file " + id);
            System.IO.File.Delete(path);
        }

        private IEnumerable<File> Files(string folderId)
        {
            return Directory.GetFiles(FolderPath(folderId)).Select(f => new File { Id = folderId + "/" + Path.GetFileName(f), Name = Path.GetFileName(f) });
        }

        private static string FolderPath(string id)
        {
            string dir = Path.Combine(root, id);
            if (!Directory.Exists(dir)) throw new DirectoryNotFoundException("not_found: no folder " + id);
            return dir;
        }
    }
}
