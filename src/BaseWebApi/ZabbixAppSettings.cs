/*
 * Settings for Zabbix monitoring: an enabled flag, the monitor endpoint and authorization token,
 * hosts keyed by string with their host and interface ids, and the items to monitor, each with
 * name, key and value type.
 */
namespace BaseWebApi;

/// <summary>
/// Settings for Zabbix monitoring interactions
/// </summary>
public record ZabbixAppSettings
{
    public bool Enabled { get; set; }
    public Dictionary<string, Host> Hosts { get; set; }
    public string MonitorUrl { get; set; }
    public int MonitorPort { get; set; }
    public string AuthorizationToken { get; set; }
    public List<ItemToMonitor> ItemsToMonitor { get; set; }
    
    public record Host
    {
        public string HostId { get; set; }
        public int InterfaceId { get; set; }
    }

    public record ItemToMonitor
    {
        public string Name { get; set; }
        public string Key { get; set; }
        public int ValueType { get; set; }
    }
}
