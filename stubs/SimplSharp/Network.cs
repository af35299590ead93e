// Stand-in for the Crestron processor's ethernet helper and zip support, answered from this
// machine: the loopback address, the host name, the CWS port (CRESTRON_CWS_PORT) and the first
// adapter's MAC address; zips are extracted with System.IO.Compression.
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public enum EthernetAdapterType
    {
        EthernetLANAdapter,
        EthernetCSAdapter
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET
        {
            GET_CURRENT_IP_ADDRESS,
            GET_HOSTNAME,
            GET_DOMAIN_NAME,
            GET_MAC_ADDRESS,
            GET_WEBSERVER_PORT
        }

        /// <summary>The CWS port that HttpCwsServer serves on.</summary>
        public static int WebServerPort
        {
            get
            {
                return int.TryParse(Environment.GetEnvironmentVariable("CRESTRON_CWS_PORT"), out var port) ? port : 8080;
            }
        }

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type)
        {
            return (short)type;
        }

        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            switch (parameter)
            {
                case ETHERNET_PARAMETER_TO_GET.GET_CURRENT_IP_ADDRESS:
                    return "127.0.0.1";
                case ETHERNET_PARAMETER_TO_GET.GET_HOSTNAME:
                    return Environment.MachineName;
                case ETHERNET_PARAMETER_TO_GET.GET_WEBSERVER_PORT:
                    return WebServerPort.ToString();
                case ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS:
                    var adapter = NetworkInterface.GetAllNetworkInterfaces()
                        .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                    var bytes = adapter == null ? new byte[6] : adapter.GetPhysicalAddress().GetAddressBytes();
                    return string.Join(":", bytes.Select(b => b.ToString("x2")));
                default:
                    return string.Empty;
            }
        }
    }

    public static class CrestronZIP
    {
        public enum ResultCode
        {
            ZR_OK,
            ZR_FAILED
        }

        public static ResultCode Unzip(string zipFile, string destinationDirectory)
        {
            try
            {
                ZipFile.ExtractToDirectory(zipFile, destinationDirectory);
                return ResultCode.ZR_OK;
            }
            catch (Exception)
            {
                return ResultCode.ZR_FAILED;
            }
        }
    }
}
