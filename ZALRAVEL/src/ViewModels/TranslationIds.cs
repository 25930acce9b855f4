/*
 * Maps each page's texts to numeric translation ids, one group per page, either as an enum or as a
 * static class of int constants. Every value is written out, and many groups reuse the same id;
 * 4228, for example, appears in five groups. Editing the text behind a shared id changes it on
 * every page that uses that id. The same id carries different names in different groups, so trace
 * a page's text by its number, not by its name.
 */
namespace ZALRAVEL.ViewModels
{
    /// <summary>
    /// Translation ids of the account pages (LanguageManager.Instance[(int)id]).
    /// </summary>
    public enum TranslateId
    {
        /// <summary>
        /// Every member has an explicit value, so reordering members leaves the ids unchanged. A
        /// member added without a value would take the previous value plus one: one placed after
        /// MESSAGE_ACCOUNT_UPDATED would get 4295, which L1 already uses for
        /// Setting_Edit_Device_Title.
        /// </summary>
        LOGIN = 4246,
        EMAIL = 4241,
        PASSWORD = 4242,
        /// <summary>
        /// 4228 also backs L1.Title_Attention, LanguageMapping.ALERT_ERROR_TITLE,
        /// IDs.ID_4228_SHARED and e_Lang.AB_NPSON_USER, so its text has to fit all of those places.
        /// </summary>
        INFORMATION = 4228,
        /// <summary>
        /// Same entry as LangConstants.MULTIPLE_SETTING_ERROR.
        /// </summary>
        VALIDATION_FIELD_ERROR = 4244,
        /// <summary>
        /// 4217 is also Button_Ok in L1, ALERT_OK_BUTTON in LanguageMapping and COMMON_OK_BUTTON in
        /// LangConstants, and it is e_Lang.GENERIC_CONFIRM_CANCEL.
        /// </summary>
        BUTTON_CONTINUE = 4217,
        /// <summary>
        /// 4002 is shared with L1.Login_Message_Email, LanguageMapping.ALERT_MISSING_MAIL and
        /// IDs.ID_4002_SHARED.
        /// </summary>
        ERROR_REGISTRAZIONE_EMAIL_INVALIDA = 4002,
        ERROR_LOGIN_PASSWORD_NON_VALIDA = 4003,
        ERROR_LOGIN = 4290,
        NOTIFY_EMAIL = 4291,
        MCD_MARKETING = 4292,
        HOME_CLIMATE_POLITICA_PRIVACY_2 = 4266,
        LOGIN_PRIVACY_POLICY = 4293,
        LOGIN_PRIVACY_1 = 4265,
        HOME_UTENTE = 4258,
        LOGIN_PRIVACY_POLICY_2 = 4263,
        LOGIN_PRIVACY_POLITICA_PRIVACY_2 = 4160,
        LOGIN_PRIVACY_POLITICA_PRIVACY_3 = 4161,
        LOGIN_PRIVACY_POLITICA_PRIVACY_2_BIS = 4264,
        MESSAGE_ACCOUNT_UPDATED = 4294
    }

    /// <summary>
    /// Translation ids of the relay settings page.
    /// </summary>
    public enum L1
    {
        /// <summary>
        /// 4295 is also LangConstants.NEW_DEV_RELE_NAME.
        /// </summary>
        Setting_Edit_Device_Title = 4295,
        Setting_Device_List_Title = 4296,
        Rele = 4009,
        /// <summary>
        /// From here on, most ids match LanguageMapping entry for entry, so a text changed here
        /// also changes on the thermostat settings page. LanguageMapping adds 4275, 4276, 4280,
        /// 4281, 4231 and 4283, which L1 does not use.
        /// </summary>
        Setting_Time_Format_Title = 4278,
        Setting_First_Week_Day_Title = 4279,
        Setting_Timezone_Title = 4071,
        Setting_Gateway_MAC_Title = 4127,
        Setting_Fw_Wifi_Title = 4282,
        Button_Send_Invitation = 4142,
        Setting_Email_Title = 4144,
        Setting_Email_Pholder = 4143,
        Setting_Popup_Dissociate_Last = 4177,
        Setting_Popup_Dissociate = 4137,
        Button_Dissociate = 4176,
        Switch_Settings_Remove_Device = 4087,
        /// <summary>
        /// LanguageMapping.FIELD_THERMOSET and IDs.ID_4211_SHARED read this same entry.
        /// </summary>
        Setting_Devices_Title = 4211,
        Title_Attention = 4228,
        Login_Message_Email = 4002,
        Button_Ok = 4217,
        Button_Cancel = 4252,
        Setting_Email_Same_User = 4152,
        Period_Popup_Share = 4145,
        Error_Generic = 4004,
        Setting_Invitation = 4148,
        Setting_Share_Already_Shared = 4151,
        Toast_Share_Device_Sent = 4149,
        Setting_Confirm_Dissociate = 4089
    }

