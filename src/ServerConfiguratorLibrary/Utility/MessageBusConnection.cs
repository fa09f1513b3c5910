using System;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.ServerConfiguratorLibrary.Interfaces;

namespace NationalInstruments.Skyline.ServerConfiguratorLibrary.Utility
{
    /// <summary>
    /// The message bus connection shared by every component; a lost connection is made again by
    /// the next connect.
    /// </summary>
    public sealed class MessageBusConnection : IMessageBusConnection, IDisposable
    {
        private const int DefaultConnectTimeout = 10000;
        private MessageBusClient _client;

        /// <inheritdoc/>
        public bool IsConnected => _client?.IsConnected == true;

        /// <inheritdoc/>
        public Task ConnectAsync(CancellationToken token) => ConnectAsync(DefaultConnectTimeout, token);

        /// <inheritdoc/>
        public Task ConnectAsync(int timeoutMilliseconds, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsConnected)
            {
                Disconnect();
                var client = new MessageBusClient();
                client.Connect();
                _client = client;
            }
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public void Disconnect()
        {
            _client?.Dispose();
            _client = null;
        }

        /// <inheritdoc/>
        public Task<TResponse> PublishSynchronousMessageAsync<TRequest, TResponse>(TRequest request, Func<Message, TResponse> responseConverter, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (!IsConnected)
            {
                throw new SkylineException("Not connected to the message bus.");
            }
            return Task.FromResult(responseConverter(_client.Request(request)));
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            Disconnect();
        }
    }
}
