using JBlazor;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ralrorex
{
    public class Program
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static void Main(string[] args)
        {
            // The executable's folder's parent is the app root, as Startup computes it.
            string pathApp = Directory.GetParent(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName).FullName;
            string configFolder = Path.Combine(pathApp, "config");
            Directory.CreateDirectory(configFolder);

            // Startup reads NlogConfig.cfg without creating it, so the defaults are written here.
            NlogConfig nlogConfig = LoadOrCreate(Path.Combine(configFolder, "NlogConfig.cfg"), NlogConfig.FromFile, (config, path) => config.ToFile(path));
            nlogConfig.ConfigureNLog();
            CoreConfig coreConfig = LoadOrCreate(Path.Combine(configFolder, "CoreConfig.cfg"), CoreConfig.FromFile, (config, path) => config.ToFile(path));

            // Build runs Startup.ConfigureServices (DbManager creates the application tables);
            // Startup.Configure, which seeds the Identity users, runs only when the host starts.
            IHost host = coreConfig.CreateHostBuilder<Startup>().Build();
            CreateIdentityTables(host);
            host.Run();
        }

        /// <summary>
        /// Loads a YAML config file, or writes the defaults to it when it is absent.
        /// </summary>
        private static T LoadOrCreate<T>(string filePath, Func<string, T> fromFile, Action<T, string> toFile) where T : new()
        {
            if (File.Exists(filePath))
            {
                return fromFile(filePath);
            }
            T config = new T();
            toFile(config, filePath);
            Console.WriteLine("Default " + Path.GetFileName(filePath) + " file created...");
            Console.WriteLine("Path=" + filePath);
            return config;
        }

        /// <summary>
        /// The database file already holds the application tables, so EnsureCreated would do
        /// nothing; the Identity tables are created explicitly while AspNetUsers is absent.
        /// </summary>
        private static void CreateIdentityTables(IHost host)
        {
            using (IServiceScope scope = host.Services.CreateScope())
            {
                IdentitySqlContext identityContext = scope.ServiceProvider.GetRequiredService<IdentitySqlContext>();
                string tableName = "AspNetUsers";
                int count = identityContext.Database.SqlQuery<int>($"SELECT COUNT(*) AS \"Value\" FROM sqlite_master WHERE type = 'table' AND name = {tableName}").AsEnumerable().First();
                if (count == 0)
                {
                    identityContext.Database.GetService<IRelationalDatabaseCreator>().CreateTables();
                    logger.Info("Identity tables created.");
                }
            }
        }
    }
}
