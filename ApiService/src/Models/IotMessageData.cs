namespace ApiService.Models
{
    /// <summary>
    /// Represents a structured IoT message data.
    /// </summary>
    public class IotMessageData
    {
        /// <summary>
        /// Message type.
        /// </summary>
        public e_IotMessageType Type { get; set; }

        /// <summary>
        /// Device MAC Address.
        /// </summary>
        public string Mac { get; set; }

        /// <summary>
        /// Message variable paramaters.
        /// </summary>
        public byte[] Message { get; set; }
    }
}
