// Stand-in for MvvmCross logging: the log provider is only injected into the view models, never called.
namespace MvvmCross.Logging
{
    public interface IMvxLogProvider
    {
    }

    public class MvxLogProvider : IMvxLogProvider
    {
    }
}
