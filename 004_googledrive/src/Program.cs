/*
 * Parses the --c, --uid, --src and --dst arguments into static fields, then runs one of four
 * commands against a Drive account and turns its bool result into exit code 0 or -1. Each command
 * signs in by itself with the same client credentials and uid, builds a DriveService and lists the
 * files it can see. Auth and upload make sure a folder titled cbrFolder exists, test uploads and
 * removes a tiny file, and delete removes files by title. Results meant for the caller go out as
 * tagged lines through printData. Upload reports percentages through a handler that shares
 * totalUploadSize and oldPC with it.
 */
using System;
using System.Collections.Generic;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v2;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using System.IO;

namespace googledrive
{
    class Program
    {
        /// <summary>
        /// Every command builds its ClientSecrets from this pair, so all of them sign in as the
        /// same registered application.
        /// </summary>
        private static string clientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private static string clientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// Title of the backup folder; it is matched by exact title, so any folder outside the trash
        /// that the account can see with this title counts as the folder.
        /// </summary>
        private static string cbrFolder = "Cloud Backup Robot";
        private static string folderName = "Cloud Backup Robot";
        /// <summary>
        /// All three stay empty unless an argument sets them; an empty cmd matches no command
        /// branch in Main.
        /// </summary>
        private static string cmd = "";
        private static string srcFile = "";
        private static string dstFile = "";
        
        
        private static bool isDebug = false;

        /// <summary>
        /// Passed to AuthorizeAsync as the user key, so each uid keeps its own stored sign-in and
        /// the same uid reuses it on later runs.
        /// </summary>
        public static string uid = "";

        /// <summary>
        /// Set by upload before the transfer starts, because the progress handler divides by it.
        /// </summary>
        private static long totalUploadSize = 0;
        /// <summary>
        /// Starts at -1, a value no percentage can take, so the first report, even 0, is always
        /// printed.
        /// </summary>
        static int oldPC = -1;

        static int Main(string[] args)
        {
            // Strips surrounding whitespace and double quotes, so --dst="a b.zip" yields a b.zip.
            char[] trimChars = { ' ', '\n', '\r', '\t', '"' };

            // A later argument with the same prefix overwrites an earlier one, and unknown
            // arguments are ignored.
            foreach (string arg in args)
            {

                // console Param Obtain
                if (arg.StartsWith("--c="))
                {
                    // Each Substring offset equals its prefix length: 4 for --c= and 6 for the
                    // others.
                    cmd = arg.Substring(4).Trim(trimChars);
                }

                if (arg.StartsWith("--uid="))
                {
                    uid = arg.Substring(6).Trim(trimChars);
                }

                if (arg.StartsWith("--src="))
                {
                    srcFile = arg.Substring(6).Trim(trimChars);
                }

                if (arg.StartsWith("--dst="))
                {
                    dstFile = arg.Substring(6).Trim(trimChars);
                }

            }

            // normalize strings path
            srcFile = srcFile.Replace("/", "\\");
            // dstFile becomes a single Drive title, so a/b.zip is stored as the one title a\b.zip
            // and no subfolder is created.
            dstFile = dstFile.Replace("/", "\\");

            Console.WriteLine("uid: "+uid);

            
            // isDebug is a constant false field, so this block only runs if the field is changed,
            // and it then always exits with -1.
            if (isDebug)
            {
                uid = "testuser";
                srcFile = @"F:\mssql__2014-03-07__15-11__4bdd4dad10.zip";
                dstFile = @"backup222.zip";
                // Debug area
                
                Console.WriteLine("auth: " + auth());
                Console.WriteLine("test: " + test());
                Console.WriteLine("upload: " + upload());
                Console.WriteLine("delete: " + delete());
                

                Console.ReadKey();
                return -1;
            }


            // Each command maps true to 0 and false to -1; the checks are independent ifs, but cmd
            // can equal only one of them, and no command at all gives -1.
            int resultCode = -1;

            if (cmd == "auth")
            {
                resultCode = (auth()) ? 0 : -1;
            }
            if (cmd == "test")
            {
                resultCode = (test()) ? 0 : -1;
            }

            // gdrive --c=upload --uid=<uid> --src=<path_to_source_file> --dst=<destination_path_with_file_name_in_google_drive>
            if (cmd == "upload")
            {
                resultCode = (upload()) ? 0 : -1;
            }

            // gdrive --c=delete --uid=<uid> --dst=<destination_path_with_file_name_in_google_drive>
            if (cmd == "delete")
            {
                resultCode = (delete()) ? 0 : -1;
            }

            return resultCode;
        }