    /// <summary>
    /// Translation ids of the thermostat (DTD) settings page.
    /// </summary>
    public enum LanguageMapping
    {
        FIELD_THERMOSET = 4211,
        FIELD_THERMOSET_ALLOWED = 4296,
        FIELD_THERMOSET_FUNCTIONING = 4275,
        FIELD_THERMOSET_MODE = 4276,
        FIELD_THERMOSET_TIME_FORMAT = 4278,
        FIELD_FIRST_DAY_WEEK = 4279,
        FIELD_THERMOSET_LANGUAGE = 4280,
        FIELD_PROFILE_TIMEZONE = 4071,
        FIELD_THERMOSET_MAC_ADDRESS = 4127,
        FIELD_THERMOSET_FW_CPU = 4281,
        FIELD_THERMOSET_FW_WIFI = 4282,
        FIELD_THERMOSET_FW_DEVICE = 4231,
        LABEL_POPUP_GENERIC = 4142,
        LABEL_MAIL_INVITE = 4144,
        FIELD_MAIL_PLACEHOLDER = 4143,
        LABEL_THERMOSET_DELETE1 = 4177,
        LABEL_THERMOSET_DELETE = 4137,
        FIELD_REMOVE2 = 4176,
        FIELD_REMOVE = 4087,
        ALERT_ERROR_TITLE = 4228,
        ALERT_MISSING_MAIL = 4002,
        ALERT_OK_BUTTON = 4217,
        ALERT_CANCEL_BUTTON = 4252,
        ALERT_INVITE_SAME_MAIL = 4152,
        ALERT_SHARE_QUESTION = 4145,
        ALERT_SHARE_QUESTION3 = 4283,
        ALERT_GENERIC_ERROR2 = 4004,
        ALERT_INVITE_USER_NOT_VALID = 4148,
        ALERT_INVITE_USER_ALREADY_ALLOWED = 4151,
        TOAST_INVITE_SUCCESS = 4149,
        ALERT_REMOVE_QUESTION = 4089
    }

    /// <summary>
    /// Translation ids shared by the Beagle settings and device search pages.
    /// </summary>
    public static class IDs
    {
        /// <summary>
        /// Each name carries its own number, so changing a value leaves its name pointing at a
        /// different id. Pages using these constants get the same texts as the enum members above
        /// that hold equal values.
        /// </summary>
        public const int ID_4002_SHARED = 4002;
        public const int ID_4004_SHARED = 4004;
        public const int ID_4017_SHARED = 4017;
        public const int ID_4018_SHARED = 4018;
        public const int ID_4024_SHARED = 4024;
        public const int ID_4087_SHARED = 4087;
        public const int ID_4089_SHARED = 4089;
        public const int ID_4091_SHARED = 4091;
        public const int ID_4112_SHARED = 4112;
        public const int ID_4127_SHARED = 4127;
        public const int ID_4137_SHARED = 4137;
        public const int ID_4142_SHARED = 4142;
        public const int ID_4143_SHARED = 4143;
        public const int ID_4144_SHARED = 4144;
        public const int ID_4145_SHARED = 4145;
        public const int ID_4148_SHARED = 4148;
        public const int ID_4149_SHARED = 4149;
        public const int ID_4151_SHARED = 4151;
        public const int ID_4152_SHARED = 4152;
        public const int ID_4170_SHARED = 4170;
        public const int ID_4176_SHARED = 4176;
        public const int ID_4177_SHARED = 4177;
        public const int ID_4182_SHARED = 4182;
        public const int ID_4183_SHARED = 4183;
        public const int ID_4206_SHARED = 4206;
        public const int ID_4207_SHARED = 4207;
        public const int ID_4211_SHARED = 4211;
        public const int ID_4217_SHARED = 4217;
        public const int ID_4228_SHARED = 4228;
        public const int ID_4231_SHARED = 4231;
        public const int ID_4252_SHARED = 4252;
        public const int ID_4274_SHARED = 4274;
    }

