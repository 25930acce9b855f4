using System;
using System.Runtime.Serialization;

namespace ApiService.Utility
{
    /// <summary>
    /// Codice di errore definito nel servizio cloud
    /// </summary>
    public enum e_ApiExceptionType : int
    {
        /// <summary>
        /// Esempio formato <br/>
        /// {
        ///   "ctype": 3362,
        ///   "operationErrorCode": 0,
        ///   "type": "NoInternet",
        ///   "message": "Nessuna connessione internet",
        ///   "details": null
        /// }
        /// </summary>
        NoInternet = 3362,
        /// <summary>
        /// Most cloud error codes are in the 3200s and 3360s, while client-side operation errors
        /// use 61-70; e_SessionExceptionType's 3361 sits just below this group.
        /// </summary>
        EmailNotAvailable = 3363,
        WrongUserOrPassword = 3205,
        DeviceAlreadyLinked = 3364,
        NoAccountWitThisEmail = 3365,
        ThermostatNotExistsForThisUSer = 3366,
        RequestError = 3204,
        CheckLoginData = 3206,
        ResourceNotFound = 3207,
        RequestTimeout = 3232,
        FireUserDisabled= 3367,
        CommunicationError = 61,
        AccountCreationError = 62,
        AccountLoginError = 63,
        AccountLoadError = 64,
        AccountEditError = 65,
        AccountResetPwError = 66,
        InviteGetListError = 67,
        InviteSendError = 68,
        InviteAcceptError = 69,
        AccountSetFCMTokenError = 70
    }
    public enum e_SessionExceptionType : int
    {
        /// <summary>
        /// Kept as a separate enum, so this code is not a member of e_ApiExceptionType.
        /// </summary>
        FireTokenExpired = 3361
    }
    /// <summary>
    /// Stati periferica definiti in ESP32.
    /// </summary>
    public enum e_PairDeviceStep : byte
    {
        Free = 0,
        BleDiscovering = 1,
        BleReadMac = 2,
        BleReadAps = 3,
        ApiSignin = 4,
        BleSendTrigger = 5,
        BleSendSsid1 = 6,
        BleSendSsid2 = 7,
        BleSendPw1 = 8,
        BleSendPw2 = 9,
        BleSendPw3 = 10,
        BleSendPw4 = 11,
        Completed = 12
    }
    /// <summary>
    /// Result codes of the BLE pairing client's operations.
    /// </summary>
    public enum e_PairDeviceError
    {
        Success = 0,
        NetworkingFail = 1
    }
    public enum e_PairReadApsStep : byte
    {
        ApsNumber = 0,
        ApsData1 = 1,
        ApsData2 = 2
    }
    /// <summary>
    /// USO INTERNO
    /// Valore enumerativo che decodifica il contenuto dello
    /// specifico byte del PAIRING BLE
    /// </summary>
    public enum e_BleTrigger : byte
    {
        None = 0b0,
        /// <summary>
        /// Attivazione aggiornamento FW da APP
        /// </summary>
        FwUpdate = 0b1,
        /// <summary>
        /// Avvio configurazione WiFi 
        /// </summary>
        WifiStart = 0b10,
        /// <summary>
        /// Esecuzione programma terzi in cloud
        /// </summary>
        Dealer = 0b100
    }
    /// <summary>
    /// 255 is reserved for no dealer, so dealer indexes only use 0 and up.
    /// </summary>
    public enum e_BleDealer : byte
    {
        Galrelia = 0,
        Jalnetro = 1,
        None = 255
    }
    /// <summary>
    /// USO INTERNO -
    /// Valori degli stati del dispositivo 
    /// </summary>
    public enum e_DeviceRight : byte
    {
        [EnumMember(Value = "0")] None = 0,
        [EnumMember(Value = "1")] Read = 0b1,
        [EnumMember(Value = "2")] Write = 0b10,
        [EnumMember(Value = "255")] Admin = 255
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte del parametro Pwow (OnOff)
    /// per i prodotti della Galrelia
    /// </summary>
    public enum e_DevicePower : byte
    {
        PowerOff = 0,
        PowerOn = 1,
        Undef = 255
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte del parametro Summerwinter (WarmCoolMode)
    /// per i prodotti della Galrelia
    /// </summary>
    public enum e_SummerWinterMode : byte
    {
        Summer = 0,
        Winter = 1,
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte del parametro global Language (DisplayLanguage)
    /// per i prodotti della Galrelia
    /// </summary>
    public enum e_DeviceLanguage : byte
    {
        Italian = 0,
        English  = 1, 
        Spanish = 2,
        French = 3, 
        Czech = 4, 
        German = 5,
        Latvian = 6,
        Danish = 7,
        /// <summary>The device's frame carries no language.</summary>
        NotRead = 255
    }
    /// <summary>
    /// Max is one past the last level, so it gives the count of levels rather than a real level.
    /// </summary>
    public enum e_SetpointLevel : byte
    {
        WarmDefrost = 0,
        WarmEconomy = 1,
        WarmMiddle = 2,
        WarmComfort = 3,
        CoolDefrost = 4,
        CoolEconomy = 5,    
        CoolMiddle = 6,
        CoolComfort = 7,
        WarmManual = 8,
        CoolManual = 9,
        Max = 10
    }
    /// <summary>
    /// EnumMember sets the serialized key: it is the decimal value except for Timestamp, which
    /// serializes as "timestamp". The names with SW_, GG_ and Beagle_ prefixes are grouped by 2000,
    /// 3000-3200 and 4000 blocks, and GG_G entries are listed after the 3200s even though their
    /// values are 3001-3008.
    /// </summary>
    public enum e_ControlId : uint
    {
        [EnumMember(Value = "timestamp")]
        Timestamp = 0,
        [EnumMember(Value = "20")]
        Temperature = 20,
        [EnumMember(Value = "52")]
        OnOff = 52,
        [EnumMember(Value = "53")]
        SummerWinter = 53,
        [EnumMember(Value = "56")]
        SetPointCurrent = 56,
        [EnumMember(Value = "57")]
        Timezone = 57,
        [EnumMember(Value = "58")]
        Functioning = 58,
        [EnumMember(Value = "59")]
        SetpointWarmDefrost = 59,
        [EnumMember(Value = "64")]
        SetpointManual = 64,
        [EnumMember(Value = "65")]
        SetpointWarmComfort = 65,
        [EnumMember(Value = "66")]
        SetpointWarmEconomy = 66,
        [EnumMember(Value = "67")]
        SetpointWarmMiddle = 67,
        [EnumMember(Value = "148")]
        SetpointCoolComfort = 148,
        [EnumMember(Value = "149")]
        SetpointCoolEconomy = 149,
        [EnumMember(Value = "150")]
        SetpointCoolMiddle = 150,
        [EnumMember(Value = "151")]Esp32FwUpdate =151,
        [EnumMember(Value = "152")]
        Language = 152,
        [EnumMember(Value = "153")]ThermoFwUpdate = 153,
        [EnumMember(Value = "154")]ThermoFwType = 154,
        [EnumMember(Value = "155")]ProtocolVerion = 155,
        [EnumMember(Value = "156")]LastCommandId =156,
        [EnumMember(Value = "160")]Flags = 160,
        [EnumMember(Value = "1000")]
        ScheduleSummer = 1000,
        [EnumMember(Value = "1001")]
        ScheduleWinter = 1001,
        [EnumMember(Value = "1002")]
        Boost =1002,
        [EnumMember(Value = "1003")]ViewParams = 1003,
        [EnumMember(Value ="1004")]ThermoParams = 1004,
        [EnumMember(Value = "2001")]SW_Timezone =2001,
        [EnumMember(Value = "2002")]SW_Status =2002,
        [EnumMember(Value = "2003")]SW_Schedule =2003,
        [EnumMember(Value = "2004")]SW_DeviceParams =2004,
        [EnumMember(Value = "2005")]SW_Esp32FwVer =2005,
        [EnumMember(Value = "2006")]SW_LastCommandId =2006,
        [EnumMember(Value = "3100")]GG_SetPointCurrent = 3100,
        [EnumMember(Value = "3101")]GG_Temperature = 3101,
        [EnumMember(Value = "3102")]GG_Flags = 3102,
        [EnumMember(Value = "3103")]GG_RSSI_LQI = 3103,
        [EnumMember(Value = "3104")]GG_OutProporzionale = 3104,
        [EnumMember(Value = "3201")]GG_OnOff = 3201,
        [EnumMember(Value = "3202")]GG_Functioning = 3202,
        [EnumMember(Value = "3203")]GG_SummerWinter = 3203,
        [EnumMember(Value = "3204")]GG_SetpointWarmDefrost = 3204,
        [EnumMember(Value = "3205")]GG_SetpointWarmComfort = 3205,
        [EnumMember(Value = "3206")]GG_SetpointWarmEconomy = 3206,
        [EnumMember(Value = "3207")]GG_SetpointWarmManual = 3207,
        [EnumMember(Value = "3208")]GG_SetpointCoolComfort = 3208,
        [EnumMember(Value = "3209")]GG_SetpointCoolEconomy = 3209,
        [EnumMember(Value = "3210")]GG_SetpointCoolManual = 3210,
        [EnumMember(Value = "3211")]GG_ScheduleWinter = 3211,
        [EnumMember(Value = "3212")]GG_ScheduleSummer = 3212,
        [EnumMember(Value = "3213")]GG_Boost = 3213, 
        [EnumMember(Value = "3214")]GG_TxInterval = 3214,
        [EnumMember(Value = "3215")]GG_Params = 3215,
        [EnumMember(Value = "3216")]GG_FwVer = 3216,
        [EnumMember(Value = "3217")]GG_LastCommandId = 3217,
        [EnumMember(Value = "3001")]GG_GTimezone= 3001,
        [EnumMember(Value = "3002")]GG_G_Esp32_FwVer= 3002,
        [EnumMember(Value = "3003")]GG_G_GG_FwVer= 3003,   
        [EnumMember(Value = "3004")]GG_G_DTD_FwVer= 3004,  
        [EnumMember(Value = "3005")]GG_G_DRR_FwVer= 3005,   
        [EnumMember(Value = "3006")]GG_GLastCommandId =3006,
        [EnumMember(Value = "3007")]GG_GActiveDTDs =3007,
        [EnumMember(Value = "3008")]GG_GVersionStruct = 3008,       
        [EnumMember(Value = "4001")]Beagle_Status = 4001,   
        [EnumMember(Value = "4002")]Beagle_Params = 4002,   
        [EnumMember(Value = "4003")]Beagle_Esp32FwVer = 4003,   
        [EnumMember(Value = "4004")]Beagle_LastCommandId = 4004,
        [EnumMember(Value = "4005")]Beagle_GS1MacAdd =4005,
        [EnumMember(Value = "4006")]Beagle_GS2MacAdd =4006
    }
    /// <summary>
    /// Signed so that -1 can mark a device that is offline, which can never clash with a boiler
    /// state.
    /// </summary>
    public enum e_MeasuresFlag : short
    {
        DeviceDisconnected = -1,
        BoilerOff = 0,
        BoilerOn = 1

    }
    public enum e_UserServer : byte
    {
        MelnonexIot = 0,
        GalreliaIot = 1,
    }
    /// <summary>
    /// USO INTERNO
    /// Codici tipo delle notifiche
    /// </summary>
    public enum e_NotificationId : byte
    {
        Test = 0,
        SentInvite = 1,
        None = 255
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte del parametro di tipo TimeHourFormat
    /// (DisplayTimeFormat) per la gestione dell'orario nelle maschere video
    /// </summary>
    public enum e_TimeHourFormat : byte
    {
        Format_24h = 0,
        Format_12h = 1
    }
    public enum e_TempUnit : byte
    {
        Celsius = 0,
        Fahrenheit = 1
    }
    /// <summary>
    /// Valore enumerativo che decodifica il bit di abilitazione
    /// del parametro dei setpoint (WarmCoolMode) per i prodotti della Galrelia
    /// </summary>
    public enum e_DTDFunctioning : byte
    {
        /// <summary>
        /// NON E' POSSIBILE VALUTARE LA REGOLA DI CONTROLLO
        /// </summary>
        invalido = 0,
        /// <summary>
        /// NON E' POSSIBILE VALUTARE LA REGOLA DI CONTROLLO
        /// </summary>
        test = 1,
        /// <summary>
        /// Il termostato non e' in regolazione (spegnimento totale caldaia)
        /// </summary>
        off = 2,
        /// <summary>
        /// Il termostato è in regolazione antigelo (riduzione)
        /// </summary>
        antigelo = 3,
        /// <summary>
        /// Il termostato è in regolazione comfort
        /// </summary>
        comfort = 4,
        /// <summary>
        /// Il termostato è in regolazione riduzione
        /// </summary>
        riduzione = 5,
        /// <summary>
        /// Il termostato è in modo manuale permanente
        /// </summary>
        manuale_fisso = 6,
        /// <summary>
        /// Il termostato è in modo manuale temporaneo
        /// </summary>
        manuale_temporaneo = 7,
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte del parametro DTDFunctuoning per i prodotti della Galrelia
    /// </summary>
    public enum e_ThermostatFunctioning : byte
    {
        FunctioningManual = 0,
        FunctioningSchedule = 1
    }
 
