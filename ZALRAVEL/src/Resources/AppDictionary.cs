using Xamarin.Forms;

namespace ZALRAVEL.Resources
{
    public static class AppDictionary
    {
        // WARNING: Note that this will also catch `null` responses!
        public static T TryGetResource<T>(string key)
        {
            // A missing key returns default(T); a value of another type makes the cast throw
            // InvalidCastException.
            if (Application.Current.Resources.TryGetValue(key, out var color))
                return (T)color;

            return default;
        }
    }

}
