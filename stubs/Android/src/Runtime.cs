// Stand-in for Android.Runtime: the binding attributes and resource id hook.
namespace Android.Runtime
{
    /// <summary>Marks a parameter whose int value the binding exposes as an enum.</summary>
    [System.AttributeUsage(System.AttributeTargets.Parameter | System.AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : System.Attribute
    {
    }

    /// <summary>Resource ids are fixed at build time here, so there is nothing to update.</summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
