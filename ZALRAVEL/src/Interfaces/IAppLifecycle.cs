/*
 * Contract for a component that is initialised with the session service.
 */
using ZALRAVEL.Services;

namespace ZALRAVEL.Interfaces
{
    public interface IAppLifecycle
    {
        void Init(ISessionService session);
    }
}
