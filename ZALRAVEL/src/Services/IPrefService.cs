/*
 * Preference store whose Get overloads are chosen by the type of the default value passed.
 */
namespace ZALRAVEL.Services
{
    public interface IPrefService
    {
        void Set<T>(object val);
        string Get<T>(string defaultReturnedValue = "", bool allowEmptyValue = true);
        bool Get<T>(bool defaultReturnedValue);
        int Get<T>(int defaultReturnedValue);
    }
}
