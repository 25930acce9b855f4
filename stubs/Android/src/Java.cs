// Stand-in for the Java runtime types the Android stand-in and ZALRAVEL.Droid use.
namespace Java.Lang
{
    /// <summary>Base of every Android object.</summary>
    public class Object
    {
    }

    /// <summary>A Java string, as tasks hand back their results.</summary>
    public sealed class String : Object
    {
        private readonly string _value;

        public String(string value)
        {
            _value = value;
        }

        public override string ToString() => _value;
    }
}

namespace Java.Util
{
    /// <summary>A 128-bit UUID; ToString gives the canonical lower-case 36-character form, as Java does.</summary>
    public sealed class UUID : Java.Lang.Object
    {
        private readonly System.Guid _value;

        private UUID(System.Guid value)
        {
            _value = value;
        }

        public static UUID FromString(string name) => new UUID(System.Guid.Parse(name));

        public override string ToString() => _value.ToString("D");
    }
}
