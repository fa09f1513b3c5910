/*
 * Contract for objects that add their part to a SystemReport, taking a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.ServerConfigurator.Models;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    public interface ISystemReportSource
    {
        Task PrepareReportAsync(SystemReport report, CancellationToken token);
    }
}
