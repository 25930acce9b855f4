// Files in other namespaces name the keys as Prefs.X next to `using ZALRAVEL.Functions`.
global using Prefs = ZALRAVEL.Functions.Prefs;

/// <summary>
/// Preference keys: IPrefService stores each value under typeof(T).Name, so each class names one setting.
/// </summary>
namespace ZALRAVEL.Functions.Prefs
{
    public class APP_LANGUAGE_OVERRIDE { }
    public class APP_MEASURE_TEMP_UNIT { }
    public class APP_LOGGING_MODE { }
    public class APP_TUTORIAL_LOGIN { }
    public class APP_TUTORIAL_DETAIL { }
    public class APP_TUTORIAL_THERMO { }
    public class APP_TUTORIAL_SCHEDULE { }
    public class APP_TUTORIAL_DAILY { }
    public class DASH_HOME_PREF { }
    public class API_LOGIN_EMAIL { }
    public class API_LOGIN_TOKEN_ID { }
    public class API_LOGIN_TOKEN_REF { }
    public class API_LOGIN_TOKEN_I { }
}
