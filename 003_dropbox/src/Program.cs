using System;
using DropNet;
using DropNet.Models;
using System.Web;
using System.Threading;

namespace dropbox
{
    class Program
    {
        private static DropNetClient _client;
        private static UserLogin _userLogin;

        private static string token;
        private static string secret;
        private static string srcFile = "";
        private static string dstFile = "";
        private static string cmd;
        private static string apiKey = "YOUR_APP_KEY";
        private static string apiSecret = "YOUR_APP_SECRET";
        private static bool isDebug = false;

        static int Main(string[] args)
        {
            char[] trimChars = { ' ', '\r', '\n', '\t', '"' };

            foreach (string s in args)
            {
                if (s.StartsWith("--c="))
                {
                    cmd = s.Substring("--c=".Length).Trim(trimChars);
                }
                if (s.StartsWith("--t="))
                {
                    token = s.Substring("--t=".Length).Trim(trimChars);
                }
                if (s.StartsWith("--s="))
                {
                    secret = s.Substring("--s=".Length).Trim(trimChars);
                }
                if (s.StartsWith("--src="))
                {
                    srcFile = s.Substring("--src=".Length).Trim(trimChars);
                }
                if (s.StartsWith("--dst="))
                {
                    dstFile = s.Substring("--dst=".Length).Trim(trimChars);
                }
            }

            srcFile = srcFile.Replace("/", "\\");
            dstFile = dstFile.Replace("/", "\\");


            Console.WriteLine("CMD:" + cmd);
            Console.WriteLine("SRC:" + srcFile);
            Console.WriteLine("DST:" + dstFile);


            if (isDebug)
            {
                if (cmd == "auth"    ) authBrowser();
                if (cmd == "test"    ) authTest();
                if (cmd == "upload") upload();
                if (cmd == "delete"  ) delete();
                Console.ReadKey();
                return -1;
            }
            else 
            { 
                int resultCode = 0;

                if (cmd == "auth"    ) resultCode = authBrowser() ? 0 : -1;
                if (cmd == "test"    ) resultCode = authTest() ? 0 : -1;
                if (cmd == "upload"  ) resultCode = upload() ? 0 : -1;
                if (cmd == "delete"  ) resultCode = delete() ? 0 : -1;

                return resultCode;
            }
        }

        static void printData(string id, string data)
        {
            data = data.Replace("\n", "####NEW####");
            data = data.Replace("\r", "");
            Console.WriteLine("\n>>>"+id+">>>"+ data + "<<<" + id + "<<<\n");
            for (int i = 0; i < 1000; i++)
            {
                Console.Write("        ");
            }
            Console.Write("\n");
        }

        static bool authTest()
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            if (string.IsNullOrEmpty(secret))
            {
                return false;
            }
            else
            {
                try
                {
                    _client = new DropNetClient(apiKey, apiSecret, token, secret);
                    var userInfo = _client.AccountInfo();
                    printData("INFO", userInfo.display_name + " / " + userInfo.email);
                    return true;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    printData("ERROR", e.Message);
                    return false;
                }
            }
        }

        static bool upload()
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            if (string.IsNullOrEmpty(secret))
            {
                return false;
            }
            else
            {

                try
                {
                    _client = new DropNetClient(apiKey, apiSecret, token, secret);
                    _client.UseSandbox = true;
                    System.IO.FileStream fsSource = System.IO.File.Open(srcFile, System.IO.FileMode.Open);

                    MetaData mData = _client.UploadFile("/", dstFile, fsSource);
                    return !string.IsNullOrEmpty(mData.Size);
                }
                catch (Exception e)
                {
                    printData("ERROR", e.Message);
                    return false;
                }
            }
        }

        static bool delete()
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            if (string.IsNullOrEmpty(secret))
            {
                return false;
            }
            else
            {

                try
                {
                    _client = new DropNetClient(apiKey, apiSecret, token, secret);
                    _client.UseSandbox = true;

                    Console.WriteLine(dstFile);

                    try
                    {
                        var metaData2 = _client.GetMetaData("/" + dstFile);
                        if (metaData2.Is_Deleted)
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                        return true;
                    }
                    
                    var metaData = _client.Delete("/" + dstFile);

                    Console.WriteLine("Del:" + metaData.Is_Deleted);
                    return metaData.Is_Deleted;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    printData("ERROR", e.Message);
                    return false;
                }
            }
        }


        static bool authBrowser()
        {
            try
            {
                _client = new DropNetClient(apiKey, apiSecret);

                var url = _client.GetTokenAndBuildUrl(null);

                System.Diagnostics.Process.Start(url);
            }
            catch (Exception e)
            {
                printData("ERROR", e.Message);
                return false;
            }

            while (true)
            {
                try
                {
                    UserLogin accessToken = _client.GetAccessToken();
                    secret = accessToken.Secret;
                    token = accessToken.Token;

                    printData("SECTET", secret);
                    printData("TOKEN", token);

                    var userInfo = _client.AccountInfo();
                    printData("INFO", userInfo.display_name + " / " + userInfo.email);
                    return true;
                }
                catch (Exception)
                {
                    Console.Write(".");
                    Thread.Sleep(1000);
                }

            }
        }
    }
}
