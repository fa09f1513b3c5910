/*
 * Selects how a database is reached; NotSet means no choice made.
 */
namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    public enum DatabaseExecutionType
    {
        NotSet = 0,
        Internal,
        ExternalFields,
        ExternalConnectionString
    }
}