        /// <summary>
        /// Frames a value as &gt;&gt;&gt;id&gt;&gt;&gt;data&lt;&lt;&lt;id&lt;&lt;&lt; on its own
        /// line so a calling program can find it in mixed output. For example, ERROR with a\r\nb
        /// prints &gt;&gt;&gt;ERROR&gt;&gt;&gt;a####NEW####b&lt;&lt;&lt;ERROR&lt;&lt;&lt;.
        /// </summary>
        private static void printData(string id, string data)
        {
            
            // Newlines are swapped for a marker and carriage returns dropped, so multi-line
            // messages stay inside one tagged line.
            data = data.Replace("\n", "####NEW####");
            data = data.Replace("\r", "");

            System.Console.WriteLine("\n>>>"+id+">>>"+data+"<<<"+id+"<<<\n");
            for (int i = 0; i < 1000; i++) { }
            System.Console.Write("\n");
        }

        /// <summary>
        /// Lists every file the user has, following the listing from page to page.
        /// </summary>
        private static FileList listFiles(DriveService service)
        {
            FilesResource.ListRequest request = service.Files.List();
            FileList result = request.Execute();
            for (FileList page = result; page.NextPageToken != null; )
            {
                request.PageToken = page.NextPageToken;
                page = request.Execute();
                foreach (var file in page.Items) result.Items.Add(file);
            }
            return result;
        }

        /// <summary>
        /// True for the backup folder: a folder titled cbrFolder that is not in the trash.
        /// </summary>
        private static bool isCbrFolder(Google.Apis.Drive.v2.Data.File file)
        {
            return file.Title == cbrFolder && file.MimeType == "application/vnd.google-apps.folder" && file.Labels.Trashed != true;
        }

        /// <summary>
        /// The call to AuthorizeAsync blocks on .Result, so the first run for a uid waits until the
        /// user completes sign-in. Any failure, including one wrapped by the task, is printed in
        /// full and tagged as ERROR, and the method returns false.
        /// </summary>
        private static bool auth()
        {
            try
            {

                // ClientId and Secret are obtained by registering the application at console.developers.google.com
                ClientSecrets cs = new ClientSecrets
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                };

                // Authenticate, and Generate Refresh Token
                UserCredential credential =
                    GoogleWebAuthorizationBroker.AuthorizeAsync(
                        cs,
                        new[] { DriveService.Scope.DriveFile  },
                        uid,
                        System.Threading.CancellationToken.None, null).Result;

                // Create the service.
                var service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Cloud Backup Robot",
                });

                // Run an HTTP request to the API using the service.

                // Get the details of the currently logged in user
                var about = service.About.Get().Execute();

                // The display name is the only tagged INFO line; the listing below is plain debug
                // output.
                printData("INFO", about.User.DisplayName);
                // List every file the user has and output it to Standard Output
                var result = listFiles(service);


                // "root" doubles as a not-found marker and as the parent used when creating the
                // folder.
                String idCBR = "root";

