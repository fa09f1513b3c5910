/*
 * Flags choosing the parts of a system report; Default is 7, all three.
 */
using System;

namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    [Flags]
    public enum SystemReportContents
    {
        None = 0,
        Logs = 1 << 0,
        ServiceStatus = 1 << 1,
        SystemInformation = 1 << 2,

        Default = Logs | ServiceStatus | SystemInformation
    }
}
