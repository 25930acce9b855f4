/*
 * SignalR connection contract: a nullable hub state, opening and closing, and a count of queued
 * messages.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;

namespace ZALRAVEL.Services
{
    public interface ISignalRService
    {
        HubConnectionState? State { get; }

        void Open();

        void Close();

        bool IsOpen();

        int EnqueuedMessages { get; }

        Task<int> EnqueuedMessageManager();
    }
}
