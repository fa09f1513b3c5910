/*
 * Windows service states, account types, combinable control modes, and a disposable service
 * wrapper that reports its Status, raises StatusChanged, can be refreshed on demand and is
 * controlled asynchronously with the combined modes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    public enum WindowsServiceStatus
    {
        Unknown = 0,
        Stopped,
        Stopping,
        Starting,
        Running,
        Disabled
    }
    public enum UserAccountType
    {
        NotSet = 0,
        System,
        NetworkService,
        LocalService,
        SpecificUserAccount
    }
    [Flags]
    public enum ServiceControlModes
    {
        None = 0,
        Stop = 1 << 0,
        Terminate = 1 << 1,
        Start = 1 << 2,

        TerminateThenStart = Terminate | Start,
        /// <summary>
        /// Equals 7: Stop 1 plus Terminate 2 plus Start 4, all three bits.
        /// </summary>
        StopOrTerminateThenStart = Stop | Terminate | Start,
        StopThenStart = Stop | Start,
        StopOrTerminate = Stop | Terminate
    }
    public interface IWindowsService : IDisposable
    {
        string DisplayName { get; }
        string Name { get; }
        WindowsServiceStatus Status { get; }

        event EventHandler StatusChanged;

        Task ControlAsync(ServiceControlModes modes, CancellationToken token);
        void RefreshState();
    }
}