                // With no break, the last item with the folder title wins, and every listed item
                // is printed.
                foreach (var file in result.Items)
                {
                    if (isCbrFolder(file)) { idCBR = file.Id; }
                    Console.WriteLine(file.Title + " " + file.Id+" TT: "+ file.Labels.Trashed);
                    Console.WriteLine(file.Title + " " + file.OriginalFilename + " TT: " + file.Labels.Viewed);
                }
                // Create CBR Folder if not exists
                if (idCBR == "root")
                {
                    // The new folder's id is not kept here, because upload looks the folder up
                    // again by title.
                    var body = new Google.Apis.Drive.v2.Data.File();
                    body.Title = cbrFolder;
                    body.Description = "Cloud Backup Robot";
                    body.MimeType = "application/vnd.google-apps.folder";
                    body.Parents = new List<ParentReference>() { new ParentReference() {
                    Id = "root"
                }  };
                    FilesResource.InsertRequest request = service.Files.Insert(body);
                    request.Execute();

                }
            }
            catch (Exception e) { Console.WriteLine(e.ToString()); printData("ERROR", e.Message);return false; }


            return true;
        }

        /// <summary>
        /// Checks write access with a full round trip: it signs in, uploads a tiny file into the
        /// backup folder, then deletes it. If the folder does not exist, idCBR stays "root" and the
        /// test file goes to the top level instead.
        /// </summary>
        private static bool test()
        {
            try
            {

                // ClientId and Secret are obtained by registering the application at console.developers.google.com
                ClientSecrets cs = new ClientSecrets
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                };

                // Authenticate, and Generate Refresh Token
                UserCredential credential =
                    GoogleWebAuthorizationBroker.AuthorizeAsync(
                        cs,
                        new[] { DriveService.Scope.DriveFile  },
                        uid,
                        System.Threading.CancellationToken.None, null).Result;

                // Create the service.
                var service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Cloud Backup Robot",
                });

                // Run an HTTP request to the API using the service.
                // Get the details of the currently logged in user
                var about = service.About.Get().Execute();

                Console.WriteLine(about.User.DisplayName);
                // List every file the user has and output it to Standard Output
                var result = listFiles(service);


                String idCBR = "root";

                foreach (var file in result.Items)
                {
                    if (isCbrFolder(file)) { idCBR = file.Id; }
                    Console.WriteLine(file.Title + "=" + file.Id);
                }



                // Upload Test File
                var body2 = new Google.Apis.Drive.v2.Data.File();
                body2.Title = "cloudb_backup_robot_test.zip";
                body2.Description = "A test document";
                body2.MimeType = "application/zip";
                body2.Parents = new List<ParentReference>() { new ParentReference() {
                Id = idCBR
                }  };

                // An eight-byte payload keeps the round trip to a single small request.
                byte[] testData = new byte[] { 0x0b, 0x16, 0x21, 0x2c, 0x37, 0x42, 0x4d, 0x58 };
                MemoryStream stream = new MemoryStream(testData);

                FilesResource.InsertMediaUpload uploadRequest = service.Files.Insert(body2, stream, "application/zip");
                // 256 * 1024 = 262,144 bytes per chunk; the eight bytes fit in the first chunk.
                uploadRequest.ChunkSize = 256 * 1024;  //0x40000
                Google.Apis.Upload.IUploadProgress progress = uploadRequest.Upload();
                if (progress.Status != Google.Apis.Upload.UploadStatus.Completed) throw progress.Exception;

                // Delete Test File
                service.Files.Delete(uploadRequest.ResponseBody.Id).Execute();

            }
            catch (Exception e) { Console.WriteLine(e.ToString()); printData("ERROR", e.Message);return false; }


            return true;
        }

        /// <summary>
        /// Finds or creates the backup folder, then uploads srcFile into it under the title dstFile
        /// in 256 KiB chunks, with progress reported through request_ProgressChanged.
        /// </summary>
        private static bool upload()
        {
            try
            {

                // ClientId and Secret are obtained by registering the application at console.developers.google.com
                ClientSecrets cs = new ClientSecrets
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                };

                // Authenticate, and Generate Refresh Token
                UserCredential credential =
                    GoogleWebAuthorizationBroker.AuthorizeAsync(
                        cs,
                        new[] { DriveService.Scope.DriveFile  },
                        uid,
                        System.Threading.CancellationToken.None, null).Result;

                // Create the service.
                var service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Cloud Backup Robot",
                });

                // Run an HTTP request to the API using the service.

                // List every file the user has
                var result = listFiles(service);


                String idCBR = "root";

                foreach (var file in result.Items)
                {
                    // Unlike auth and test, it stops at the first match, so with duplicate titles
                    // the earliest listed folder is used.
                    if (isCbrFolder(file)) { idCBR = file.Id; break; }
                }

                // Create CBR Folder if not exists
                if (idCBR == "root")
                {
                    var body = new Google.Apis.Drive.v2.Data.File();
                    body.Title = cbrFolder;
                    body.Description = "Cloud Backup Robot";
                    body.MimeType = "application/vnd.google-apps.folder";
                    body.Parents = new List<ParentReference>() { new ParentReference() {
                    Id = "root"
                }  };
                    FilesResource.InsertRequest request = service.Files.Insert(body);
                    // Unlike auth, it keeps the new folder's id so the backup goes into it rather
                    // than to root.
                    idCBR = request.Execute().Id;

                }


                // Upload Backup File
                var body2 = new Google.Apis.Drive.v2.Data.File();
                body2.Title = dstFile;
                body2.Description = "Backup";
                body2.MimeType = "application/zip";
                body2.Parents = new List<ParentReference>() { new ParentReference() {
                Id = idCBR
                }  };

                FileStream streamSF = System.IO.File.Open(srcFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // This must be set before Upload, because the progress handler reads it during the
                // transfer.
                totalUploadSize = streamSF.Length;

                FilesResource.InsertMediaUpload uploadRequest = service.Files.Insert(body2, streamSF, "application/zip");
                uploadRequest.ProgressChanged += new Action<Google.Apis.Upload.IUploadProgress>(request_ProgressChanged);

                // The handler fires as chunks complete, so a 1,000,000-byte file reports after
                // about 262,144, 524,288 and 786,432 bytes, and at the end.
                uploadRequest.ChunkSize = 256 * 1024;  //0x40000
                Google.Apis.Upload.IUploadProgress progress = uploadRequest.Upload();
                streamSF.Close();
                if (progress.Status != Google.Apis.Upload.UploadStatus.Completed) throw progress.Exception;

            }
            catch (Exception e) { Console.WriteLine(e.ToString()); printData("ERROR", e.Message); return false; }


            return true;
        }

        /// <summary>
        /// Turns bytes sent into an integer percentage and prints it only when it changes. The
        /// catch keeps a failed console write from reaching the upload.
        /// </summary>
        static void request_ProgressChanged(Google.Apis.Upload.IUploadProgress obj)
        {
            try
            {
                // The +1 avoids division by zero for an empty file. For a total of 1,000,000
                // bytes, 262,144 sent gives 26,214,400 / 1,000,001 = 26, and the full 1,000,000
                // gives 99.
                int curPC = (int)((obj.BytesSent * 100 / (totalUploadSize + 1)));
                if (curPC == oldPC) { return; }
                oldPC = curPC;
                printData("PROGRESS", curPC.ToString());

                string message = string.Format("Bytes: {0} ", obj.BytesSent);
                System.Console.WriteLine(message);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes every listed file whose title equals dstFile, in any folder, and prints Del for
        /// each one. It returns true even when nothing matched.
        /// </summary>
        private static bool delete()
        {
            try
            {

                // ClientId and Secret are obtained by registering the application at console.developers.google.com
                ClientSecrets cs = new ClientSecrets
                {
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                };

                // Authenticate, and Generate Refresh Token
                UserCredential credential =
                    GoogleWebAuthorizationBroker.AuthorizeAsync(
                        cs,
                        new[] { DriveService.Scope.DriveFile  },
                        uid,
                        System.Threading.CancellationToken.None, null).Result;

                // Create the service.
                var service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = "Cloud Backup Robot",
                });


                // Run an HTTP request to the API using the service.


                // List every file the user has
                var result = listFiles(service);


                foreach (var file in result.Items)
                {
                    if (file.Title == dstFile)
                    {
                        service.Files.Delete(file.Id).Execute();
                        Console.WriteLine("Del");
                    }
                }

            }
            catch (Exception e) { Console.WriteLine(e.ToString()); printData("ERROR", e.Message); return false; }


            return true;
        }
    }
}