    /// <summary>
    /// Translation ids of the pairing page.
    /// </summary>
    public static class LangConstants
    {
        /// <summary>
        /// As const ints, these reach the lookup without the cast the enums need.
        /// </summary>
        public const int UPDATE_DEV_TITLE = 4020;
        public const int NEW_DEV_TITLE = 4092;
        public const int MULTIPLE_TITLE_ERROR = 4229;
        public const int MULTIPLE_SETTING_ERROR = 4244;
        public const int COMMON_OK_BUTTON = 4217;
        public const int COMMON_NEXT = 4297;
        public const int PAIRING_CONNECTION_ERROR = 4298;
        public const int PAIRING_DIFFERENT_DEVICE_ERROR = 4299;
        public const int SAVE_CHANGES_ERROR = 4300;
        public const int PAIRING_SETUP_ERROR = 4301;
        public const int NEW_DEV_GROUP = 4023;
        public const int NEW_DEV_WIFI = 4302;
        public const int NEW_DEV_WIFI_PASSWORD = 4303;
        /// <summary>
        /// Same timezone entry as L1.Setting_Timezone_Title and
        /// LanguageMapping.FIELD_PROFILE_TIMEZONE.
        /// </summary>
        public const int NEW_DEV_TIMEZONE = 4071;
        public const int NEW_DEV_NAME = 4026;
        public const int NEW_DEV_RELE_ENABLE = 4304;
        /// <summary>
        /// Shares 4295 with L1.Setting_Edit_Device_Title.
        /// </summary>
        public const int NEW_DEV_RELE_NAME = 4295;
        public const int NEW_DEV_RELE_ERROR = 4305;
        public const int NEW_DEV_BUTTON = 4017;
    }

    /// <summary>
    /// Translation ids of the schedule, product choice and gateway pages.
    /// </summary>
    public static class Lang_enUS
    {
        public const int Alert_Unreachable_Message = 4306;
        /// <summary>
        /// Thermostat_Economy and Schedule_EconomyButton share 4054, and the two Comfort constants
        /// share 4055, so the thermostat and schedule pages always show the same words for these.
        /// </summary>
        public const int Thermostat_Economy = 4054;
        public const int Thermostat_Comfort = 4055;
        public const int Schedule_EconomyButton = 4054;
        public const int Schedule_ComfortButton = 4055;
        public const int WiFi_Select_Product = 4307;
        public const int Switch_Select_Product = 4308;
        public const int WiFi_Network_Select = 4309;
        public const int Gateway_Number_Of_Connected_Products = 4310;
        public const int Heater_Product = 4028;
        public const int Gateway_Name = 4312;
    }

    /// <summary>
    /// Translation ids of the session banner and the logout prompt.
    /// </summary>
    public static class e_Lang
    {
        public const int PAIR_TO_DEVICE_ERROR_9 = 4085;
        public const int API_HANDSHAKE_WARNING = 4178;
        /// <summary>
        /// NEW_CONFIRM holds 4252, which L1 calls Button_Cancel, and GENERIC_CONFIRM_CANCEL holds
        /// 4217, which L1 calls Button_Ok.
        /// </summary>
        public const int AB_NPSON_USER = 4228;
        public const int GENERIC_CONFIRM_CANCEL = 4217;
        public const int NEW_CONFIRM = 4252;
    }
}
