using ApiService.Utility;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ApiService.Models
{
    /// <summary>
    /// A gateway or device record of the cloud: mac_address, type and number identify it.
    /// </summary>
    public class ApiGateway
    {
        public string id { get; set; }
        public string mac_address { get; set; }
        public string name { get; set; }
        /// <summary>Home of the device; null while the pairing was never completed.</summary>
        public string group { get; set; }
        public string subgroup { get; set; }
        public string timezone { get; set; }
        public e_DevId type { get; set; }
        public byte number { get; set; }
        /// <summary>True when the record comes from the Galrelia cloud.</summary>
        public bool galrelia { get; set; }
        public string result { get; set; }

        [JsonIgnore] public string IdToken { get; set; }
        [JsonIgnore] public e_DevId DevId => type;
        [JsonIgnore] public byte DevNum => number;
        [JsonIgnore] public string GMAC => ApiUtility.GetGMAC(mac_address, type, number);
        /// <summary>The home, or the "incomplete" home name when none is set.</summary>
        [JsonIgnore] public string GroupVolatile => string.IsNullOrEmpty(group) ? ApiUtility.GetHomeIncompleteName() : group;

        public override string ToString() => $"{GMAC} name={name} group={group} subgroup={subgroup} tz={timezone} result={result}";
    }

    public class ApiGatewayList
    {
        public List<ApiGateway> list { get; set; }
        [JsonIgnore] public string IdToken { get; set; }
    }
}
