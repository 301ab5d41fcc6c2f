/*
 * Backs up and restores SQL Server databases from the command line with SMO, and with DacFx bacpac
 * export and import for database.windows.net hosts or when isDac is set. When the server runs on
 * another machine, files are moved through the SQL connection itself, using xp_cmdshell and global
 * temporary tables. Main parses --key=value arguments into static fields and calls connect, which
 * sets server, isRemote, db_sizes and sqlVersion. It then dispatches on the --c command. Results
 * reach the caller as tagged stdout records written by printData (PROGRESS, OUTFILE, ERROR, DB,
 * MSG, MSINST), and the exit code is 0 or -1. On the remote paths, check_xp must run first because
 * the path builders and delete helpers read the isXP and temp_folder values it sets.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Broker;
using Microsoft.SqlServer.Management.Sdk;
using Microsoft.SqlServer.Dac;

using Microsoft.Win32;
using Ionic.Zip;
using System.Security.Cryptography;
using System.Data.Sql;


namespace mssqlcmd {
    class Program {

        #region // grant folder access
        // grant folder access
        [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int RegOpenKeyEx(IntPtr hKey, string subKey, int ulOptions, int samDesired, out int phkResult);


        #endregion // grant folder access

        #region
        /// <summary>
        /// Set by check_xp once xp_cmdshell works. While it is false, del_file_xp, remote_arc_file
        /// and del_tmp_files do nothing, and remote_split_file returns the stripe unsplit.
        /// </summary>
        private static bool isXP = false;
        /// <summary>
        /// When either debug flag is set, printData skips its padding and each command waits for a
        /// key before exiting. isDebug also replaces the parsed arguments with fixed test values.
        /// </summary>
        private static bool isDebug = false;
        private static bool isDebug2 = false;
        /// <summary>
        /// Set by the test command; makes connect emit PROGRESS 10, 50 and 90.
        /// </summary>
        private static bool isTest = false;
        /// <summary>
        /// Server-side folder for stripes, upload pieces, zips and bcp format files. check_xp
        /// replaces this default with the value of %TEMP% on the server host.
        /// </summary>
        private static string temp_folder = @"C:\Windows\Temp";
        #endregion

        #region
        /// <summary>
        /// When true, backup and restore take the bacpac path, as they do for database.windows.net
        /// hosts.
        /// </summary>
        private static bool isDac = false;
        private static bool isSQL = false;
        /// <summary>
        /// Set by connect when the server's physical NetBIOS name differs from this machine's name,
        /// or could not be read. Backup and restore then move files through xp_cmdshell.
        /// </summary>
        private static bool isRemote = false;
        #endregion

        #region
        /// <summary>
        /// SMO server created by connect. Backups, restores, file lists and the service-account ACL
        /// grant all read it, so connect must run before them.
        /// </summary>
        private static Server server;
        /// <summary>
        /// Database name mapped to its SMO size in megabytes, filled by connect; remote_backup uses
        /// it to choose the stripe count.
        /// </summary>
        private static Dictionary<string, double> db_sizes;
        #endregion

        #region
        /// <summary>
        /// The --bak folder with forward slashes turned into backslashes; local, striped and bacpac
        /// backup files are written directly inside it.
        /// </summary>
        private static string res_backup_folder = "";
        private static string res_backup_file = "";


        /// <summary>
        /// Built in Main from srv, user and pass; used for every SqlConnection and for DacServices.
        /// </summary>
        private static string connect_str = "";

        /// <summary>
        /// Every --res value, sorted in Main. All of them become devices of one restore, while
        /// res_restore_file keeps only the last one for the bacpac import.
        /// </summary>
        private static List<string> res_restore_files = new List<string>();
        private static string res_restore_file = "";

        /// <summary>
        /// Server-side paths collected during remote operations; del_tmp_files deletes them through
        /// xp_cmdshell at the end or on failure.
        /// </summary>
        private static List<string> files4remove = new List<string>();
        #endregion

        #region
        /// <summary>
        /// Raw values of the --c, --srv, --usr, --psw and --db arguments.
        /// </summary>
        private static string cmd;
        private static string srv;
        private static string db;
        private static string rdb; // recovery db
        private static string user;
        private static string pass;
        private static string uid;
        #endregion

        /// <summary>
        /// SMO version string saved by connect; remote_restore checks whether it starts with 9.0
        /// when it writes the bcp format file header.
        /// </summary>
        private static string sqlVersion;





        /// <summary>
        /// Builds the connection string, then runs one command. srv and srvl list instances without
        /// connecting; test_backup and test_restore check the sysadmin role; backup and restore run
        /// the operation. Returns 0 on success and -1 on a connection failure, a failed command or
        /// an unknown command. The test command only sets isTest and then reaches the final
        /// fallthrough, so it also returns -1 after connecting.
        /// </summary>
        private static int Main(string[] args)
        {
            #region Params
            // Quotes and whitespace are stripped from values, so --srv="host a" yields host a.
            char[] trim_symbols = new char[] {' ','\r','\n','\t','"' };
            db_sizes = new Dictionary<string, double>();

            // Arguments are matched by prefix and the last occurrence wins, except --res, which
            // accumulates. --db is trimmed of whitespace only, so any quotes stay part of the
            // name.
            foreach(var p in args)
            {
                if ( p.StartsWith(@"--c=") ) { cmd = p.Substring(4).Trim(trim_symbols); }

                if ( p.StartsWith(@"--srv=") ) { srv = p.Substring(6).Trim(trim_symbols); }
                if ( p.StartsWith(@"--usr=") ) { user = p.Substring(6).Trim(trim_symbols); }
                if ( p.StartsWith(@"--psw=") ) { pass = p.Substring(6).Trim(trim_symbols); }
                if ( p.StartsWith(@"--db=") ) { db = p.Substring(5).Trim(); }

                if ( p.StartsWith(@"--bak=") )
                {
                    string fn = p.Substring(6).Trim(trim_symbols);
                    // Slashes are normalised, so --bak=D:/bk becomes D:\bk.
                    fn = fn.Replace("/", @"\");
                    res_backup_folder = fn;
                }
                if ( p.StartsWith(@"--res=") )
                {
                    string fn = p.Substring(6).Trim(trim_symbols);
                    fn = fn.Replace("/", @"\");
                    res_restore_files.Add(fn);
                    res_restore_file = fn;
                }
            }

            if (isDebug)
            {
                cmd = "backup";
                srv = "testserver.database.example";
                user = "test_user";
                pass = "<password>";
                db = "Test_ZalroRex";
                res_backup_folder = "f:";
            }
            #endregion

            // Default string sort. Stripe files named by local_backup_file, such as Sales-000.bak
            // and Sales-001.bak, come out in stripe order.
            res_restore_files.Sort();

            // SQL authentication with a 90-second connect timeout. With no --usr the string is
            // replaced by integrated security and pass is left out.
            connect_str = @"Server=" + srv + @"; User ID=" + user + @"; Password=" + pass + @";Connection Timeout=90";
            if( string.IsNullOrEmpty(user)) connect_str = @"Server=" + srv + @";Connection Timeout=90; Integrated Security=True;";
            // Logged with the password masked.
            Console.WriteLine( hide_password(connect_str));


            if ( cmd == "srv" || cmd == "srvl" )
            {
                displayServers(cmd == "srvl");
                Console.WriteLine("End");
                if ( isDebug || isDebug2 ) Console.ReadKey();
                return 0;
            }
            if ( cmd == "test" ) { isTest = true; }

            // Every remaining command needs connect, which also fills server, isRemote, db_sizes
            // and sqlVersion.
            if ( !connect() )
            {
                printData("ERROR", "SQL server connection Error");
                if ( isDebug || isDebug2 ) Console.ReadKey();
                return -1;
            }


            if ( cmd == "test_backup" )
            {
                bool ret = check_backup_premissions();
                Console.WriteLine("End");
                if ( isDebug || isDebug2 ) Console.ReadKey();
                if ( !ret ) return -1;
                return 0;
            }

            if ( cmd == "test_restore" )
            {
                bool ret = check_restore_premissions();
                Console.WriteLine("End");
                if ( isDebug || isDebug2 ) Console.ReadKey();
                if ( !ret ) return -1;
                return 0;
            }

            if ( cmd == "backup" )
            {
                bool ret = backup(db);
                Console.WriteLine("End");
                if ( isDebug || isDebug2 ) Console.ReadKey();
                if ( !ret ) return -1;
                return 0;
            }
            if ( cmd == "restore" )
            {
                bool ret = restore(db);
                Console.WriteLine("End");
                if ( isDebug || isDebug2 ) Console.ReadKey();
                if ( !ret ) return -1;
                return 0;
            }
            // Unknown commands, including test, end here.
            Console.Write("---END---");
            return -1;
        }


        /// <summary>
        /// Returns true when the login belongs to the sysadmin server role; database.windows.net
        /// hosts skip the check and pass. On denial or on any exception it prints an ERROR record
        /// and returns false.
        /// </summary>
        private static bool check_backup_premissions()
        {
            if ( srv.IndexOf("database.windows.net") != -1 ) return true;

            Console.WriteLine("check backup premissions\n");


            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new SqlConnection(connect_str);
                sqlConnection.Open();

                SqlCommand command = new SqlCommand();
                command.Connection = sqlConnection;
                command.CommandTimeout = 900;
                // The query returns a single 1 or 0, which Convert.ToBoolean turns into the
                // result.
                command.CommandText = "if (IS_SRVROLEMEMBER ('sysadmin') = 1)  select 1 else select 0;";

                bool ret = Convert.ToBoolean(command.ExecuteScalar());

                sqlConnection.Close();


                if ( !ret ) printData("ERROR", "Server Role : sysadmin ( not permitted )\r\n Any logon that requires permissions to perform backup or restore operations should be provided membership in the following SQL Server roles:\r\n    Server Role : sysadmin\r\n\r\nInformation: http://zalrorex.com/help/remote-backup/#7_1_4");

                return ret;
            }
            catch ( Exception ex )
            {
                // Also reached when Open itself threw, which is why the null check is needed.
                if (sqlConnection != null) sqlConnection.Close();
                Console.WriteLine(ex.ToString());
                printData("ERROR", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Runs the same sysadmin role check as check_backup_premissions before restores, but
        /// without the database.windows.net shortcut and with a different help text.
        /// </summary>
        private static bool check_restore_premissions()
        {
            Console.WriteLine("check restore premissions\n" + hide_password(connect_str));


            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new SqlConnection(connect_str);
                sqlConnection.Open();

                SqlCommand command = new SqlCommand();
                command.Connection = sqlConnection;
                command.CommandTimeout = 900;
                command.CommandText = "if (IS_SRVROLEMEMBER ('sysadmin') = 1)  select 1 else select 0;";

                bool ret = Convert.ToBoolean(command.ExecuteScalar());

                sqlConnection.Close();


                if ( !ret ) printData("ERROR", "Server Role : sysadmin ( not permitted )\r\nInformation: http://zalrorex.com/server_roles.html");

                return ret;
            }
            catch ( Exception ex )
            {
                if (sqlConnection != null) sqlConnection.Close();
                Console.WriteLine(ex.ToString());
                printData("ERROR", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Opens the SMO connection, using a SQL login when a user is given and integrated security
        /// otherwise. It decides whether the server is remote and prints the version plus one DB or
        /// SDB record per database with its size. Returns false and prints ERROR when the
        /// connection or the database enumeration fails.
        /// </summary>
        private static bool connect()
        {
            try
            {
                #region conn_str
                if ( isTest ) printData("PROGRESS", "10");
                ServerConnection connection;
                if ( !string.IsNullOrEmpty(user) )
                    connection = new ServerConnection(srv, user, string.IsNullOrEmpty(pass) ? "" : pass);
                else
                    connection = new ServerConnection(srv);
                                
                #endregion

                server = new Server(connection);
                // Stays as this placeholder when the name lookup throws, which makes isRemote
                // true.
                string remote_machine = "???";
                string local_machine = System.Environment.MachineName;
                try
                {
                    remote_machine = server.ComputerNamePhysicalNetBIOS;
                }
                catch (Exception xe) {; }


                // Compares the NetBIOS name reported by the server with this machine's name. A
                // named instance on this host matches; another host does not.
                isRemote = remote_machine != local_machine;
                if ( isRemote ) printData("REMOTE", "1");
                if ( isTest ) printData("PROGRESS", "50");


                printData("MSG", "Version: " + server.Version.ToString());
                sqlVersion = server.Version.ToString();

                Database[] all_bases = server.Databases.Cast<Database>().ToArray();
                foreach (Database dbase in all_bases)
                {
                    bool sterr = false;
                    try
                    {
                        // Example: a user database Sales of 1500.4 MB prints a DB record with
                        // "Sales 1500"; system databases use SDB instead.
                        printData(dbase.IsSystemObject ? "SDB" : "DB", dbase.Name + " " + dbase.Size.ToString("F0"));
                        db_sizes[dbase.Name] = dbase.Size;
                    }
                    catch (Exception e)
                    {; sterr=true; }
                    // When the size cannot be read, 100 is stored for stripe sizing and 0 is
                    // printed.
                    if (sterr)
                    {
                        db_sizes[dbase.Name] = 100;
                        printData(dbase.IsSystemObject ? "SDB" : "DB", dbase.Name + " 0");
                    }
                }

                if ( isTest ) printData("PROGRESS", "90");

                return true;
            }
            catch (Exception e)
            {
                printData("ERROR", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Lists the database names of a named instance on this machine, reached as .\name over a
        /// default SMO connection.
        /// </summary>
        public static string[] GetDatabaseNames(string serverName)
        {
            Server server = new Server(@".\" + serverName);
            DatabaseCollection databases = server.Databases;

            var databasesCollection = databases.Cast<Database>()
                .Select(database => database.Name);

            return databasesCollection.ToArray();
        }

        /// <summary>
        /// Writes one record of the stdout protocol as
        /// &gt;&gt;&gt;ID&gt;&gt;&gt;data&lt;&lt;&lt;ID&lt;&lt;&lt;. Line feeds become ####NEW####
        /// and carriage returns are dropped, so each record stays on one line; for example "a\r\nb"
        /// is sent as a####NEW####b. Outside debug mode each record is followed by 1000 groups of 8
        /// spaces (8000 spaces) and a newline.
        /// </summary>
        public static void printData(string id, string data)
        {
            data = data.Replace("\n", "####NEW####");
            data = data.Replace("\r", "");
            Console.WriteLine("\n>>>"+id+">>>" + data + "<<<"+id+"<<<\n");
            if (isDebug || isDebug2) return;
            for (int i = 0; i < 1000; i++) Console.Write("        ");
            Console.Write("\n");
        }




        /// <summary>
        /// Exports the database through DacServices as &lt;db&gt;.bacpac in the --bak folder. The
        /// file is created first with a Modify grant for the server's service account. OUTFILE and
        /// PROGRESS 100 are printed only after the export returns.
        /// </summary>
        private static bool dac_backup(string dbname)
        {
            Console.Write("---DAC---");

            try
            {

                res_backup_file = res_backup_folder + "\\" + dbname + ".bacpac";
                makeFileWitchPrem(res_backup_file);
                printData("PROGRESS", "5");

                

                DacServices dac = new DacServices(connect_str);
                dac.ExportBacpac(res_backup_file, dbname);

                printData("OUTFILE", dbname + ".bacpac");
                printData("PROGRESS", "100");

                return true;
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
                printData("ERROR", e.ToString());
                return false;
            }

        }




        /// <summary>
        /// Writes the text of SQL info messages to the console.
        /// </summary>
        private static void ProgressStatus(object sender, SqlInfoMessageEventArgs e)
        {
            if (e.Errors.Count > 0)
            {
                string err = e.Errors[0].Message;
                string sqlstate = e.Errors[0].State.ToString();
            }
            Console.WriteLine(e.Message);
        }

        //////////////////////////////////////////////
        // REMOTE SERVER
        //////////////////////////////////////////////

        public static bool check_xp()
        {
            // Ensures xp_cmdshell can run and reads the server's temp folder. It tries
            // calc_temp_folder first; if that throws for any reason, it enables xp_cmdshell
            // through sp_configure and tries again. Sets isXP to true on success. Any later
            // failure sets isXP to false and returns false, which stops remote_backup and
            // remote_restore.
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new SqlConnection(connect_str);
                sqlConnection.Open();


                bool need_init_xp = false;
                try
                {
                    calc_temp_folder(sqlConnection);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                    need_init_xp = true;
                }

                if (need_init_xp)
                {
                    Console.WriteLine("init xp_cmdshell");

                    // sp_configure accepts xp_cmdshell only after show advanced options is on, and
                    // each change takes effect at RECONFIGURE.
                    string cmd = "" +
                         "EXEC sp_configure 'show advanced options', 1;" +
                         "RECONFIGURE;" +
                         "EXEC sp_configure 'xp_cmdshell', 1;" +
                         "RECONFIGURE;" +
                         "";

                    SqlCommand command = new SqlCommand();
                    command.Connection = sqlConnection;
                    // 900 seconds.
                    command.CommandTimeout = 900000/1000;
                    command.CommandText = cmd;
                    command.ExecuteNonQuery();

                    calc_temp_folder(sqlConnection);
                }

                sqlConnection.Close();
            }
            catch (Exception e)
            {
                if (sqlConnection != null) sqlConnection.Close();
                Console.WriteLine(e.ToString());
                isXP = false;
                return false;
            }

            isXP = true;
            return true;
        }

        /// <summary>
        /// Runs echo %TEMP% in the server's shell and takes a trimmed, non-empty value containing a
        /// colon as temp_folder, for example C:\Windows\Temp. The break leaves only the field loop,
        /// so when several rows qualify the last one wins; when none qualify, the previous value
        /// stays. Throws when xp_cmdshell cannot run, and check_xp relies on that.
        /// </summary>
        private static void calc_temp_folder(SqlConnection _conn)
        {
            SqlCommand command = new SqlCommand();
            command.Connection = _conn;
            command.CommandTimeout = 900000 / 1000;
            command.CommandText = "EXEC master..xp_cmdshell 'echo %TEMP%'";

            SqlDataReader resset = command.ExecuteReader();
            while ( resset.Read() )
            {
                for ( int i = 0; i < resset.FieldCount; i++ )
                {
                    string s = resset.GetValue(i).ToString().Trim();
                    if ( s != string.Empty )
                    {
                        if ( s.IndexOf(":") != -1 )
                        {
                            temp_folder = s;
                            Console.WriteLine("Temp Path:" + temp_folder);
                            break;
                        }
                    }

                }
            }

            resset.Close();
        }



        /// <summary>
        /// Deletes one file on the server host with del through xp_cmdshell. Does nothing unless
        /// isXP is set. Errors are only logged, so cleanup never stops the caller. cmd_str throws
        /// for paths containing a double quote or line break, and that error is also just logged.
        /// </summary>
        private static void del_file_xp(SqlConnection _conn, string fpath)
        {
            if (!isXP) return;

            try
            {
                SqlCommand command = new SqlCommand();
                command.Connection = _conn;
                command.CommandTimeout = 900000 / 1000;
                command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'del ""{0}""'", cmd_str(fpath));
                command.ExecuteNonQuery();

                Console.WriteLine("Del Temp File: " + fpath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

        }

        /// <summary>
        /// Server-side stripe path temp_folder\db-NNN.bak with a three-digit index, e.g.
        /// C:\Windows\Temp\Sales-002.bak for x = 2. remote_restore uses the same names for the
        /// files it reassembles.
        /// </summary>
        public static string remote_backup_file(int x)
        {
            return string.Format(@"{0}\{1}-{2:000}{3}", temp_folder, db, x, ".bak");
        }

        /// <summary>
        /// Server-side upload piece path temp_folder\db-XXX-YYY.tmp, e.g. Sales-001-004.tmp for
        /// input file 1, piece 4.
        /// </summary>
        public static string remote_temp_file(int x, int y)
        {
            return string.Format(@"{0}\{1}-{2:000}-{3:000}{4}", temp_folder, db, x, y, ".tmp");
        }

        /// <summary>
        /// Creates the file if it is missing and adds an Allow Modify rule for
        /// server.ServiceAccount, the account of the SQL Server service that writes the backup. Any
        /// error, including one from a missing server object, is only logged and the caller
        /// continues.
        /// </summary>
        public static void makeFileWitchPrem(string fn)
        {
            try
            {
                if (!File.Exists(fn))
                {
                    File.Open(fn, FileMode.CreateNew).Close();
                }
                FileSecurity fileSecurity = File.GetAccessControl(fn);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(server.ServiceAccount, FileSystemRights.Modify, AccessControlType.Allow));
                File.SetAccessControl(fn, fileSecurity);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Local stripe path in the --bak folder, e.g. D:\bk\Sales-000.bak; remote_backup appends
        /// the downloaded pieces to it.
        /// </summary>
        public static string local_backup_file(int x)
        {
            string lbf = string.Format(@"{0}\{1}-{2:000}.bak", res_backup_folder, db, x);
            return lbf;
        }

        /// <summary>
        /// Compresses a server-side file into fpath.zip with PowerShell and System.IO.Packaging,
        /// storing its bytes as the part /data.bak at maximum compression. Returns the zip path
        /// that the script echoes between [[[[[[ and ]]]]]]. Returns "" when isXP is off, when the
        /// script fails before that echo, or when the call throws; the caller then transfers the
        /// uncompressed file.
        /// </summary>
        private static string remote_arc_file(string fpath, SqlConnection _conn)
        {
            if (!isXP) return "";

            try
            {

                // Any zip left from an earlier run is removed first, because the package is opened
                // with OpenOrCreate and would otherwise be reused.
                del_file_xp(_conn, fpath + ".zip");

                string src_file = fpath;

                SqlCommand command = new SqlCommand();
                command.Connection = _conn;
                command.CommandTimeout = 2800;

                // The script sits inside a SQL literal, so each '' here becomes one ' in
                // PowerShell, and ps_str doubles quotes in paths once more. The echo **n** lines
                // only trace how far the script got; they show up in the rows logged below.
                command.CommandText = @"EXEC master..xp_cmdshell 'PowerShell.exe -noprofile -command """ +
                    @"  try {  " +
                    @"$zipArchive = ''" + ps_str(fpath + ".zip") + @"'';  " +

                    @"echo ''**1**''; "+
                    @"[System.Reflection.Assembly]::Load(''WindowsBase, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35''); " +
                    @"echo ''**2**''; "+
                    @"$ZipPackage=[System.IO.Packaging.ZipPackage]::Open($zipArchive, [System.IO.FileMode]''OpenOrCreate'', [System.IO.FileAccess]''ReadWrite''); " +
                    @"echo ''**3**''; "+

                    @"$file = ''" + ps_str(src_file) + "''; " +
                    @"$partName=New-Object System.Uri($file, [System.UriKind]''Relative''); " +
                    @"echo ''**4**''; " +
                    @"$part=$ZipPackage.CreatePart(''/data.bak'', ''application/octet-stream'',[System.IO.Packaging.CompressionOption]''Maximum''); " +
                    @"echo ''**5**''; " +
                    @"$bytes=[System.IO.File]::ReadAllBytes($file); "+
                    @"echo ''**6**''; "+
                    @"$stream=$part.GetStream(); " +
                    @"echo ''**7**''; "+
                    @"echo  $(''BL:'' + $bytes.Length);  " +
                    @"echo ''**71**''; "+
                    @"echo  $(''BS:'' + $stream);  " +
                    @"$stream.Write($bytes, 0, $bytes.Length); "+
                    @"echo ''**8**''; "+
                    @"$stream.Close(); " +
                    @"$ZipPackage.Close(); " +
                    @"echo ''**9**''; "+

                    @"echo  $(''[[[[[['' + $zipArchive + '']]]]]]'');  " +

                    @"} catch { " + 
                      @" echo ''Exception: ''; " +
                      @" echo ''MSG:'' + $_.Exception.Message; " +
                      @" echo ''IN:'' + $_.Exception.ItemName; " +
                    @"} " +
                    @""" ' ;";



                Console.WriteLine(command.CommandText.Replace(";", ";\n"));

                SqlDataReader resset = command.ExecuteReader();
                string zip_file_name = "";
                while (resset.Read())
                {
                    for (int i = 0; i < resset.FieldCount; i++)
                    {
                        string s = resset.GetValue(i).ToString().Trim();
                        Console.WriteLine(s);

                        // Only the marker row carries the archive path; all other output is logged
                        // and ignored.
                        if (s.StartsWith("[[[[[[") && s.EndsWith("]]]]]]"))
                        {
                            s = s.Replace("[[[[[[", "");
                            s = s.Replace("]]]]]]", "");
                            zip_file_name = s;

                        }

                    }
                }

                resset.Close();
                Console.WriteLine("ZIP_RES:" + zip_file_name);


                return zip_file_name;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return "";
            }
        }

        /// <summary>
        /// Returns the server-side files that make up stripe x. When the stripe exceeds 20 MB,
        /// PowerShell copies it in slices of at most 20 MB (read into a 22 MB buffer) to fpath1,
        /// fpath2 and so on, echoing each name between markers. Those names are returned in that
        /// order; for example a 50 MB stripe gives pieces of 20, 20 and 10 MB. Without xp, without
        /// a split, or on error the list holds just the stripe, which is never deleted here.
        /// </summary>
        private static List<string> remote_split_file(int x, SqlConnection _conn)
        {
            string fpath = remote_backup_file(x);
            List<string> ret = new List<string>();
            if (!isXP)
            {
                ret.Add(fpath);
                return ret;
            }

            try
            {
                SqlCommand command = new SqlCommand();
                command.Connection = _conn;
                command.CommandTimeout = 2800;

                command.CommandText = @"EXEC master..xp_cmdshell 'PowerShell.exe -noprofile -command """ +
                    @" if( (Get-Item ''" + ps_str(fpath) + @"'').length -gt 20mb)" +
                    @" {  " +
                    @"$i = 1; " +
                    @"$stream = [System.IO.File]::OpenRead(''" + ps_str(fpath) + @"''); " +
                    @"$barr = New-Object byte[] 22mb; " +
                    @" while( $bytesRead = $stream.Read($barr,0, 20mb)){ " +
                    @"  $ostream = [System.IO.File]::OpenWrite( $(''" + ps_str(fpath) + @"'' + $i) ); " +
                    @"  $ostream.Write($barr,0,$bytesRead); " +
                    @"$ostream.close(); " +
                    @"echo  $(''[[[[[['' + ''" + ps_str(fpath) + @"'' + $i + '']]]]]]''); " +
                    @"$i++; " +
                    @" } " +
                    @" }; " +
                    @"""'";

                SqlDataReader resset = command.ExecuteReader();
                while ( resset.Read() )
                {
                    for ( int i = 0; i < resset.FieldCount; i++ )
                    {
                        string s = resset.GetValue(i).ToString().Trim();
                        Console.WriteLine(s);

                        if ( s.StartsWith("[[[[[[") && s.EndsWith("]]]]]]") )
                        {
                            s = s.Replace("[[[[[[", "");
                            s = s.Replace("]]]]]]", "");

                            ret.Add(s);
                        }

                    }
                }

                resset.Close();


            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                ret.Clear();
                ret.Add(fpath);
                return ret;
            }

            // No markers means the stripe was not split, so it is transferred whole.
            if (ret.Count == 0) ret.Add(fpath);

            return ret;
        }

        /// <summary>
        /// Opens its own connection and deletes every path in files4remove on the server. Paths
        /// that are already gone just produce a failed del, which is logged. A failure to open the
        /// connection is logged and ignored.
        /// </summary>
        private static void del_tmp_files()
        {
            if (!isXP) return;

            try
            {

                SqlConnection sqlConnection = new SqlConnection(connect_str);
                sqlConnection.Open();
                for ( int i =0 ;i <files4remove.Count; i++ )
                {
                    del_file_xp(sqlConnection, files4remove[i]);
                }
                sqlConnection.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }


        /// <summary>
        /// Backs up a database on another host by striping a copy-only backup into temp_folder
        /// there, then pulling each stripe back through SQL. Each stripe may be split into 20 MB
        /// pieces and zipped. Each piece is loaded into a global temp table with OPENROWSET(BULK
        /// ... SINGLE_BLOB), selected into memory, unzipped if needed and appended to the matching
        /// local stripe. Progress runs 5–25 during the backup and 25–100 across stripes; on failure
        /// the recorded server files are removed.
        /// </summary>
        public static bool remote_backup()
        {
            if (!check_xp()) return false;

            SqlConnection sqlConnection = null;
            try
            {

                #region progress backup

                // compute progress settings
                double database_size = 0.0;
                // Sizes are in megabytes from connect; an unknown database counts as 0 and gets
                // one stripe.
                if ( db_sizes.ContainsKey(db) ) database_size = db_sizes[db];

                Double chunk_size = 512.0; // Mb


                // One stripe per 512 MB plus one, capped at 64. For example, 1500 MB gives
                // 1500/512 = 2.93, which truncates to 2, plus 1 makes 3 stripes.
                int num_chunks = (int)(database_size / chunk_size) + 1;
                if ( num_chunks > 64 ) num_chunks = 64;
                if ( num_chunks == 0 ) num_chunks = 1;

                Backup full_backup = new Backup();
                // Specify the backup type as Full.
                full_backup.Action = BackupActionType.Database;
                // Specify the name of the database to back up.
                full_backup.Database = db;
                // Copy-only, so this backup leaves the database's differential base and log chain
                // unchanged.
                full_backup.CopyOnly = true;
                // Specify that a checksum will be performed during the backup.
                full_backup.Checksum = true;
                // Specify progress notifications are enabled.
                full_backup.PercentCompleteNotification = 2;
                // Overwrites any backup sets already on the stripe files instead of appending to
                // them.
                full_backup.Initialize = true;
                full_backup.Incremental = false;

                // All stripes form one backup set, so a restore needs all of them together.
                for ( int i = 0; i < num_chunks; i++ )
                {
                    files4remove.Add(remote_backup_file(i));
                    full_backup.Devices.Add(new BackupDeviceItem(remote_backup_file(i), DeviceType.File));
                }

                full_backup.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent2);
                full_backup.Complete += new ServerMessageEventHandler(Backup_Completed2);
                // Runs synchronously, so every stripe is complete on the server before any
                // transfer starts.
                full_backup.SqlBackup(server);


                #endregion // backup started

                string
                    bck_table = "ZalroRex_temp_backup_table";

                sqlConnection = new SqlConnection(connect_str);
                sqlConnection.Open();
                SqlCommand command = new SqlCommand();
                command.Connection = sqlConnection;
                command.CommandTimeout = 90000; //25 h


                printData("PROGRESS", "25");

                // Drops any leftover table of the same name, then creates the single-column blob
                // table that carries one piece at a time.
                command.CommandText = string.Format("IF OBJECT_ID('tempdb..##{0}') IS NOT NULL DROP TABLE ##{0}", bck_table);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("CREATE TABLE ##{0} (bck VARBINARY(MAX))", bck_table);
                command.ExecuteNonQuery();

                for (int ii = 0; ii < num_chunks; ii++)
                {
                    List<string> bck_files = remote_split_file(ii, sqlConnection);
                    string bck_file = local_backup_file(ii);

                    // The local stripe starts empty because pieces are appended to it in order
                    // below.
                    System.IO.File.Delete(bck_file);

                    for (int iii = 0; iii < bck_files.Count; iii++)
                    {
                        string bck_file_split = bck_files[iii];
                        // arc
                        string arc = "";
                        string arc_file = remote_arc_file(bck_file_split, sqlConnection);
                        // When zipping worked, the zip is transferred instead of the piece and is
                        // recorded for cleanup.
                        if (arc_file != "")
                        {
                            files4remove.Add(arc_file);
                            bck_file_split = arc_file;
                            arc = ".zip";
                        }

                        // Emptying the table first keeps exactly one row, so Rows[0] below is this
                        // piece.
                        command.CommandText = string.Format("TRUNCATE TABLE ##{0}", bck_table);
                        command.ExecuteNonQuery();

                        // The SQL Server process reads this path on its own host; sql_str doubles
                        // any single quotes for the BULK literal.
                        command.CommandText = string.Format("INSERT INTO ##{0} SELECT bck.* FROM OPENROWSET(BULK '{1}',SINGLE_BLOB) bck", bck_table, sql_str(bck_file_split));
                        command.ExecuteNonQuery();

                        string
                            select_bck_cmd = string.Format("SELECT bck FROM ##{0}", bck_table);

                        // Inside this loop db names the adapter; remote_backup_file and
                        // local_backup_file still read the static db field.
                        SqlDataAdapter db = new SqlDataAdapter(select_bck_cmd, sqlConnection);
                        db.SelectCommand.CommandTimeout = 90000; //25 h
                        DataSet ds = new DataSet();
                        db.Fill(ds);
                        DataRow row = ds.Tables[0].Rows[0];

                        byte[] binaryData = (byte[])row["bck"];
                        Int32 binaryDataSize = binaryData.GetUpperBound(0) + 1;

                        if ( arc != "" )
                        {
                            // Only the first entry of the archive is read and taken as the backup
                            // bytes. S1 and S2 log the compressed and uncompressed sizes.
                            using ( ZipInputStream unzip = new ZipInputStream(new MemoryStream(binaryData)) )
                            {
                                unzip.GetNextEntry();
                                using ( MemoryStream unzipped = new MemoryStream() )
                                {
                                    unzip.CopyTo(unzipped);
                                    binaryData = unzipped.ToArray();
                                }
                                Console.WriteLine("S1:" + binaryDataSize);
                                binaryDataSize = binaryData.GetUpperBound(0) + 1;
                                Console.WriteLine("S2:" + binaryDataSize);
                            }
                        }

                        // Append mode joins the pieces in list order, which matches the 1, 2, 3
                        // numbering of remote_split_file.
                        FileStream fileStream = new FileStream(bck_file, FileMode.Append, FileAccess.Write);
                        fileStream.Write(binaryData, 0, binaryDataSize);
                        fileStream.Close();


                        command.CommandText = string.Format("TRUNCATE TABLE ##{0}", bck_table);
                        command.ExecuteNonQuery();
                        
                        // The transferred file (piece, zip or whole stripe) is deleted on the
                        // server at once to free space there.
                        del_file_xp(sqlConnection, bck_file_split);
                        // after full read we can del this file
                        GC.WaitForPendingFinalizers();
                        GC.Collect();

                    }

                    // Also removes the stripe and its zip. This matters when the stripe was split,
                    // because only its pieces were deleted above.
                    del_file_xp(sqlConnection, remote_backup_file(ii));
                    del_file_xp(sqlConnection, remote_backup_file(ii) + ".zip");

                    // Reports the file name relative to the --bak folder by cutting off the folder
                    // and its backslash.
                    printData("OUTFILE", bck_file.Substring(res_backup_folder.Length + 1));
                    // Integer arithmetic; with 3 stripes this gives 25 + 1*75/3 = 50, then 75,
                    // then 100.
                    printData("PROGRESS", (25 + (ii + 1) * 75 / num_chunks).ToString());
                }

                // END
                command.CommandText = string.Format("DROP TABLE ##{0}", bck_table);
                command.ExecuteNonQuery();

                sqlConnection.Close();

                // Deletes every recorded server path again, catching any left over from the steps
                // above.
                del_tmp_files();

                printData("PROGRESS", "100");
                return true;
            }
            catch( Exception e)
            {
                if (sqlConnection != null) sqlConnection.Close();
                Console.WriteLine(e.ToString());
                printData("ERROR", e.ToString());
                del_tmp_files();
                return false;
            }
        }

        /// <summary>
        /// Scripts a database's schema to a file with the SMO Scripter. It covers the database
        /// itself, then each table with its triggers, check constraints, indexes, columns and
        /// full-text index, and finally all foreign keys. Returns false and logs the error when the
        /// database is missing or scripting throws.
        /// </summary>
        static bool script_backup(string dbname)
        {
            // Reference the database.
            try
            {
                Database db = server.Databases[dbname];
                if ( db == null ) throw new Exception("Missing OLS database");


                // Define a Scripter object and set the required scripting options.
                Scripter scripter = new Scripter(server);
                scripter.Options.Default = true;
                scripter.Options.DriAll = true;

                scripter.Options.AllowSystemObjects = true;
                scripter.Options.AnsiFile = true;
                scripter.Options.AppendToFile = false;
                scripter.Options.FileName = @" ????? ";
                scripter.Options.FullTextCatalogs = true;
                scripter.Options.FullTextIndexes = true;
                scripter.Options.IncludeDatabaseRoleMemberships = true;
                scripter.Options.IncludeHeaders = true;
                scripter.Options.Indexes = true;
                scripter.Options.NoIdentities = false;
                scripter.Options.NonClusteredIndexes = true;
                scripter.Options.ClusteredIndexes = true;
                scripter.Options.SchemaQualifyForeignKeysReferences = true;
                scripter.Options.Permissions = true;
                scripter.Options.ScriptDrops = false;
                scripter.Options.Statistics = true;
                scripter.Options.ToFileOnly = true;
                scripter.Options.Triggers = true;
                scripter.Options.IncludeIfNotExists = true;
                scripter.Options.EnforceScriptingOptions = true;
                scripter.Options.ExtendedProperties = true;
                
                // Create a UrnCollection object to store the database objects to script.
                UrnCollection isForeign = new UrnCollection();
                UrnCollection urns = new UrnCollection();
                List<Table> tblList = new List<Table>();

                // Add all database tables.
                foreach ( Table tbl in db.Tables )
                {
                    tblList.Add(tbl);
                }

                Console.WriteLine("Processing {0} tables ...", tblList.Count);
                urns.Add(db.Urn);
                foreach ( Table tbl in db.Tables )
                {
                    urns.Add(tbl.Urn);

                    // Add any triggers.
                    foreach ( Trigger trg in tbl.Triggers )
                    {
                        urns.Add(trg.Urn);
                    }

                    // Add any Check Constraints.
                    foreach ( Check chk in tbl.Checks )
                    {
                        urns.Add(chk.Urn);
                    }

                    // Add any indexes.
                    foreach ( Index idx in tbl.Indexes )
                    {
                        urns.Add(idx.Urn);
                    }

                    // Add any columns.
                    foreach ( Column col in tbl.Columns )
                    {
                        urns.Add(col.Urn);
                    }

                    foreach ( ForeignKey forkey in tbl.ForeignKeys )
                    {
                        isForeign.Add(forkey.Urn);
                    }

                    if ( tbl.FullTextIndex != null ) urns.Add(tbl.FullTextIndex.Urn);


                }
                // Foreign keys go last, so every referenced table is scripted before any
                // constraint that points at it.
                urns.AddRange(isForeign);

                // The progress and error events only write to the console.
                scripter.ScriptingProgress += scripter_ScriptingProgress;
                scripter.ScriptingError += scripter_ScriptingError;
                scripter.Script(urns);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.ToString());
                return false;
            }
        }

        static void scripter_ScriptingError(object sender, ScriptingErrorEventArgs e)
        {
            Console.WriteLine("Error: {0}", e.Current);
        }

        static void scripter_ScriptingProgress(object sender, ProgressReportEventArgs e)
        {
            Console.WriteLine((string)e.Current);
        }



        /// <summary>
        /// Chooses the backup path. database.windows.net hosts, or isDac, export a bacpac with no
        /// role check. Otherwise the login must be sysadmin: remote servers go through
        /// remote_backup, and a local server backs up straight to &lt;db&gt;.bak in the --bak
        /// folder. On failure it prints ERROR and returns false.
        /// </summary>
        private static bool backup(string dbname)
        {
            if (srv.IndexOf("database.windows.net") != -1 || isDac) return dac_backup(dbname);
            if (!check_backup_premissions()) return false;
            if (isRemote) return remote_backup();   

            try
            {

                Backup fbk = new Backup();
                fbk.Action = BackupActionType.Database;
                fbk.Database = dbname;
                // Same settings as remote_backup: a full, copy-only backup with checksum, progress
                // every 2 percent, and existing sets overwritten.
                fbk.CopyOnly = true;
                fbk.Checksum = true;
                fbk.PercentCompleteNotification = 2;
                fbk.Initialize = true;
                fbk.Incremental = false;

                res_backup_file = res_backup_folder + "\\" + dbname + ".bak";

                // Created first with a Modify grant for the service account, because the SQL
                // Server service writes this file.
                makeFileWitchPrem(res_backup_file);

                BackupDeviceItem backupDeviceItem = new BackupDeviceItem(res_backup_file, DeviceType.File);
                // OUTFILE is printed before the backup runs, not after it succeeds.
                printData("OUTFILE", dbname + ".bak");

                fbk.Devices.Add(backupDeviceItem);

                // On the local path, progress from 0 to 100 is passed through unchanged.
                fbk.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
                fbk.Complete += new ServerMessageEventHandler(Backup_Completed);

                fbk.SqlBackup(server);

                return true;
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
                printData("ERROR", e.ToString());
                return false;
            }
        }






        /// <summary>
        /// Imports the bacpac named by the last --res argument into a database called dbname
        /// through DacServices. Only PROGRESS 5 is reported, before the import starts.
        /// </summary>
        private static bool dac_restore(string dbname)
        {
            Console.Write("---DAC-RESTORE---");

            try
            {

                printData("PROGRESS", "5");

                DacServices dac = new DacServices(connect_str);

                BacPackage package = BacPackage.Load(res_restore_file);
                dac.ImportBacpac(package, dbname);

                return true;
            }
            catch (Exception e)
            {
                Console.Write(e.ToString());
                printData("ERROR", e.ToString());
                return false;
            }
        }

        static byte[] ReadFile(string sPath)
        {
            // Initialize to null by default
            byte[] buffer = null;

            // Get FileInfo for the file specified
            System.IO.FileInfo fi = new
              System.IO.FileInfo(sPath);

            // Get the length, which is the file size of the file
            long num_bytes = fi.Length;

            // Create the read stream for the file
            System.IO.FileStream fstream =
              System.IO.File.OpenRead(sPath);

            // Setup the reader
            System.IO.BinaryReader reader =
               new System.IO.BinaryReader(fstream);

            // Read the entire file into the buffer
            buffer = reader.ReadBytes((int)num_bytes);

            // Return the buffet with the entire file data in it
            return buffer;
        }

        /// <summary>
        /// Restores onto another host by uploading each --res file to that host's temp_folder
        /// through SQL. Chunks of 100 MB go into a global temp table, and bcp, run through
        /// xp_cmdshell on the server, writes each chunk out as a raw file using a one-column format
        /// file. The pieces of each input are joined into temp_folder\db-NNN.bak, and the joined
        /// files become the devices of one restore. Data and log files are moved to the server's
        /// default folders. Progress runs 0–50 for uploads and 50–100 for the restore.
        /// </summary>
        static bool remote_restore(string dbname)
        {
            if (!check_xp()) return false;

            // The table is global (##) because bcp reads it from its own separate session.
            string binary_table = "zalrorex_restote_temp_table";

            SqlConnection sqlConnection = null;
            // Declared outside the try so the catch can close a file that is still open when an
            // upload fails.
            System.IO.FileStream fs = null;
            try
            {
                #region restore_progress

                printData("PROGRESS", "0");

                sqlConnection = new SqlConnection(connect_str);
                sqlConnection.Open();
                SqlCommand command = new SqlCommand();
                command.Connection = sqlConnection;
                command.CommandTimeout = 90000; //25 h

                command.CommandText = string.Format("IF OBJECT_ID('tempdb..##{0}') IS NOT NULL DROP TABLE ##{0}", binary_table);
                command.ExecuteNonQuery();
                command.CommandText = string.Format("CREATE TABLE ##{0} (bck VARBINARY(MAX))", binary_table);
                command.ExecuteNonQuery();

                // Format file for bcp, e.g. Sales-000-000.tmp.frm. Its three lines are a version
                // header, a column count of 1, and one SQLBINARY column named bck with zero prefix
                // length and an empty terminator, so bcp writes the bytes with no framing.
                string f4f = remote_temp_file(0,0) + ".frm";

                command.CommandTimeout = 2900;
                // The header follows the server version string: 9.0 when it starts with 9.0,
                // otherwise 10.0.
                if ( sqlVersion.StartsWith("9.0") )
                {
                    command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'echo 9.0 > ""{0}""' ", cmd_str(f4f));
                }
                else
                {
                    command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'echo 10.0 > ""{0}""' ", cmd_str(f4f));
                }
                command.ExecuteNonQuery();

                command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'echo 1 >> ""{0}""' ", cmd_str(f4f));
                command.ExecuteNonQuery();

                // Each """" in this verbatim string is an empty "" in the file, filling the
                // terminator and collation fields.
                command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'echo 1       SQLBINARY           0       0       """"   1     bck           """" >> ""{0}""' ", cmd_str(f4f));
                command.ExecuteNonQuery();

                files4remove.Add(f4f);

                List<string> all_files = new List<string>();
                for ( int i = 0; i < res_restore_files.Count; i++ )
                {
                    string fn = res_restore_files[i];

                    long chunksize = new System.IO.FileInfo(fn).Length;

                    // 104857600 bytes is 100 MB (100 × 1024 × 1024) per uploaded piece.
                    int bufferSize = 104857600;
                    fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    int bytesRead = 0;
                    var buffer = new byte[bufferSize];

                    int stem = 0;
                    var parts = new List<string>();
                    while ((bytesRead = fs.Read(buffer, 0, bufferSize)) > 0)
                    {
                        // Copies exactly bytesRead bytes, so the last, shorter piece is sent at
                        // its true length.
                        var chunk = new byte[bytesRead];
                        for (int j = 0; j < bytesRead; j++)
                        {
                            chunk[j] = buffer[j];
                        }

                        // Pieces are numbered from 0 within each input file, e.g.
                        // Sales-001-000.tmp and Sales-001-001.tmp for the second file.
                        string this_file = remote_temp_file(i, stem++);
                        Console.WriteLine("Upload File: " + this_file);
                        parts.Add(this_file);
                        files4remove.Add(this_file);

                        // Keeps a single row in the table, so bcp exports only this piece.
                        command.CommandText = string.Format("TRUNCATE TABLE ##{0}", binary_table);
                        command.ExecuteNonQuery();
                        
                        command.CommandTimeout = 9000;

                        command.CommandText = string.Format("INSERT INTO ##{0}  (bck) values( @bak_data )", binary_table);
                        // The chunk travels as a varbinary parameter; Parameters.Clear lets the
                        // next piece add @bak_data again.
                        command.Parameters.Add(new SqlParameter("@bak_data", chunk));
                        command.ExecuteNonQuery();
                        command.Parameters.Clear();

                        command.CommandTimeout = 3000;
                        // bcp queryout runs on the server host and connects back using the --srv
                        // name. execute_reader logs the command with the password masked.
                        command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'bcp ""SELECT bck FROM ##{0}""  queryout ""{1}""  -S ""{2}"" -U ""{3}"" -P ""{4}""  -T  -f""{5}"" '", binary_table, cmd_str(this_file), cmd_str(srv), cmd_str(user), cmd_str(pass), cmd_str(f4f));
                        string res = execute_reader(command);
                        
                        Console.WriteLine("RRR:" + res);

                        // A bcp failure is detected only through these markers in its output text.
                        if ( res.IndexOf(@" Error = ") != -1 || res.IndexOf(@" NativeError = ") != -1 )
                        {
                            string srv2 = srv;
                            string[] s2 = srv2.Split(',');
                            if (s2.Count() > 1)
                            {
                                srv2 = @"127.0.0.1," + s2.Last();
                            }
                            Console.WriteLine( "SRV2: " + srv2);
                            command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'bcp ""SELECT bck FROM ##{0}""  queryout ""{1}""  -S ""{2}"" -U ""{3}"" -P ""{4}""  -T  -f""{5}"" '", binary_table, cmd_str(this_file), cmd_str(srv2), cmd_str(user), cmd_str(pass), cmd_str(f4f));
                            string res2 = execute_reader(command);

                            Console.WriteLine("RRR2:" + res2);
                        }
                    }

                    // Integer progress per input file. With 2 files: 0 and then 0 + 25/2 = 12 for
                    // the first file, 25 and then 37 for the second.
                    printData("PROGRESS", ( 50*i/res_restore_files.Count).ToString());
                    // The joined file takes the stripe name for input index i, so the sorted input
                    // order decides the numbering.
                    string full_fn = remote_backup_file(i);
                    all_files.Add(full_fn);
                    files4remove.Add(full_fn);
                    fs.Close();

                    // A single piece is renamed in place. rename accepts only a bare target name,
                    // so the temp_folder prefix is stripped.
                    if ( parts.Count == 1 )
                    {
                        command.CommandTimeout = 2900;
                        string short_fn = full_fn.Replace(temp_folder + "\\", "");
                        command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'rename ""{0}"" ""{1}""'", cmd_str(parts[0]), cmd_str(short_fn));
                        execute_reader(command);
                    }
                    else
                    {
                        command.CommandTimeout = 2900;
                        // Several pieces are joined in order with copy /b, e.g. copy /b
                        // "Sales-000-000.tmp"+"Sales-000-001.tmp" "Sales-000.bak".
                        command.CommandText = string.Format(@"EXEC master..xp_cmdshell 'copy /b ""{0}"" ""{1}""'", string.Join(@"""+""", parts.Select(p => cmd_str(p))), cmd_str(full_fn));
                        execute_reader(command);
                    }

                    // Pieces are removed once they are joined.
                    for ( int x = 0; x < parts.Count; x++ )
                    {
                        del_file_xp(sqlConnection, parts[x]);
                    }

                    printData("PROGRESS", ( 50*i/res_restore_files.Count + 25/res_restore_files.Count).ToString());
                }
                #endregion // restore_progress

                // The temp table and format file are removed once all uploads are done.
                command.CommandText = string.Format("DROP TABLE ##{0}", binary_table);
                command.ExecuteNonQuery();
                del_file_xp(sqlConnection, f4f);

                #region restore

                printData("PROGRESS", "50");

                
                Restore srestore = new Restore();
                srestore.Database = dbname;
                srestore.Checksum = true;
                srestore.Action = RestoreActionType.Database;
                // Overwrites an existing database of the same name.
                srestore.ReplaceDatabase = true;

                // Every joined file is a device of one restore, so every stripe of the backup set
                // must be among the --res files.
                foreach (string fn in all_files)
                {
                    srestore.Devices.Add(new BackupDeviceItem(fn, DeviceType.File));
                }

                // move files 
                DataTable dtFileList = srestore.ReadFileList(server);
                // Each file in the backup is moved. Data (D) goes to the master data folder as
                // <db>_<n>.mdf and log (L) to the master log folder as <db>_<n>_Log.ldf. rel_i
                // counts every row, so rows D, L give Sales_1.mdf and Sales_2_Log.ldf. Files of
                // other types keep their original paths.
                DataRow[] drr = dtFileList.Select();
                int rel_i = 0;

                foreach (DataRow drFileRow in drr)
                {
                    rel_i++;
                    string filetype = drFileRow["Type"].ToString();
                    var logicalfilename = drFileRow["LogicalName"].ToString();
                    string physicalfilename = "";
                    if (filetype == "L")
                    {
                        physicalfilename = System.IO.Path.Combine(server.Information.MasterDBLogPath, dbname + "_" + rel_i + "_Log.ldf");
                    }
                    else if (filetype == "D")
                        physicalfilename = System.IO.Path.Combine(server.Information.MasterDBPath, dbname + "_" + rel_i + ".mdf");

                    if (physicalfilename != "")
                    {

                        Console.WriteLine(logicalfilename);
                        Console.WriteLine(physicalfilename);
                        Console.WriteLine(File.Exists(physicalfilename));

                        srestore.RelocateFiles.Add(new RelocateFile(logicalfilename, physicalfilename));

                    }
                }


                // Progress every 1 percent, mapped to 50–100 by CompletionStatusInPercent3.
                srestore.PercentCompleteNotification = 1;
                    srestore.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent3);
                    srestore.Complete += new ServerMessageEventHandler(Restore_Completed);
                    srestore.SqlRestore(server);

                    // Refresh reloads the database list so the restored database can be looked up;
                    // SetOnline is called on it when it is found.
                    server.Refresh();
                    Database fin_bd = server.Databases[dbname];
                    if (fin_bd != null)
                    {
                        Console.WriteLine(fin_bd.ToString());
                        fin_bd.SetOnline();
                    }

                    server.Refresh();

                // The joined files are deleted on success; the pieces were deleted earlier.
                foreach ( string fn in all_files )
                {
                    del_file_xp(sqlConnection, fn);
                }

                #endregion // restore
            }
            catch (Exception e)
            {
                // On failure the local file and connection are closed and every recorded server
                // path is removed.
                if (fs != null) fs.Close();
                if (sqlConnection != null) sqlConnection.Close();
                Console.WriteLine(e.ToString());
                printData("ERROR", e.ToString());
                del_tmp_files();
                return false;
            }

                

            return true;
        }

        /// <summary>
        /// Logs the command with the password masked, runs it, and returns every field of every
        /// row, trimmed and each followed by a space. For example, rows "a" and NULL give "a  ".
        /// Used for xp_cmdshell output, where each output line is one row.
        /// </summary>
        private static string execute_reader( SqlCommand _command)
        {
            string ret = "";
            Console.WriteLine(hide_password(_command.CommandText));

            SqlDataReader resset = _command.ExecuteReader();
            while ( resset.Read() )
            {
                for ( int i = 0; i < resset.FieldCount; i++ )
                {
                    string s = resset.GetValue(i).ToString().Trim();
                    ret += s +" ";
                    Console.WriteLine(s);
                }
            }

            resset.Close();
            return ret;
        }

        /// <summary>
        /// Doubles single quotes for a T-SQL literal, e.g. O'Neil becomes O''Neil; null is returned
        /// as is.
        /// </summary>
        private static string sql_str(string s)
        {
            return s == null ? s : s.Replace("'", "''");
        }

        /// <summary>
        /// Prepares a value for a double-quoted argument inside an xp_cmdshell '...' literal.
        /// Values containing a double quote, CR or LF throw ArgumentException because they cannot
        /// stay inside the quotes. Single quotes are doubled for the surrounding SQL literal.
        /// </summary>
        private static string cmd_str(string s)
        {
            if ( s != null && s.IndexOfAny(new char[] { '"', '\r', '\n' }) != -1 )
                throw new ArgumentException("Value cannot be passed on a command line: it contains a double quote or line break.");
            return sql_str(s);
        }

        /// <summary>
        /// For a PowerShell single-quoted string inside the SQL literal, quotes are doubled twice.
        /// O'Neil becomes O''''Neil; the SQL literal reads it as O''Neil, and PowerShell reads that
        /// as O'Neil.
        /// </summary>
        private static string ps_str(string s)
        {
            return sql_str(cmd_str(s));
        }

        /// <summary>
        /// Replaces the password with ****, both as typed and with its quotes doubled, so it is
        /// masked in connection strings and in xp_cmdshell commands. Text is returned unchanged
        /// when no password was given.
        /// </summary>
        private static string hide_password(string s)
        {
            if ( s == null || string.IsNullOrEmpty(pass) ) return s;
            return s.Replace(sql_str(pass), "****").Replace(pass, "****");
        }

        /// <summary>
        /// Follows the same dispatch as backup: a bacpac import for database.windows.net or isDac,
        /// then a sysadmin check, then remote_restore for another host. Locally, all --res files
        /// become devices of one restore that replaces dbname, with data and log files moved as in
        /// remote_restore.
        /// </summary>
        private static bool restore(string dbname)
        {
            if (srv.IndexOf("database.windows.net") != -1 || isDac) return dac_restore(dbname);

            if (!check_restore_premissions()) return false;

            if (isRemote) return remote_restore(dbname);

            // Within this method the local db hides the static field.
            string db = dbname;

            try
            {
                Restore srestore = new Restore();
                srestore.Database = db;
                srestore.Action = RestoreActionType.Database;
                srestore.Checksum = true;
                // Overwrites an existing database of the same name.
                srestore.ReplaceDatabase = true;

                foreach (string fn in res_restore_files)
                {
                    srestore.Devices.Add(new BackupDeviceItem(fn, DeviceType.File));
                }


                // move files 
                DataTable dtFileList = srestore.ReadFileList(server);
                DataRow[] drr = dtFileList.Select();
                int rel_i = 0;

                // Same numbering as remote_restore: rel_i counts every row, including files whose
                // type is neither D nor L.
                foreach (DataRow drFileRow in drr)
                {
                    rel_i++;
                    string filetype = drFileRow["Type"].ToString();
                    var logicalfilename = drFileRow["LogicalName"].ToString();
                    string physicalfilename = "";
                    if (filetype == "L")
                    {
                        physicalfilename = System.IO.Path.Combine(server.Information.MasterDBLogPath, dbname + "_" + rel_i + "_Log.ldf");
                    }
                    else if (filetype == "D")
                        physicalfilename = System.IO.Path.Combine(server.Information.MasterDBPath, dbname + "_" + rel_i + ".mdf");

                    if (physicalfilename != "")
                    {

                        Console.WriteLine(logicalfilename);
                        Console.WriteLine(physicalfilename);
                        Console.WriteLine(File.Exists(physicalfilename));

                        srestore.RelocateFiles.Add(new RelocateFile(logicalfilename, physicalfilename));

                    }
                }


                srestore.PercentCompleteNotification = 1;
                // On the local path, restore progress is passed through from 0 to 100.
                srestore.PercentComplete += new PercentCompleteEventHandler(CompletionStatusInPercent);
                srestore.Complete += new ServerMessageEventHandler(Restore_Completed);
                srestore.SqlRestore(server);
                server.Refresh();

                Database fin_bd = server.Databases[db];
                if ( fin_bd != null )
                {
                    Console.WriteLine(fin_bd.ToString());
                    fin_bd.SetOnline();
                }

                server.Refresh();

                // fin_bd can be null here, in which case the message shows an empty name.
                Console.WriteLine("Восстановление базы данных «{0}»  выполнено успешно", fin_bd);

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                printData("ERROR", e.ToString());
                return false;
            }
        }



        /// <summary>
        /// Handlers that map SMO percentages onto the reported progress scale; this one passes the
        /// value through unchanged.
        /// </summary>
        private static void CompletionStatusInPercent(object sender, PercentCompleteEventArgs args)
        {
            printData("PROGRESS", args.Percent.ToString());
        }
        /// <summary>
        /// Remote backup phase: 5 + 0.2 × percent, so 0–100 becomes 5–25; for example 50 percent
        /// reports 15.
        /// </summary>
        private static void CompletionStatusInPercent2(object sender, PercentCompleteEventArgs args)
        {
            printData("PROGRESS", ((int)(5+0.2*args.Percent)).ToString());
        }
        /// <summary>
        /// Remote restore phase: 50 + 0.5 × percent; for example 40 percent reports 70.
        /// </summary>
        private static void CompletionStatusInPercent3(object sender, PercentCompleteEventArgs args)
        {
            printData("PROGRESS", ((int)(50 + 0.5 * args.Percent)).ToString());
        }


        /// <summary>
        /// Forwards the server's completion message, carried in args.Error, as a MSG record.
        /// </summary>
        private static void Backup_Completed(object sender,
                                            ServerMessageEventArgs args)
        {
            printData("MSG", args.Error.Message);
        }
        private static void Backup_Completed2(object sender,
                                            ServerMessageEventArgs args)
        {
            printData("MSG", args.Error.Message);
        }

        private static void Restore_Completed(object sender,
                                             ServerMessageEventArgs args)
        {
            printData("MSG", args.Error.Message);
        }
        /// <summary>
        /// Prints candidate SQL Server instances as MSINST records. It first lists the names under
        /// the installed-instances registry key, prefixed with .\, from both the 64-bit and 32-bit
        /// views, so a name can appear twice. Unless localOnly is set, it then runs one thread per
        /// PortChecker for the numbers 1 to 255, waits for all of them, and lists the servers
        /// SqlDataSourceEnumerator returns as server or server\instance. ***LOCAL*** and ***NET***
        /// mark the two sections.
        /// </summary>
        private static void displayServers(bool localOnly = false)
        {
            printData("MSINST", "***LOCAL***");

            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                RegistryKey instanceKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                // A missing key makes OpenSubKey return null, so this line throws and that
                // registry view is skipped silently.
                foreach ( String valueName in instanceKey.GetValueNames() )
                {
                    printData("MSINST", ".\\" + valueName);
                }
                instanceKey.Close();

            }
            catch (Exception e) { ;}

            Console.WriteLine("End Reg64");

            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                RegistryKey instanceKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL");
                foreach ( String valueName in instanceKey.GetValueNames() )
                {
                    printData("MSINST", ".\\" + valueName);
                }
                instanceKey.Close();

            }
            catch (Exception e) { ;}

            Console.WriteLine("End Reg32");

            printData("MSINST", "***NET***");

            if ( localOnly ) return;

            try
            {
                List<PortChecker> lpc = new List<PortChecker>();
                List<Thread> lt = new List<Thread>();
                for ( int i = 1; i < 256; i++ )
                {
                    PortChecker pc = new PortChecker(i);
                    Thread t = new Thread(new ThreadStart(pc.check));
                    lpc.Add(pc);
                    lt.Add(t);
                    t.Start();
                }

                bool alive_flag = false;
                // Polls once a second until no thread is alive, so the enumeration below starts
                // only after every check has ended.
                do
                {
                    alive_flag = false;
                    foreach ( Thread t in lt )
                    {
                        if ( t.IsAlive )
                        {
                            alive_flag = true;
                            break;
                        }
                    }

                    Thread.Sleep(1000);
                }
                while ( alive_flag );
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            try
            {
                // GetDataSources asks the network for SQL Server instances and returns one row per
                // instance that answers.
                DataTable table = SqlDataSourceEnumerator.Instance.GetDataSources();
                string instanceName;
                string item;
                foreach ( DataRow row in table.Rows )
                {
                    instanceName = row["InstanceName"].ToString();
                    Console.WriteLine(row.ItemArray.ToString());
                    if ( !String.IsNullOrEmpty(instanceName) )
                    {
                        item = row["ServerName"] + @"\" + row["InstanceName"];
                    }
                    else
                    {
                        item = row["ServerName"].ToString();
                    }
                    Console.WriteLine("]" + item);

                    printData("MSINST", item);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            Console.WriteLine("End Instances");
        }


    }

}
