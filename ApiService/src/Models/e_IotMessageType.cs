namespace ApiService.Models
{
    /// <summary>
    /// Enumerazione dei tipi dei messaggi di comunicazione via MQTT
    /// <br/>tipi: 0       |      1-9       |      10-19                     |        20-49
    /// <br/>      Undef   |       Esp32    |        From Api and back       |        From IoT device and back
    /// </summary>
    public enum e_IotMessageType : byte
    {
        Undefined = 0,
        ApiGuestInviteSent = 10,
        ApiGuestInviteAccepted = 11,
        ApiDeviceAssociate = 12,
        ApiDeviceDelete = 13,
        ApiDeviceEdit = 14,
        DeviceMeasures = 20,
        DeviceParameters = 21,
        /// <summary>A control frame from the app to the device.</summary>
        Control = 22
    }
}
