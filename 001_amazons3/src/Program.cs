/*
 * Parses --name=value arguments into static fields, then runs the S3 action named by --c (test,
 * upload or delete) and returns 0 on success or -1 on failure. Each action opens a client for the
 * US East 1 region, lists the account's buckets and prints each one. When the named bucket is
 * absent and the name is not empty, it creates that bucket. test uploads a temporary file under a
 * fixed key and deletes it again, upload sends the source file under the destination key, and
 * delete removes the object at the destination key. Results and errors go to the console in tagged
 * blocks built by printData.
 */
using System;
using System.IO;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace amazons3
{
    class Program
    {
        /// <summary>
        /// Credentials and bucket name default to empty, so with no --b the bucket-creation step in
        /// every action is skipped.
        /// </summary>
        private static String accessKey = "";
        private static String secretKey = "";
        private static String bucket = "";

        /// <summary>
        /// Once --ssl is passed, only the value "1" keeps this true. It is read only by test, where
        /// it sets UseHttp.
        /// </summary>
        private static Boolean isSSL = true;
        private static String srcFile = "";
        private static String dstFile = "";
        /// <summary>
        /// Stays null without --c, in which case no action runs and Main returns -1.
        /// </summary>
        private static String cmd;

        //1-Reduced Redundancy Storage
        //2-Amazon Glacier
        //otherwise Standard
        private static int storage = 1;

        /// <summary>
        /// Not set from any argument, so the debug branch in Main runs only if this initializer is
        /// changed.
        /// </summary>
        private static Boolean isDebug = false;

        static int Main(string[] args)
        {

            // Trimmed from both ends of each value, so --b="name" yields name without the quotes
            // or trailing line breaks.
            var trimChars = new char[] { ' ', '\r', '\n', '\t', '"' };

            // Flags are matched by prefix, and a repeated flag overwrites the earlier value. Each
            // Substring index equals the prefix length, e.g. "--src=" is 6 characters, so
            // "--src=a.zip" gives "a.zip".
            foreach (String arg in args)
            {

                if (arg.StartsWith("--c="))
                {
                    cmd = arg.Substring(4).Trim(trimChars);
                }

                if (arg.StartsWith("--a="))
                {
                    accessKey = arg.Substring(4).Trim(trimChars);
                }

                if (arg.StartsWith("--s="))
                {
                    secretKey = arg.Substring(4).Trim(trimChars);
                }

                if (arg.StartsWith("--b="))
                {
                    bucket= arg.Substring(4).Trim(trimChars);
                }


                if (arg.StartsWith("--ssl="))
                {
                    isSSL = (arg.Substring(6).Trim(trimChars) == "1");
                }

                if (arg.StartsWith("--sc="))
                {
                    // "1" selects 1 (Reduced Redundancy). Any other value gives 0, which the
                    // actions treat as Standard.
                    storage = (arg.Substring(5).Trim(trimChars) == "1") ? 1 : 0;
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

            // Both paths get backslashes. For dstFile this changes the object key itself, e.g.
            // "dir/a.zip" becomes the key "dir\a.zip".
            srcFile = srcFile.Replace("/", "\\");
            dstFile = dstFile.Replace("/", "\\");

            Console.WriteLine("CMD: " + cmd);
            Console.WriteLine("A: " + accessKey);
            // Prints only whether a secret was supplied, never its characters.
            Console.WriteLine("S: " + (String.IsNullOrEmpty(secretKey) ? "" : "********"));
            Console.WriteLine("B: " + bucket);
            Console.WriteLine("SRC: " + srcFile);
            Console.WriteLine("DST: " + dstFile);

            // In debug mode the parsed values are replaced, test and then upload run, and the
            // program waits for a key before returning 0.
            if (isDebug)
            {
               accessKey = "YOUR_ACCESS_KEY";
               secretKey = "YOUR_SECRET_KEY";
               srcFile = "d:\\my_2008__2014-11-27__16-02.zip";
               dstFile = "backup2222.zip";
               bucket = "test-112233";
               storage = 0;
               isSSL = true;
               Console.WriteLine("test: " + test().ToString());
               Console.WriteLine("upload: " + upload().ToString());
               Console.ReadKey();
               return 0;
            }

            // Remains -1 when cmd matches none of the known commands.
            int rslStatus = -1;

            if (cmd == "test")
            {
                rslStatus = test() ? 0 : -1;
            }

            if (cmd == "upload")
            {
                rslStatus = upload() ? 0 : -1;
            }

            if (cmd == "delete")
            {
                rslStatus = delete() ? 0 : -1;
            }


            return rslStatus;

         }


         /// <summary>
         /// Writes a block delimited by &gt;&gt;&gt;id&gt;&gt;&gt; and &lt;&lt;&lt;id&lt;&lt;&lt;
         /// so a caller can pick values out of the console output. Newlines become ####NEW#### and
         /// carriage returns are dropped so the data stays on one line, e.g. "a\r\nb" becomes
         /// "a####NEW####b".
         /// </summary>
         static void printData(String id, String data){

            data =  data.Replace("\n", "####NEW####");
            data = data.Replace("\r", "");
            Console.WriteLine("\n>>>" + id + ">>>" + data + "<<<" + id + "<<<\n");
            for (int i=0; i<1000; i++){}
            Console.Write("\n");
        }


        static Boolean test()
        {
            String test_res_tmp = null;
            FileStream inFile = null;

            try
            {

                // UseHttp is the inverse of isSSL, so --ssl=0 makes this client use plain HTTP.
                AmazonS3Config config = new AmazonS3Config();
                config.RegionEndpoint = RegionEndpoint.USEast1;
                config.UseHttp = !isSSL;

                using (IAmazonS3 S3Client = AWSClientFactory.CreateAmazonS3Client(accessKey, secretKey, config))
                {

                    // Returns every bucket the credentials own. The match below is an exact,
                    // case-sensitive string comparison.
                    ListBucketsResponse response = S3Client.ListBuckets();

                    Boolean isBucketExist = false;

                    foreach (S3Bucket bucketData in response.Buckets)
                    {
                        printData("BUCKET", bucketData.BucketName);

                        if (bucketData.BucketName == bucket)
                        {
                            isBucketExist = true;
                        }

                    }

                    // A newly created bucket is printed under the same BUCKET tag, so the caller
                    // sees the name listed whether or not it existed before.
                    if (!isBucketExist && bucket != "")   //if check true -> create bucket
                    {

                        PutBucketRequest reqBucket = new PutBucketRequest();
                        reqBucket.BucketName = bucket;

                        S3Client.PutBucket(reqBucket);

                        printData("BUCKET", bucket );

                    }
                   

                    Console.WriteLine("Test Tmp");

                    // The GUID gives each run a unique temporary file name in the system temp
                    // folder.
                    test_res_tmp = Path.GetTempPath() + System.Guid.NewGuid().ToString() + ".txt";
                    File.WriteAllText(test_res_tmp, "Test Test Test Test Test Test Test Test Test Test Test Test Test Test Test Test");

                    Console.WriteLine("TMP CREATE:" + test_res_tmp);

                    inFile = new FileStream(test_res_tmp, FileMode.Open);
                    Console.WriteLine("Test Upload");
                    PutObjectRequest reqTest = new PutObjectRequest();
                    reqTest.BucketName = bucket;
                    reqTest.CannedACL = S3CannedACL.Private;

                    // Standard is the default, replaced by Reduced Redundancy for 1 or Glacier for
                    // 2.
                    reqTest.StorageClass = S3StorageClass.Standard;
                    if (storage == 1)
                    {
                        reqTest.StorageClass = S3StorageClass.ReducedRedundancy;
                    }

                    if (storage == 2)
                    {
                        reqTest.StorageClass = S3StorageClass.Glacier;
                    }

                    reqTest.Key = "text_cloud_backup_robot.txt";
                    reqTest.InputStream = inFile;

                    // Uploading and then deleting the fixed key exercises both write and delete
                    // permission on the bucket.
                    S3Client.PutObject(reqTest);
                    
                    Console.WriteLine("Test Del");
                    DeleteObjectRequest delReq = new DeleteObjectRequest();
                    delReq.BucketName = bucket;
                    delReq.Key = reqTest.Key;
                    S3Client.DeleteObject(delReq);
                    Console.WriteLine("Success!");
                    // Reached only if every call above succeeded. Any exception goes to the catch,
                    // which prints the full trace and an ERROR block and returns false, so Main
                    // returns -1.
                    return true;
                }

            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                printData("ERROR", ex.Message);
            }
            finally
            {
                if (inFile != null) inFile.Close();
                if (test_res_tmp != null) File.Delete(test_res_tmp);
            }



            return false;
        }

        static Boolean upload()
        {
            try
            {

                // The source file is opened before any network call, so a missing file throws and
                // fails the upload without contacting S3.
                using (FileStream inFile = new FileStream(srcFile, FileMode.Open))
                // Unlike test, this client is built from the region alone, not from the config
                // that carries the SSL setting.
                using (IAmazonS3 S3Client = AWSClientFactory.CreateAmazonS3Client(accessKey, secretKey, RegionEndpoint.USEast1))
                {
                    ListBucketsResponse response = S3Client.ListBuckets();

                    Boolean isBucketExist = false;

                    foreach (S3Bucket bucketData in response.Buckets)
                    {
                        printData("BUCKET", bucketData.BucketName);
                        if (bucketData.BucketName == bucket)
                        {
                            isBucketExist = true;
                        }

                    }

                    if (!isBucketExist && bucket != "")   //if check true -> create bucket
                    {
                        Console.WriteLine("Create Bucket:" + bucket);
                        PutBucketRequest reqBucket = new PutBucketRequest();
                        reqBucket.BucketName = bucket;
                        S3Client.PutBucket(reqBucket);
                        printData("BUCKET", bucket);
                    }

                    PutObjectRequest req = new PutObjectRequest();
                    req.BucketName = bucket;
                    req.CannedACL = S3CannedACL.Private;

                    req.StorageClass = S3StorageClass.Standard;
                    if (storage == 1)
                    {
                        req.StorageClass = S3StorageClass.ReducedRedundancy;
                    }

                    if (storage == 2)
                    {
                        req.StorageClass = S3StorageClass.Glacier;
                     }
                    // The object key is dstFile after slash conversion. An existing object with
                    // that key is overwritten by the put.
                    req.Key = dstFile;
                    req.InputStream = inFile;

                    S3Client.PutObject(req);
                    return true;
                }

            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                printData("ERROR", ex.Message);
            }
            return false;

        }


        /// <summary>
        /// Runs the same bucket listing and creation steps as upload, then deletes the object whose
        /// key is dstFile. Success depends only on the calls not throwing.
        /// </summary>
        static Boolean delete()
        {
            try
            {
                using (IAmazonS3 S3Client = AWSClientFactory.CreateAmazonS3Client(accessKey, secretKey, RegionEndpoint.USEast1))
                {
                    ListBucketsResponse response = S3Client.ListBuckets();

                    Boolean isBucketExist = false;

                    foreach (S3Bucket bucketData in response.Buckets)
                    {
                        printData("BUCKET", bucketData.BucketName);
                        if (bucketData.BucketName == bucket)
                        {
                            isBucketExist = true;
                        }

                    }

                    if (!isBucketExist && bucket != "")   //if check true -> create bucket
                    {
                        PutBucketRequest reqBucket = new PutBucketRequest();
                        reqBucket.BucketName = bucket;
                        S3Client.PutBucket(reqBucket);
                        printData("BUCKET", bucket);
                    }


                    DeleteObjectRequest req = new DeleteObjectRequest();
                    req.BucketName = bucket;
                    req.Key = dstFile;
                    S3Client.DeleteObject(req);
                    return true;
                }

            }

            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                printData("ERROR", ex.Message);
            }
            return false;

        }



    }
}
