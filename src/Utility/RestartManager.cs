using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Interfaces;
using NationalInstruments.Skyline.ServerConfigurator.Models;
using NationalInstruments.Skyline.ServerConfigurator.Properties;

namespace NationalInstruments.Skyline.ServerConfigurator.Utility
{
	/// <inheritdoc/>
	/// <summary>
	/// Orchestrates scheduling SystemLink services restart after successful apply.
	/// </summary>
	public sealed class RestartManager : IRestartScheduler
	{
		/// <summary>
		/// Restart requests are flags combined with OR, so scheduling the same service twice has no
		/// further effect. This field is read and written without the lock.
		/// </summary>
		private RestartRequests _pendingRestarts;
		private readonly IRabbitMQComponentViewModel _rabbit;
		private readonly IServiceManagerComponentViewModel _serviceManager;
		private readonly IWebServerComponentViewModel _webServer;
		private readonly IApplicationNotifier _notifier;
		private List<Func<Task>> _afterStopCallbacks;
		/// <summary>
		/// The lock guards only the callback list, which can be replaced while restarts run.
		/// </summary>
		private readonly object _lock;
		
		public RestartManager(IRabbitMQComponentViewModel rabbit, IServiceManagerComponentViewModel serviceManager, IWebServerComponentViewModel webServer, IApplicationNotifier notifier)
		{
			_rabbit = rabbit;
			_serviceManager = serviceManager;
			_webServer = webServer;
			_notifier = notifier;
			_afterStopCallbacks = new List<Func<Task>>();
			_lock = new object();
		}

	    /// <inheritdoc/>
		/// <summary>
		/// Restarts services that are marked as requested for restart.
		/// After all services are stopped, <see cref="_afterStopCallbacks"/> will be executed.
		/// If an exception is thrown in whatever callback, callback restart execution will break and given exception will be thrown.
		/// </summary>
		public Task PerformScheduledRestartsAsync() => _pendingRestarts != RestartRequests.None ? RestartRequestedServicesAsync(_pendingRestarts) : Task.CompletedTask;

		/// <inheritdoc/>
		public void ResetScheduledRestarts()
		{
			_pendingRestarts = RestartRequests.None;
			lock (_lock)
			{
				_afterStopCallbacks.Clear();
			}
		}

		/// <inheritdoc/>
		public void ScheduleAllServiceRestart() => ScheduleServiceRestarts(RestartRequests.All);

		/// <inheritdoc/>
		public void ScheduleServiceRestarts(RestartRequests requests)
		{
			// Requests accumulate until ResetScheduledRestarts. Running the restarts does not
			// clear them.
			_pendingRestarts |= requests;
		}

		/// <inheritdoc/>
		public void ScheduleSkylineServiceRestart(string serviceName) => ScheduleServiceRestarts(RestartRequests.ServiceManager);
		
		/// <inheritdoc/>
		public void RegisterAfterStoppedCallback(Func<Task> callbackAsync)
		{
			lock (_lock)
			{
				_afterStopCallbacks.Add(callbackAsync);
			}
		}

		private async Task RestartRequestedServicesAsync(RestartRequests requests)
		{
			// The web server is only stopped or started when it is installed, even if its restart
			// was requested.
			bool restartingWebServer = _webServer.IsInstalled && requests.HasFlag(RestartRequests.WebServer);
			var stopWebServerTask = restartingWebServer
				? _webServer.ControlAsync(ServiceControlModes.StopOrTerminate, CancellationToken.None)
				: Task.CompletedTask;
			var restartingServiceManager = requests.HasFlag(RestartRequests.ServiceManager);
			var stopServiceManagerTask = restartingServiceManager ?
				_serviceManager.ControlAsync(ServiceControlModes.StopOrTerminate, false, CancellationToken.None) : 
				Task.CompletedTask;

			// The web server and service manager stop in parallel. RabbitMQ is stopped only after
			// both have finished.
			await Task.WhenAll(stopServiceManagerTask, stopWebServerTask).ConfigureAwait(true);

			// RabbitMQ restart takes the longest, so we save it for last. If we restart first, we can potentially save
			// our users a minute or more of waiting if they have custom consumers that need to shut down first.
			bool restartingRabbit = requests.HasFlag(RestartRequests.RabbitMQ);
			if (restartingRabbit)
			{
				await _rabbit.ControlAsync(ServiceControlModes.StopOrTerminate, CancellationToken.None).ConfigureAwait(true);
			}

			// Save off any exceptions to throw later, so that we can make sure to stop RabbitMQ and any service that
			// calls our callbacks is stopped before our callbacks run.
			var exceptionDispatchInfo = await ExecuteAfterStopCallbacksAsync().ConfigureAwait(true);
			// A callback failure is held until after the services are started again, so a failing
			// callback never leaves services stopped.
			if (restartingRabbit)
			{
				try
				{
					await _rabbit.ControlAsync(ServiceControlModes.Start, CancellationToken.None).ConfigureAwait(true);
				}
				catch (TimeoutException)
				{
					// This generally happens on RabbitMQ upgrades, so we won't complain much. If anything else fails,
					// the start/preconfig code will catch the problem anyway.
					await StartServicesAsync().ConfigureAwait(true);
					// After a RabbitMQ start timeout the other services are still started before
					// the TimeoutException is rethrown. A saved callback exception is thrown in
					// its place, so the failed callback is not lost.
					exceptionDispatchInfo?.Throw();
					throw;
				}
			}
			await StartServicesAsync().ConfigureAwait(true);

			exceptionDispatchInfo?.Throw();

			Task StartServicesAsync()
			{
				var startWebServerTask = restartingWebServer
					? _webServer.ControlAsync(ServiceControlModes.Start, CancellationToken.None)
					: Task.CompletedTask;

				var startServiceManagerTask = restartingServiceManager ?
					_serviceManager.ControlAsync(ServiceControlModes.Start, false, CancellationToken.None) :
					Task.CompletedTask;

				return Task.WhenAll(startServiceManagerTask, startWebServerTask);
			}
		}

		private async Task<ExceptionDispatchInfo> ExecuteAfterStopCallbacksAsync()
		{
			List<Func<Task>> callbacks = null;

			lock (_lock)
			{
				if (_afterStopCallbacks.Any())
				{
					// The list is swapped out under the lock, so callbacks registered while these
					// run wait for the next restart and each callback runs at most once.
					callbacks = _afterStopCallbacks;

					_afterStopCallbacks = new List<Func<Task>>();
				}
			}

			if (callbacks != null)
			{
				using (_notifier.BeginBusySession(LocalizedStrings.ApplyBusyText))
				{
					// Callbacks run one after another in registration order. The first failure
					// stops the rest, and the callbacks that were skipped are discarded.
					foreach (var callback in callbacks)
					{
						try
						{
							await callback().ConfigureAwait(true);
						}
						catch (Exception e)
						{
							// Save off the exception to be thrown later and stop executing the remaining callbacks.
							return ExceptionDispatchInfo.Capture(e);
						}
					}
				}
			}

			return null;
		}
	}
}
