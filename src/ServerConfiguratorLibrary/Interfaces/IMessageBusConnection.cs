using System;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces
{
    /// <summary>
    /// A connection to the message bus, shared by the components that talk to the services.
    /// </summary>
    public interface IMessageBusConnection
    {
        bool IsConnected { get; }

        /// <summary>
        /// Returns at once when already connected; throws <see cref="SkylineException"/> when the
        /// bus cannot be reached.
        /// </summary>
        Task ConnectAsync(CancellationToken token);
        Task ConnectAsync(int timeoutMilliseconds, CancellationToken token);
        void Disconnect();
        /// <summary>
        /// Sends the request and waits for the reply, which the converter turns into the response.
        /// </summary>
        Task<TResponse> PublishSynchronousMessageAsync<TRequest, TResponse>(TRequest request, Func<Message, TResponse> responseConverter, CancellationToken token);
    }
}
