// Stand-in for the server's NoSQL database configuration tool, run by path from the NoSqlDatabase
// folder of the program.
//   ping <connection string>  connects to the database: exit code 0 when it answers, -100 when
//       no server can be reached, -101 when the server refuses the credentials.
// Configuring the database server itself is the host's work and is not done here.
using System;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;

namespace NoSqlDatabaseConfig
{
    internal static class Program
    {
        private const int HostInaccessibleExitCode = -100;
        private const int DatabaseInaccessibleExitCode = -101;

        private static int Main(string[] args)
        {
            if (args.FirstOrDefault() != "ping" || args.Length < 2)
            {
                Console.Error.WriteLine("Usage: ping <connection string>");
                return 1;
            }
            try
            {
                // The connection string arrives split at its spaces, so its parts are joined again.
                var client = new MongoClient(string.Join(" ", args.Skip(1)));
                client.GetDatabase("admin").RunCommand<BsonDocument>(new BsonDocument("ping", 1));
                return 0;
            }
            catch (MongoAuthenticationException e)
            {
                Console.Error.WriteLine(e.Message);
                return DatabaseInaccessibleExitCode;
            }
            catch (TimeoutException e)
            {
                Console.Error.WriteLine(e.Message);
                return HostInaccessibleExitCode;
            }
            catch (MongoConfigurationException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
