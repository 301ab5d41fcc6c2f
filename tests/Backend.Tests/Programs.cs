using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Backend.Tests
{
    // Runs a built program under mono as a user would, in a fresh temporary HOME.
    public class Run
    {
        public int Exit;
        public string Output;

        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        // The folder that holds a program's exe, built in the tests' own configuration.
        public static string Built(string folder)
        {
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            return Path.Combine(Root, folder, "src", "bin", configuration, "net48");
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Copies the program and the given stand-in files into a folder of their own.
        public static string Install(string folder, params string[] stubFiles)
        {
            string dir = TempDir();
            foreach (string f in Directory.GetFiles(Built(folder))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            foreach (string f in stubFiles) File.Copy(Path.Combine(Root, "stubs", f), Path.Combine(dir, Path.GetFileName(f)), true);
            return dir;
        }

        public static Run Mono(string dir, string exe, string home, params string[] args)
        {
            return Start("mono", new[] { Path.Combine(dir, exe) }.Concat(args), dir, home, null);
        }

        public static Run Start(string file, IEnumerable<string> args, string dir, string home, IDictionary<string, string> env)
        {
            var psi = new ProcessStartInfo(file) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = home ?? TempDir();
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment.Remove("XDG_CONFIG_HOME");
            psi.Environment.Remove("XDG_DATA_HOME");
            if (env != null) foreach (var kv in env) psi.Environment[kv.Key] = kv.Value;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Close();
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(180000))
                {
                    p.Kill(true);
                    throw new TimeoutException(file + " " + string.Join(" ", args) + " did not end");
                }
                return new Run { Exit = p.ExitCode, Output = output.Result + err.Result };
            }
        }

        // Writes string values into a key of Mono's registry below HOME (or below MONO_REGISTRY_PATH),
        // giving the file that holds them.
        public static string Registry(string root, string key, params string[] namesAndValues)
        {
            string dir = Path.Combine(root, key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            string values = "";
            for (int i = 0; i < namesAndValues.Length; i += 2)
                values += "<value name=\"" + namesAndValues[i] + "\" type=\"string\">" + namesAndValues[i + 1] + "</value>";
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + values + "</values>");
            return Path.Combine(dir, "values.xml");
        }

        // The values of the >>>TAG>>>value<<<TAG<<< blocks, in order.
        public List<string> Tagged(string tag)
        {
            return Regex.Matches(Output, ">>>" + tag + ">>>(.*?)<<<" + tag + "<<<").Select(m => m.Groups[1].Value).ToList();
        }

        public override string ToString()
        {
            return "exit " + Exit + ":\n" + Output;
        }
    }
}
