using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace mssqlcmd {
    // Looks for a SQL Server on one host of this machine's own IPv4 network (/24).
    class PortChecker {

        private const int port = 1433;
        private const int timeout = 1000;

        private int host;

        public PortChecker(int host)
        {
            this.host = host;
        }

        public void check()
        {
            try
            {
                var address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                    .First(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork).Address.GetAddressBytes();
                string ip = address[0] + "." + address[1] + "." + address[2] + "." + host;

                using ( TcpClient client = new TcpClient() )
                {
                    IAsyncResult ar = client.BeginConnect(ip, port, null, null);
                    if ( ar.AsyncWaitHandle.WaitOne(timeout) && client.Connected )
                    {
                        client.EndConnect(ar);
                        Program.printData("MSINST", ip);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
