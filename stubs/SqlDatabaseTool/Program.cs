// Stand-in for the server's SQL database configuration tool, run by path from the SqlDatabase
// folder of the program.
//   ping <connection string> [--cert-path <file>]  connects to the database: exit code 0 when it
//       answers, -100 when the host cannot be reached, -101 when the database refuses.
//   apply  reads the saved settings of the SQL database service and exits 0.
// Configuring the database server itself is the host's work and is not done here.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NationalInstruments.Skyline.MessageBus;
using Npgsql;

namespace NationalInstruments.PostgresConfig
{
    internal static class Program
    {
        private const int HostInaccessibleExitCode = -100;
        private const int DatabaseInaccessibleExitCode = -101;
        private const string CertificatePathSwitch = "--cert-path";

        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "ping":
                    return Ping(args.Skip(1).ToArray());
                case "apply":
                    return Apply();
                default:
                    Console.Error.WriteLine("Usage: ping <connection string> [--cert-path <file>] | apply");
                    return 1;
            }
        }

        /// <summary>
        /// The connection string is the first argument; the certificate path follows its switch.
        /// </summary>
        private static int Ping(string[] args)
        {
            var switchIndex = Array.IndexOf(args, CertificatePathSwitch);
            var connectionString = args.FirstOrDefault();
            var certificatePath = switchIndex < 0 ? null : args.ElementAtOrDefault(switchIndex + 1)?.Trim('"');
            try
            {
                using (var connection = new NpgsqlConnection(connectionString))
                {
                    if (certificatePath != null)
                    {
                        var authority = new X509Certificate2(certificatePath);
                        connection.UserCertificateValidationCallback = (sender, certificate, chain, errors) =>
                        {
                            using (var serverChain = new X509Chain())
                            {
                                serverChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                serverChain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                                serverChain.ChainPolicy.ExtraStore.Add(authority);
                                return serverChain.Build(new X509Certificate2(certificate))
                                    && serverChain.ChainElements.Cast<X509ChainElement>().Any(element => element.Certificate.Thumbprint == authority.Thumbprint);
                            }
                        };
                    }
                    connection.Open();
                }
                return 0;
            }
            catch (PostgresException e)
            {
                Console.Error.WriteLine(e.Message);
                return DatabaseInaccessibleExitCode;
            }
            catch (NpgsqlException e) when (e.InnerException is SocketException || e.InnerException is IOException || e.InnerException is TimeoutException)
            {
                Console.Error.WriteLine(e.Message);
                return HostInaccessibleExitCode;
            }
            catch (Exception e) when (e is ArgumentException || e is NpgsqlException)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        private static int Apply()
        {
            var path = Path.Combine(SkylinePathConstants.BaseConfigurationDirectory, "SqlDatabase.json");
            var keys = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            Console.WriteLine(keys.ToString(Formatting.None));
            return 0;
        }
    }
}