    /// <summary>
    /// The values here are different from e_DTDFunctioning's manuale_fisso (6) and
    /// manuale_temporaneo (7); do not mix them up.
    /// </summary>
    public enum e_ThermostatManualMode : byte
    {

        ManualTemporary = 0,
        ManualPermanent = 1
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte del parametro DTDPreferences per i prodotti della Galrelia
    /// </summary>
    [Flags]
    public enum e_DTDPreferences
    {
        WeekDay0 = 0x01,
        WeekDay1 = 0x02,
        WeekDay2 = 0x04,
        TempUnitFarhenheit3 = 8,
        TimeFormatUsa4 = 16,//12hours 
        ModeManualPermanent5 = 32,
    }
    /// <summary>
    /// The relay bits take up the high nibble (0x1000-0x8000); the low bits are 0x0001, 0x0002,
    /// 0x0080 and 0x0100. The values do not line up with e_DTDPreferences, so do not swap one mask
    /// for the other.
    /// </summary>
    public enum e_ThermostatMask : ushort
    {
        RemoteRele1ToOn = 0x01000,
        RemoteRele2ToOn = 0x02000,
        RemoteRele1ToConnect = 0x04000,
        RemoteRele2ToConnect = 0x08000,
        FunctioningToScheduled = 0x0001,
        ManualModeToPermanent = 0x0002,
        TempUnitToFahrenheit = 0x0080,
        TimeFormatTo12h = 0x0100
    }
    /// <summary>
    /// Monday is 0, unlike System.DayOfWeek, where Sunday is 0; a direct cast gives the wrong day.
    /// </summary>
    public enum e_DayOfWeek : byte
    {
        Monday = 0,
        Tuesday = 1,
        Wednesday = 2,
        Thursday = 3,
        Friday = 4,
        Saturday = 5,
        Sunday = 6,
    }
    /// <summary>
    /// Valore enumerativo che decodifica il contenuto del
    /// byte di parametri di ora cronotermostato per i prodotti della Galrelia
    /// </summary>
    public enum e_TimeSlot : byte
    {
        /// <summary>
        /// Valore analogo a ORA_00_00_00
        /// </summary>
        HOUR_1stQUARTER = 0,
        /// <summary>
        /// Valore analogo a ORA_00_15_00
        /// </summary>
        HOUR_2ndQUARTER = 1,
        /// <summary>
        /// Valore analogo a ORA_00_30_00
        /// </summary>
        HOUR_3rdQUARTER = 2,
        /// <summary>
        /// Valore analogo a ORA_00_45_00
        /// </summary>
        HOUR_4thQUARTER = 3,
        /// <summary>
        /// Valore di riferimnto
        /// </summary>
        HOUR_SLOTS_MAX =4

    }
    public enum e_OnlineCloudStatus : byte
    {
        Offline = 0,
        Online = 1,
    }
    /// <summary>
    /// USO INTERNO 
    /// Codici di Result
    /// Valori di e_Result
    /// </summary>
    public enum e_Result : byte
    {
        None=0,
        Ok = 1,
        Deleted = 2,
        Error = 3,
        Generic = 255
    }
    /// <summary>
    /// Bit flags: Alexa and Google together make 0b11.
    /// </summary>
    public enum e_UserIntegrations : byte { Empty = 0b0, Alexa = 0b1, Google = 0b10, Ifttt = 0b100 };
    /// <summary>
    /// Each member is the index of a byte within the user settings; UserIntegrations is at index 0.
    /// </summary>
    public enum e_UserSettingByteIndexes { UserIntegrations }
    public enum e_DevId : byte
    {
        [EnumMember(Value = "0")]
        Tbd0 = 0,
        [EnumMember(Value = "1")]
        GG0315_CONTROLLER = 1,
        [EnumMember(Value = "2")]
        DTD_THERMO = 2,
        [EnumMember(Value = "3")]
        GIW01MR_CHRONO = 3,
        [EnumMember(Value = "4")]
        GS001M_SWITCH = 4,
        [EnumMember(Value = "5")]
        GS001M_RELE = 5,
        [EnumMember(Value = "6")]
        GDMBX1R = 6,
        [EnumMember(Value = "7")]
        GasAnalyzer = 7
    }
    public enum e_UserType
    {
        ANALYZER = 0,
        IOT = 3
    }
    /// <summary>
    /// Bit flags: accepting both privacy and marketing gives 3.
    /// </summary>
    public enum e_Acceptance
    {
        None = 0,
        Privacy = 1 << 0,
        Marketing = 1<<1,
        ThermoTermsAndConditions = 4,
        Thermo4568911 = 8
    }
}
