using System;
using System.IO;
using System.Linq;
using Bunit;
using JBlazor;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Core;
using Ralrorex.Data;
using Ralrorex.HAL;
using Xunit;
using IdentityUser = JBlazor.IdentityUser;

namespace Ralrorex.Tests
{
    /// <summary>
    /// bUnit context for the GUI panels: a temp app root with its SQLite file (application and
    /// Identity tables), the real ControlPanel on it, and a device cascaded as "ClientDevice".
    /// </summary>
    public abstract class PanelContext : BunitContext
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "ralrorex-gui-" + Guid.NewGuid().ToString("N"));
        protected readonly PathConfig PathConfig;
        protected readonly DbManager Db;
        protected readonly ControlPanel ControlPanel;
        protected readonly ClientDevice Device = new ClientDevice("device-1", new UserExtension());
        private readonly string dbFile;

        protected PanelContext()
        {
            // Timers and worker threads render late on a busy CI machine.
            DefaultWaitTimeout = TimeSpan.FromSeconds(10);
            PathConfig = new PathConfig(Root, Path.Combine(Root, "wwwroot"));
            dbFile = Path.Combine(PathConfig.DatabaseFolder, "database.sqlite");
            Db = new DbManager(dbFile);
            Services.AddLogging();
            Services.AddDbContext<IdentitySqlContext>(o => o.UseSqlite("Data Source=" + dbFile));
            Services.AddIdentity<IdentityUser, IdentityUserRole>().AddDefaultTokenProviders().AddEntityFrameworkStores<IdentitySqlContext>();
            using (ServiceProvider provider = ((IServiceCollection)Services).BuildServiceProvider())
            {
                provider.GetRequiredService<IdentitySqlContext>().GetService<IRelationalDatabaseCreator>().CreateTables();
                foreach (string role in new[] { "Admin", "PowerUser", "User", "Kiosk" })
                    provider.GetRequiredService<RoleManager<IdentityUserRole>>().CreateAsync(new IdentityUserRole(role)).Wait();
            }
            var userExtensionManager = new UserExtensionManager(Db, Services);
            ControlPanel = new ControlPanel(new HalManager(), Db, PathConfig, new ClientDeviceManager(Db, userExtensionManager), userExtensionManager);
            Services.AddSingleton(ControlPanel);
            Services.AddSingleton(new GuiTextManager(Db));
            Services.AddSingleton(userExtensionManager);
            Services.AddSingleton(PathConfig);
            Services.AddSingleton(new NlogConfig());
            Services.AddSingleton(new NotificationState());
            Services.AddSingleton(new BrowserResizeService());
            Services.AddSingleton<IHostEnvironmentAuthenticationStateProvider>(new ServerAuthenticationStateProvider());
            AddAuthorization();
            JSInterop.Mode = JSRuntimeMode.Loose;
        }

        /// <summary>
        /// Renders a panel inside the cascades NewIndex and BodyContent give it.
        /// </summary>
        protected IRenderedComponent<T> RenderPanel<T>() where T : Microsoft.AspNetCore.Components.IComponent
        {
            return Render<T>(p => p.AddCascadingValue("ClientDevice", Device).AddCascadingValue("Kiosk", false));
        }

        /// <summary>
        /// Clicks the NewButton showing the GUI text of that id (in the default language, CZ).
        /// </summary>
        protected void ClickButton(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut, int textId)
        {
            string text = Services.GetRequiredService<GuiTextManager>().GetTextFirstUpper(textId, ControlPanel.Settings.Language);
            cut.FindAll("._new-button").First(b => b.TextContent.Trim() == text).Click();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            SqliteConnection.ClearAllPools();
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
