/*
 * Names the database kind, NoSql or Sql; zero is NotSet.
 */
namespace NationalInstruments.Skyline.ServerConfigurator.Models
{
    public enum DatabaseType
    {
        NotSet = 0,
        NoSql,
        Sql
    }
}
