/*
 * Flags naming services to restart, and a scheduler that queues restarts and registers callbacks
 * to run after services stop.
 */
using System;
using System.Threading.Tasks;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    [Flags]
    public enum RestartRequests
    {
        None = 0,
        WebServer = 1 << 0,
        ServiceManager = 1 << 1,
        RabbitMQ = 1 << 2,

        /// <summary>
        /// All is 7, the union of all three service bits.
        /// </summary>
        All = WebServer | ServiceManager | RabbitMQ
    }
    public interface IRestartScheduler
    {
        void ScheduleAllServiceRestart();
        void ScheduleServiceRestarts(RestartRequests requests);
        void ScheduleSkylineServiceRestart(string serviceName);
        void RegisterAfterStoppedCallback(Func<Task> callbackAsync);
    }
}
