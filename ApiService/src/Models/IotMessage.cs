namespace ApiService.Models
{
    /// <summary>
    /// A message for a device through the hub (SendCommand).
    /// </summary>
    public class IotMessage
    {
        public string MacAddress { get; set; }
        public IotMessageData Data { get; set; }

        public static IotMessage FactoryMac(e_IotMessageType type, string mac, byte[] payload) =>
            new IotMessage { MacAddress = mac, Data = new IotMessageData { Type = type, Mac = mac, Message = payload } };
    }
}
