/*
 * Sets up an ASP.NET Core server-side Blazor host. The constructor derives the app root folder
 * from the running executable's path and builds the shared PathConfig. ConfigureServices then
 * loads or creates the SQLite settings, resolves the database path, and registers Identity on an
 * EF Core SQLite context. It also stores data protection keys on disk and wires a chain of
 * singleton managers that share one DbManager. Configure builds the request pipeline and, last,
 * seeds default roles and an admin through the service provider.
 */
using Blazorise;
using Blazorise.Bootstrap;
using Blazorise.Icons.FontAwesome;
using JBlazor;
using PelveVo.SqlLite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using Ralrorex.Areas.Identity;
using Ralrorex.Core;
using Ralrorex.Data;
using Ralrorex.HAL;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace Ralrorex
{
    public class Startup
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once in the constructor. It supplies the config and database folders used by
        /// ConfigureServices and is registered as a singleton.
        /// </summary>
        private PathConfig pathConfig;

        /// <summary>
        /// Konfigurace pro sql lite databazi
        /// </summary>
        /// <returns></returns>
        private SqliteConfig SetSqliteConfig()
        {
            // Stays null only if reading the file or building the default fails; the caller treats
            // null as fatal.
            SqliteConfig sqliteConfig = null;
            string configSqlPath = Path.Combine(pathConfig.ConfigFolder, "SqliteConfig.cfg");
            try
            {
                // When the file is missing, a default is written so the next start reads it back,
                // and the in-memory default is used now.
                if (File.Exists(configSqlPath))
                {
                    sqliteConfig = SqliteConfig.FromFile(configSqlPath);
                }
                else
                {
                    sqliteConfig = new SqliteConfig();
                    // If this write throws, sqliteConfig already holds the new default, so the
                    // method still returns a usable object.
                    sqliteConfig.ToFile(configSqlPath);
                    Console.WriteLine("Default SqliteConfig.cfg file created...");
                    Console.WriteLine("Path=" + configSqlPath);
                }
            }
            catch (Exception ex)
            {
                // Errors go to both console and NLog and are not rethrown; the null result signals
                // the failure.
                Console.WriteLine("Error loading SqliteConfig ...");
                Console.WriteLine("Error:");
                Console.WriteLine(ex.Message);
                logger.Error("Cannot load SqliteConfig.cfg -> " + ex.Message);
            }
            return sqliteConfig;
        }

        public Startup(IConfiguration configuration, IWebHostEnvironment environment)
        {
            Configuration = configuration;
            Environment = environment;

            // The executable's folder's parent is the app root; e.g. /opt/ralrorex/bin/Ralrorex
            // gives /opt/ralrorex, from which PathConfig derives the config and database folders.
            string pathApp = Directory.GetParent(Directory.GetParent(Process.GetCurrentProcess().MainModule.FileName).FullName).FullName;
            // PathConfig receives both the app root and the web root.
            pathConfig = new PathConfig(pathApp, environment.WebRootPath);
        }

        public IConfiguration Configuration { get; }
        public IWebHostEnvironment Environment { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // Every later use of sqliteConfig dereferences it, so a null result ends the process
            // here instead.
            SqliteConfig sqliteConfig = SetSqliteConfig();
            if (sqliteConfig == null)
            {
                Process currentProcess = Process.GetCurrentProcess();
                currentProcess.Kill();
            }

            //General Config
            //Cesta k adresari s programem
            string directoryPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            //Dataprotection directory Path DataProtectionKeys
            string pathDataProtectionKeys = Path.Combine(directoryPath, "DataProtectionKeys");
            // Keys live beside the executable, not under the app root the constructor uses.
            if (!Directory.Exists(pathDataProtectionKeys))
            {
                Directory.CreateDirectory(pathDataProtectionKeys);
            }


            services.AddBlazorise(options =>
           {
               // Blazorise text inputs push their value on each key press.
               options.ChangeTextOnKeyPress = true;
           })

            .AddBootstrapProviders()
            .AddFontAwesomeIcons();

            services.AddHttpContextAccessor();

            //nastaveni databaze
            if (!Path.IsPathRooted(sqliteConfig.DbFilePath))
            {
                // A relative path is resolved against the database folder and written back into
                // the config, so the connection string and DbManager both get the absolute path.
                // For example, "data/app.db" with DatabaseFolder "/srv/db" becomes
                // "/srv/db/data/app.db".
                sqliteConfig.DbFilePath = Path.GetFullPath(Path.Combine(pathConfig.DatabaseFolder, sqliteConfig.DbFilePath));
            }
            // The folder is created up front because opening a SQLite file in a missing directory
            // fails.
            if (!Directory.Exists(Path.GetDirectoryName(sqliteConfig.DbFilePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sqliteConfig.DbFilePath));
            }

            //service adding IdentitySqlContext
            services.AddDbContext<IdentitySqlContext>(options =>
                    options.UseSqlite("Data Source =" + sqliteConfig.DbFilePath + ";")
            , ServiceLifetime.Scoped, ServiceLifetime.Scoped);


            // Identity uses the JBlazor user and role types, with EF stores on the same SQLite
            // context.
            services.AddIdentity<JBlazor.IdentityUser, JBlazor.IdentityUserRole>().AddDefaultUI().AddDefaultTokenProviders().AddEntityFrameworkStores<IdentitySqlContext>();

            // Passwords need only three characters and no character classes; new users are not
            // subject to lockout, and emails may repeat.
            services.Configure<Microsoft.AspNetCore.Identity.IdentityOptions>(options =>
            {
                options.Lockout.AllowedForNewUsers = false;
                options.Password.RequireDigit = false;
                options.Password.RequiredLength = 3;
                options.Password.RequiredUniqueChars = 0;
                options.Password.RequireLowercase = false;
                options.Password.RequireNonAlphanumeric = false;
                options.Password.RequireUppercase = false;
                options.User.RequireUniqueEmail = false;
            });



            // On Windows the persisted keys are also encrypted with DPAPI. Elsewhere they are
            // written to the same folder without a key encryptor.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.Debug("Operační systém: Windows");
                services.AddDataProtection()
                    .PersistKeysToFileSystem(new DirectoryInfo(pathDataProtectionKeys))
                      .ProtectKeysWithDpapi(); ;
            }
            else
            {
                logger.Debug("Operační systém: Linux");
                services.AddDataProtection().PersistKeysToFileSystem(new DirectoryInfo(pathDataProtectionKeys));
            }


            //přidání HttpClient, pokud není
            if (!(services.Any(x => x.ServiceType == typeof(HttpClient))))
                services.AddScoped<HttpClient>(s =>
                {
                    // The scoped client takes the app's own base URI from NavigationManager, so
                    // relative request URIs resolve against this server. It is registered only if
                    // no HttpClient registration exists yet.
                    var uriHelper = s.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
                    return new HttpClient
                    {
                        BaseAddress = new Uri(uriHelper.BaseUri)
                    };
                });

            //nacteni nastaveni nlog
            string pathNlogConfigFile = Path.Combine(pathConfig.ConfigFolder,"NlogConfig.cfg");

            // Unlike the SQLite settings, there is no existence check or default file for this
            // config.
            NlogConfig nlogConfig = NlogConfig.FromFile(pathNlogConfigFile);
            services.AddSingleton<NlogConfig>(nlogConfig);


            //Pridani ConfigPath jako singleton 
            services.AddSingleton<PathConfig>(pathConfig);


            //Nastaveni Platformní služby - tato služba je propojkou do hadwaru
            HalManager halManager = new HalManager();

            // This single DbManager instance is shared by every manager built below.
            DbManager dbManager = new DbManager(sqliteConfig.DbFilePath);

            //Přidání UserExtension manageru
            UserExtensionManager userExtensionManager = new UserExtensionManager(dbManager, services);
            // The manager receives the service collection itself, not a built provider.
            services.AddSingleton<UserExtensionManager>(userExtensionManager);



            ClientDeviceManager clientDeviceManager = new ClientDeviceManager(dbManager, userExtensionManager);
            services.AddSingleton<ClientDeviceManager>(clientDeviceManager);

            // The HalManager reaches the container only through ControlPanel.
            ControlPanel controlPanel = new ControlPanel(halManager, dbManager,pathConfig, clientDeviceManager, userExtensionManager);
            services.AddSingleton<ControlPanel>(controlPanel);

            // ClientDeviceManager and ControlPanel need each other, so this link is set only after
            // both are constructed.
            clientDeviceManager.ControlPanel = controlPanel;

            //GuiTextManager
            GuiTextManager guiTextManager = new GuiTextManager(dbManager);
            services.AddSingleton<GuiTextManager>(guiTextManager);

            // Registered by type, so the container constructs this one.
            services.AddSingleton<AutoLoginTokenManager>();

            //Custom services
            services.AddScoped<BrowserResizeService>();



            // In server-side Blazor a scoped service lives per circuit, so each connection gets
            // its own notification state.
            services.AddScoped<JBlazor.NotificationState>();

            // Makes the Identity application cookie scheme the default authentication scheme.
            services.AddAuthentication(IdentityConstants.ApplicationScheme).AddCookie();

            services.AddRazorPages();
            services.AddServerSideBlazor();

            services.AddScoped<AuthenticationStateProvider, RevalidatingIdentityAuthenticationStateProvider<JBlazor.IdentityUser>>();
            // Resolves to the same scoped instance registered above. The cast requires that
            // provider to derive from ServerAuthenticationStateProvider, and it fails at
            // resolution otherwise.
            services.AddScoped<Microsoft.AspNetCore.Components.Authorization.IHostEnvironmentAuthenticationStateProvider>(sp => (Microsoft.AspNetCore.Components.Server.ServerAuthenticationStateProvider)sp.GetRequiredService<AuthenticationStateProvider>());
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IServiceProvider serviceProvider)
        {
            // Takes the client address and scheme from the X-Forwarded-For and X-Forwarded-Proto
            // headers when running behind a proxy. It comes first, so that HSTS and every later
            // step see the client's scheme and address.
            app.UseForwardedHeaders(new ForwardedHeadersOptions
            {
                ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto
            });

            if (env.IsDevelopment())
            {
                // Development shows detailed exception and database error pages.
                app.UseDeveloperExceptionPage();
                app.UseDatabaseErrorPage();
            }
            else
            {
                // Other environments route errors to /Error and send HSTS headers.
                app.UseExceptionHandler("/Error");
                // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                app.UseHsts();
            }

            app.Use(async (context, next) =>
            {
                var requestedHost = context.Request.Path.Value;

                // Contains is ordinal and case-sensitive and matches anywhere in the path. So
                // "/Identity/Account/Login" becomes "/" and is served by the _Host fallback, while
                // "/identity/..." passes unchanged.
                if (requestedHost.Contains("/Identity"))
                {
                    context.Request.Path = "/";
                }

                // Runs before static files and routing, so both see the rewritten path.
                await next();
            });

            // Static files are served before authentication, so they need no login.
            app.UseStaticFiles();

            app.UseRouting();

            // Authentication must precede authorization, and both sit between routing and
            // endpoints.
            app.UseAuthentication();
            app.UseAuthorization();

            //bootstrap
            app.ApplicationServices.UseBootstrapProviders();

            //use font awesome icons
            Blazorise.Icons.FontAwesome.Config.UseFontAwesomeIcons(app.ApplicationServices);

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                endpoints.MapBlazorHub();
                // Any unmatched route falls back to the Blazor host page.
                endpoints.MapFallbackToPage("/_Host");
            });

            //Vytvoření identity a přidání defaultních uživatelů
            IdentityDefaults.VytvorVychoziRole(serviceProvider).Wait();
            // Roles are created before the admin. Wait blocks startup until seeding finishes, and
            // a failure surfaces as an AggregateException.
            IdentityDefaults.VytvorVychozihoAdmina(serviceProvider).Wait();
        }
    }
}
