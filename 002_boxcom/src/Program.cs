using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using BoxApi.V2;
using BoxApi.V2.Model;
using BoxApi.V2.Authentication;
using BoxApi.V2.Authentication.OAuth2;

using System.Text.RegularExpressions;

using Microsoft.Win32;

namespace boxcom
{
    class Program
    {
        private static string token;
        private static string secret;
        private static string srcFile = "";
        private static string dstFile = "";
        private static string folderName = "Cloud Backup Robot";
        private static string cmd;
        private static bool isDebug = false;

        // CloudBackupRobot
        public static string clientId = "YOUR_CLIENT_ID";
        public static string clientSecret = "YOUR_CLIENT_SECRET";
        static int port = 18988;

        static TcpListener listener;
        static TcpClient socket;
        static string code;
        public static StreamWriter outputStream;
        static bool is_active = true;
        public static string uid = "";
        public static string atoken;
        public static string rtoken;

        public static string regRoot = @"HKEY_CURRENT_USER\Software\CloudBackupRobot";

        static int Main(string[] args)
        {
            foreach(string s in args)
            {
                if(s.StartsWith("--c="))
                {
                    cmd = s.Substring(4).Trim(new char[]{' ', '\r', '\n', '\t', '\"'});

                }
                if (s.StartsWith("--uid="))
                {
                    uid = s.Substring(6).Trim(new char[] { ' ', '\r', '\n', '\t', '\"' });
                }
                if (s.StartsWith("--src="))
                {
                    srcFile = s.Substring(6).Trim(new char[] { ' ', '\r', '\n', '\t', '\"' });

                }
                if (s.StartsWith("--dst="))
                {
                    dstFile = s.Substring(6).Trim(new char[] { ' ', '\r', '\n', '\t', '\"' });

                }

            }
            srcFile = srcFile.Replace("/", @"\");
            dstFile = dstFile.Replace("/", @"\");


            int r = 0;
            if (isDebug)
            {
                uid = "demo0001";

                srcFile = @"F:\mssql__2014-02-21__19-43__a74a853d10.zip";
                dstFile = "backup222.zip";
                Console.WriteLine("auth: " + auth());
                Console.WriteLine("test: " + test());
            }
            else
            {
                if (cmd == "auth")
                {
                    r = auth() ? 0 : -1;
                }
                if (cmd == "test")
                {
                    r = test() ? 0 : -1;
                }
                if (cmd == "upload")
                {
                    r = upload() ? 0 : -1;
                }
                if (cmd == "delete")
                {
                    r = delete() ? 0 : -1;
                }
                Console.WriteLine("RES:" + r);
                return r;
            }
            return -1;
        }



        private static void printData(string id, string data)
        {
            data = data.Replace("\n", "####NEW####");
            data = data.Replace("\r", "");
            Console.WriteLine("\n>>>" + id + ">>>" + data + "<<<" + id + "<<<\n");
            Console.Write("\n");
        }

        private static String streamReadLine(System.IO.Stream inputStream)
        {
            int next_char;
            string data = "";
            while (true)
            {
                next_char = inputStream.ReadByte();
                if (next_char == '\n') break;
                if (next_char == '\r') continue;
                if (next_char == -1) { Thread.Sleep(1); continue; };
                data += System.Convert.ToChar(next_char);
            }
            return data;
        }

        private static void process()
        {
            // we can't use a StreamReader for input, because it buffers up extra data on us inside it's
            // "processed" view of the world, making it appear that the stream has no more data available.
            System.IO.Stream ins = null;
            try
            {
                ins = new System.IO.BufferedStream(socket.GetStream());

                // we probably shouldn't be using a streamwriter for all output from handlers either
                outputStream = new StreamWriter(new BufferedStream(socket.GetStream()));

                do
                {
                    string line = streamReadLine(ins);
                    code  = Regex.Match(line, @"code=(.+?)\s").Groups[1].Value;
                    Console.WriteLine("R: '" + line + "'");
                    Console.WriteLine("C: '" + code + "'");
                } while(string.IsNullOrEmpty(code));

                outputStream.Write("HTTP/1.0 302 OK\n");
                outputStream.Write("Content-Type: text/html\n");
                outputStream.Write("Location: http://vendor.example/one-drive.php\n");
                outputStream.Write("Connection: close\n");
                outputStream.Write("\n");
            }
            catch (Exception)
            {
            }

            outputStream.Flush();
            outputStream = null;
            ins = null;
            socket.Close();

            is_active = false; // we are done :)
        }



        static bool upload()
        {
            try
            {
                loadTokens();
                TokenProvider provider = new TokenProvider(clientId, clientSecret);
                OAuthToken token2 = provider.RefreshAccessToken(rtoken);
                atoken = token2.AccessToken;
                rtoken = token2.RefreshToken;
                saveTokens();
                Console.WriteLine("--0--");
                BoxManager manager = new BoxManager(atoken);
                var fileStream = System.IO.File.Open(srcFile, System.IO.FileMode.Open);
                Console.WriteLine("--1--");

                string rootFolderId = "";
                var items = manager.GetItems("0");
                foreach (var item in items.Entries)
                {
                    if (item.Name == folderName)
                    {
                        rootFolderId = item.Id;
                        break;
                    }
                }
                Console.WriteLine("--2--");
                if (string.IsNullOrEmpty(rootFolderId))
                {
                    var folder = manager.CreateFolder("0", "Cloud Backup Robot");
                    rootFolderId = folder.Id;
                }
                Console.WriteLine("--3--");
                var file = manager.CreateFile(rootFolderId, dstFile, fileStream);
                setValue(dstFile, file.Id);
                Console.WriteLine(file.Id);
                Console.WriteLine(file.ToString());
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                printData("ERROR", e.Message);
                return false;
            }

        }

        static bool delete()
        {
            try
            {
                loadTokens();
                TokenProvider provider = new TokenProvider(clientId, clientSecret);
                OAuthToken token2 = provider.RefreshAccessToken(rtoken);
                atoken = token2.AccessToken;
                rtoken = token2.RefreshToken;
                saveTokens();
                
                BoxManager manager = new BoxManager(atoken);
                string rootFolderId = "";
                var items = manager.GetItems("0");
                foreach (var item in items.Entries)
                {
                    if (item.Name == folderName)
                    {
                        rootFolderId = item.Id;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(rootFolderId))
                {
                    return true;
                }
                var folder = manager.GetFolder(rootFolderId);
                foreach (var file in folder.Files)
                {
                    if (file.Name == dstFile)
                    {
                        manager.DeleteFile(file.Id);
                        return true;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                printData("ERROR", e.Message);
                return false;
            }
        }       
        private static bool test()
        {
            try
            {
                loadTokens();
                Console.WriteLine("A1:" + (string.IsNullOrEmpty(atoken) ? "<none>" : "<set>"));
                Console.WriteLine("R1:" + (string.IsNullOrEmpty(rtoken) ? "<none>" : "<set>"));
                TokenProvider provider = new TokenProvider(clientId, clientSecret);
                OAuthToken token2 = provider.RefreshAccessToken(rtoken);
                atoken = token2.AccessToken;
                rtoken = token2.RefreshToken;
                Console.WriteLine("A2:" + (string.IsNullOrEmpty(atoken) ? "<none>" : "<set>"));
                Console.WriteLine("R2:" + (string.IsNullOrEmpty(rtoken) ? "<none>" : "<set>"));
                saveTokens();
                BoxManager manager = new BoxManager(atoken);

                printData("INFO", manager.Me().Name);
                return true;

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                printData("ERROR", e.Message);
                return false;
            }
        }
        private static bool auth()
        {
            try
            {
            TokenProvider provider = new TokenProvider(clientId, clientSecret);
            string url = provider.GetAuthorizationUrl("http://localhost:"+port);
            System.Diagnostics.Process.Start(url);


            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            socket = listener.AcceptTcpClient();
            Thread thread = new Thread(process);
            thread.Start();             

            while (is_active) { Console.Write("."); Thread.Sleep(500); } // wait for the request to come in :/
            
            OAuthToken token = provider.GetAccessToken(code);
            atoken = token.AccessToken;
            rtoken = token.RefreshToken;
            OAuthToken token2 = provider.RefreshAccessToken(rtoken);
            atoken = token2.AccessToken;
            rtoken = token2.RefreshToken;
            saveTokens();
            BoxManager manager = new BoxManager(atoken);

            printData("INFO", manager.Me().Name);
            return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                printData("ERROR", e.Message);
                return false;
            }
        }
        private static void saveTokens()
        {
            setValue("atoken", atoken);
            setValue("rtoken", rtoken);
        }
        private static void loadTokens()
        {
            atoken = getValue("atoken");
            rtoken = getValue("rtoken");
        }
        private static string getValue(string key)
        {
            Console.WriteLine("GV: " + key + "_" + uid);
            return Microsoft.Win32.Registry.GetValue(regRoot, key + "_" + uid, "").ToString();
        }
        private static void setValue(string key, string value)
        {
            Console.WriteLine("SV: " + key + "_" + uid);
            Microsoft.Win32.Registry.SetValue(regRoot , key + "_" + uid, value, RegistryValueKind.String);
        }
    }
}
