using System;
using System.IO;
using JBlazor;
using PelveVo.SqlLite;
using Xunit;

namespace Ralrorex.Tests
{
    public class ConfigTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralrorex-config-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void PathConfigCreatesTheAppFoldersUnderTheRoot()
        {
            var paths = new PathConfig(root, Path.Combine(root, "app", "wwwroot"));

            foreach (string folder in new[] { "app", "backup", "config", "data", "data/database", "data/files", "scripts", "update", "log", "app/wwwroot/data/plans" })
            {
                Assert.True(Directory.Exists(Path.Combine(root, folder)), folder);
            }
            Assert.Equal(Path.Combine(root, "data", "files"), paths.FilesFolder);
        }

        [Fact]
        public void ConfigFilesWrittenWithDefaultsReadBackEqual()
        {
            Directory.CreateDirectory(root);
            string sqlitePath = Path.Combine(root, "SqliteConfig.cfg");
            new SqliteConfig().ToFile(sqlitePath);
            Assert.Equal("database.sqlite", SqliteConfig.FromFile(sqlitePath).DbFilePath);

            string corePath = Path.Combine(root, "CoreConfig.cfg");
            new CoreConfig { Port = 8080, IsSsl = true, CertFile = "cert.pfx" }.ToFile(corePath);
            CoreConfig core = CoreConfig.FromFile(corePath);
            Assert.Equal(8080, core.Port);
            Assert.Equal(443, core.PortSsl);
            Assert.True(core.IsSsl);
            Assert.Equal("cert.pfx", core.CertFile);

            string nlogPath = Path.Combine(root, "NlogConfig.cfg");
            new NlogConfig { SmtpServer = "127.0.0.1", InfoMailRecipients = { "ops@example.org" } }.ToFile(nlogPath);
            NlogConfig nlog = NlogConfig.FromFile(nlogPath);
            Assert.Equal("Trace", nlog.LogLevel);
            Assert.Equal("127.0.0.1", nlog.SmtpServer);
            Assert.Equal(new[] { "ops@example.org" }, nlog.InfoMailRecipients);
        }
    }

    /// <summary>
    /// NLog's configuration is global: these tests must not replace it while the other runs.
    /// </summary>
    [Collection("NLog configuration")]
    public class LoggingTests
    {
        /// <summary>
        /// Saving the logging settings applies the configuration again: the day's log keeps its lines.
        /// </summary>
        [Fact]
        public void ApplyingTheLoggingConfigurationAgainKeepsTheDaysLog()
        {
            // ConfigureNLog logs into "log" beside the folder of the running executable.
            string logFolder = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Environment.ProcessPath)).FullName, "log");
            string dated = Path.Combine(logFolder, "log-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string first = "first " + Guid.NewGuid();
            var config = new NlogConfig { ShowInConsole = false };
            config.ConfigureNLog().Info(first);

            config.ConfigureNLog().Info("second");
            NLog.LogManager.Configuration = null;

            Assert.Contains(first, File.ReadAllText(dated));
        }
    }
}
