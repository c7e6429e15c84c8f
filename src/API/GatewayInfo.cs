/*
 * Describes one gateway from the three values that updateGatewayInfo takes; the private setters
 * leave it read-only once constructed.
 */
namespace TempReport.API
{
    public class GatewayInfo
    {
        public GatewayInfo(string mac, string name, string ipaddress)
        {
            MAC = mac;
            Name = name;
            IPAddress = ipaddress;
        }

        public string MAC { get; private set; }
        public string Name { get; private set; }
        public string IPAddress { get; private set; }
    }
}
