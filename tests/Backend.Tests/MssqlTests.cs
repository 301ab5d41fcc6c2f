using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class MssqlTests
    {
        readonly string dir = Run.Built("005_mssqlcmd");

        [Fact]
        public void SrvlListsTheRegisteredInstances()
        {
            string registry = Run.TempDir();
            Run.Registry(Path.Combine(registry, "LocalMachine"), @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", "SQLEXPRESS", "MSSQL12.SQLEXPRESS");

            var run = Run.Start("mono", new[] { "mssqlcmd.exe", "--c=srvl", "--srv=." }, dir, null, new Dictionary<string, string> { ["MONO_REGISTRY_PATH"] = registry });

            Assert.True(run.Exit == 0, run.ToString());
            var instances = run.Tagged("MSINST");
            Assert.Equal("***LOCAL***", instances[0]);
            Assert.Contains(@".\SQLEXPRESS", instances);
            Assert.Equal("***NET***", instances[instances.Count - 1]);
            Assert.EndsWith("End", run.Output.TrimEnd());
        }

        // Scans only a network namespace of its own, where one veth address listens on port 1433.
        [Fact]
        public void SrvFindsTheServerOnTheLocalNetwork()
        {
            string script = "mount -t sysfs sysfs /sys; ip link set lo up; ip link add v0 type veth peer name v1; " +
                "ip addr add 10.203.0.1/24 dev v0; ip link set v0 up; ip link set v1 up; " +
                "python3 -c 'import socket,time; s=socket.socket(); s.bind((\"10.203.0.1\",1433)); s.listen(300); time.sleep(120)' >/dev/null 2>&1 & " +
                "sleep 1; mono mssqlcmd.exe --c=srv --srv=.; rc=$?; kill $!; exit $rc";

            var run = Run.Start("unshare", new[] { "-n", "-m", "sh", "-c", script }, dir, null, null);

            Assert.True(run.Exit == 0, run.ToString());
            Assert.Equal(new[] { "***LOCAL***", "***NET***", "10.203.0.1" }, run.Tagged("MSINST"));
            Assert.Contains("End Instances", run.Output);
        }

        [Fact]
        public void TestWithoutAServerIsAConnectionError()
        {
            var run = Run.Mono(dir, "mssqlcmd.exe", null, "--c=test", "--srv=127.0.0.1", "--usr=sa", "--psw=secret");

            Assert.Equal(255, run.Exit);
            Assert.Contains("SQL server connection Error", run.Tagged("ERROR"));
            Assert.DoesNotContain("secret", run.Output);
        }
    }
}
