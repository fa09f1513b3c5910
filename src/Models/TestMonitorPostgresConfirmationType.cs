/*
 * Internal two-value enum; zero is None, the other is UseServerPostgresConfig.
 */
namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    internal enum TestMonitorPostgresConfirmationType
    {
        None = 0,
        UseServerPostgresConfig
    }
}
