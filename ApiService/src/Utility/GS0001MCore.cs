/*
 * Declares a class with no state and only an empty parameterless constructor.
 */
namespace ApiService.Utility
{
    public class GS0001MCore
    {
        public GS0001MCore() { }

    }
}
