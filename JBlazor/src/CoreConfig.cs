using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using YamlDotNet.Serialization;

namespace JBlazor
{
    /// <summary>
    /// Soubor nastavení programu - jaké porty má používat a zda má být spuštěn jako služba Widnows. Tento soubor je možné číst z YAML konfiguračního souboru.
    /// </summary>
    public class CoreConfig
    {
        /// <summary>
        /// Port pro klasické HTTP připojení.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Port pro HTTPS připojení (SSL certifikát).
        /// </summary>
        public int PortSsl{ get; set; }
        /// <summary>
        /// Je vyžadováno SSL?
        /// </summary>
        public bool IsSsl { get; set; }
        /// <summary>
        /// Je program spuštěn jako služba Windows?
        /// </summary>
        public bool IsWinService { get; set; }
        /// <summary>
        /// Uložiště SSL certifikátu. Může to být celá cesta k souboru nebo jen jméno souboru umístěného v konfiguračním adresáři aplikace.
        /// </summary>
        public string CertFile { get; set; }
        /// <summary>
        /// Heslo k SSL certifikátu.
        /// </summary>
        public string CertPass { get; set; }

        /// <summary>
        /// Create empty CoreConfig instance.
        /// </summary>
        public CoreConfig()
        {
            // Defaults used when no YAML file is read: plain HTTP on port 80, HTTPS listener off,
            // no Windows service, no certificate.
            Port = 80;
            PortSsl = 443;
            IsSsl = false;
            IsWinService = false;
            CertFile = "";
            CertPass = "";
        }

        /// <summary>
        /// Load configuration from YAML file.
        /// </summary>
        /// <param name="filePath">YAML configuration file name.</param>
        /// <returns>Return configuration instance.</returns>
        public static CoreConfig FromFile(string filePath)
        {
            // The deserializer is built with no naming convention, so YAML keys must match the
            // property names exactly, for example "PortSsl" or "CertFile".
            var deserializer = new DeserializerBuilder()                
                .Build();
            CoreConfig config;
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing. A missing file throws FileNotFoundException from FileMode.Open.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(fs))
            {
                // Keys absent from the YAML keep the constructor defaults. An empty document may
                // yield null rather than a default instance.
                config = deserializer.Deserialize<CoreConfig>(r);
            }
            return config;
        }

        /// <summary>
        /// Save core configuration to YAML file.
        /// </summary>
        /// <param name="filePath">Configuration yaml file name.</param>
        public void ToFile(string filePath)            
        {
            var serializer = new SerializerBuilder()
                .Build();
            // The whole YAML text is built in memory first, so File.WriteAllText replaces the
            // target file in a single write.
            var stringWriter = new StringWriter();
            serializer.Serialize(stringWriter, this);
            File.WriteAllText(filePath, stringWriter.ToString());
        }

        /// <summary>
        /// Create host bulder for Hosting server.
        /// </summary>
        /// <typeparam name="TStartup">The type defining application startup.</typeparam>
        /// <returns></returns>
        public IHostBuilder CreateHostBuilder<TStartup>() where TStartup : class
        {
            //Application folder
            var folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Compared by exact string equality, so the variable must read "Development" with that
            // capitalisation.
            var isDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == Environments.Development;
            //Create base builder host
            var hostBuilder = Host.CreateDefaultBuilder();
            // Content root folder only on no Development environment
            if (!isDevelopment)
            {
                // Outside Development the content root is the executable's folder rather than the
                // working directory, which matters when the process is started as a service.
                hostBuilder.UseContentRoot(folder);
            }
            //When is WinServer - add it hosting.
            if (IsWinService)
            {
                // Only sets up service lifetime; the same binary can still run from a console when
                // IsWinService is false.
                hostBuilder.UseWindowsService();
            }
            if(IsSsl)
            {
                string cestaCert;
                // A relative CertFile is resolved against the executable's folder, for example
                // "cert.pfx" becomes "<exe folder>/cert.pfx".
                if (Path.IsPathRooted(CertFile))
                {
                    cestaCert = CertFile;
                }
                else
                {
                    cestaCert = Path.Combine(folder, CertFile);
                }
                //Add ssl to listenning
                hostBuilder.ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                    .ConfigureKestrel(options =>
                    {
                        // With SSL enabled, plain HTTP still listens on Port alongside the HTTPS
                        // port; both listen on all interfaces.
                        options.ListenAnyIP(Port);
                        options.ListenAnyIP(PortSsl, listenOptions =>
                        {
                            // The certificate is loaded when Kestrel binds, so a wrong path or
                            // password fails at host start, not while the builder is created.
                            listenOptions.UseHttps(cestaCert, CertPass);
                        });
                    })
                    .UseStartup<TStartup>();
                    });
            }
            else
            {
                //Only on port mode
                hostBuilder.ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                    .ConfigureKestrel(options =>
                    {
                        // Without SSL only the HTTP port is bound and PortSsl and the certificate
                        // settings are ignored.
                        options.ListenAnyIP(Port);
                    })
                    .UseStartup<TStartup>();
                });
            }
            //Vrátit konfiguraci
            return hostBuilder;
        }
    }
}
