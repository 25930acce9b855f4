/*
 * Stores and reads simple preference values through Xamarin.Essentials Preferences in a
 * platform-specific shared container, using the name of the type argument T as the key.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ZALRAVEL.Services
{
    public class PrefService : IPrefService
    {
        public static string SHARED_NAME => Device.RuntimePlatform == Device.Android ? "ZALRAVEL" : "TORREVAN19";

        /// <summary>
        /// T only names the key, and the value's runtime type picks the Preferences overload.
        /// Anything other than string, bool or int throws. Types with the same Name share one key.
        /// </summary>
        public void Set<T>(object val)
        {
            switch (val)
            {
                case string s:  Preferences.Set(typeof(T).Name, s,SHARED_NAME); break;
                case bool b:    Preferences.Set(typeof(T).Name, b,SHARED_NAME); break;
                case int i:     Preferences.Set(typeof(T).Name, i,SHARED_NAME); break;
                default: throw new NotImplementedException("Unsupported type " + val.GetType());
            }
        }

        public string Get<T>(string defaultReturnedValue = "", bool allowEmptyValue = true)
        {
            var returnedValue = Preferences.Get(typeof(T).Name, defaultReturnedValue,SHARED_NAME);
            // With allowEmptyValue false, a stored blank such as "  " returns the default instead.
            if (!allowEmptyValue && string.IsNullOrWhiteSpace(returnedValue))
                return defaultReturnedValue;
            else return returnedValue;
        }

        public bool Get<T>(bool defaultReturnedValue) => Preferences.Get(typeof(T).Name,defaultReturnedValue,SHARED_NAME);
        public int Get<T>(int defaultReturnedValue) => Preferences.Get(typeof(T).Name, defaultReturnedValue,SHARED_NAME);
    }
}
