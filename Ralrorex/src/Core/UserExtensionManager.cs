/*
 * Caches UserExtension records in memory by user name, loading them from DbManager at construction
 * and saving each newly created one. Every GetUserExtension overload runs the same loop: it
 * returns the cached entry if there is one, otherwise it builds a record and TryAdds it. Only the
 * caller whose TryAdd succeeds saves the record. The loop then repeats, so every caller returns
 * the instance held in the dictionary.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Ralrorex.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Ralrorex.Core
{
    public class UserExtensionManager
    {
        private ConcurrentDictionary<string, UserExtension> userExtensions;
        public List<UserExtension> UserExtensions => userExtensions.Values.ToList();

        private UserManager<JBlazor.IdentityUser> userManager;

        private DbManager dbManager;
        public UserExtensionManager(DbManager dbManager, IServiceCollection services)
        {
            this.dbManager = dbManager;
            // BuildServiceProvider creates a separate container from the collection as it stands,
            // and the UserManager comes from that container.
            ServiceProvider serviceProvider = services.BuildServiceProvider();
            this.userManager = serviceProvider.GetRequiredService<UserManager<JBlazor.IdentityUser>>();

            userExtensions = new ConcurrentDictionary<string, UserExtension>();
            List<UserExtension> user = dbManager.LoadUserExtensions();

            foreach (var u in user)
            {
                // Keyed by UserName; if the database returns the same name twice, the first record
                // wins.
                userExtensions.TryAdd(u.UserName, u);
            }
        }

        /// <summary>
        /// Gets the user extension, creating and saving it when missing.
        /// </summary>
        /// <param name="userId">The user identifier.</param>
        /// <param name="userName">Name of the user.</param>
        /// <returns></returns>
        public UserExtension GetUserExtension(int userId, string userName)
        {
            // After a successful TryAdd, the next pass finds the key and returns. If another
            // thread added the key first, TryAdd fails and the next pass returns that thread's
            // record.
            while (true)
            {
                if (userExtensions.ContainsKey(userName))
                {
                    return userExtensions[userName];
                }

                // The caller supplies the Id; the role is read from the database by name.
                UserExtension userExtension = new UserExtension(userId, userName, dbManager.GetUserRole(userName));

                if (userExtensions.TryAdd(userName, userExtension))
                {
                    dbManager.SaveUserExtension(userExtension);
                }
            }
        }


        public UserExtension GetUserExtension(string userName)
        {
            // A null or empty name is served from the "Guest" entry.
            if (String.IsNullOrEmpty(userName))
                userName = "Guest";

            while (true)
            {
                if (userExtensions.ContainsKey(userName))
                {
                    return userExtensions[userName];
                }

                // Blocks on the asynchronous lookup through Result.
                JBlazor.IdentityUser ident = userManager.FindByNameAsync(userName).Result;
                // A name unknown to the identity store gets a default record named "Guest". The
                // next line rekeys the loop, so a lookup of "bob" in that case creates or returns
                // the "Guest" entry.
                UserExtension userExtension = ident == null ? new UserExtension() : new UserExtension(ident.Id, userName, dbManager.GetUserRole(userName));
                userName = userExtension.UserName;

                if (userExtensions.TryAdd(userExtension.UserName, userExtension))
                {
                    dbManager.SaveUserExtension(userExtension);
                }
            }
        }

        /// <summary>
        /// Updates the stored user extension from the given one, adding it when missing.
        /// </summary>
        /// <param name="userExtension">Already get user extension</param>
        /// <returns></returns>
        public UserExtension GetUserExtension(UserExtension userExtension)
        {
            // A cached record is updated in place, but only for the fields copied below;
            // DefaultTimeout, ScreenON, ScreenFiles and UserRole are kept. Nothing is saved to the
            // database on this path.
            while (true)
            {
                if (userExtensions.ContainsKey(userExtension.UserName))
                {
                    userExtensions[userExtension.UserName].StartupObj = userExtension.StartupObj;
                    userExtensions[userExtension.UserName].StartupPage = userExtension.StartupPage;
                    userExtensions[userExtension.UserName].ScreenTimeout = userExtension.ScreenTimeout;
                    userExtensions[userExtension.UserName].ScreenImageTimeout = userExtension.ScreenImageTimeout;
                    userExtensions[userExtension.UserName].Language = userExtension.Language;
                    // Reading through the getter turns an unset 0 into 5. Setting the cached
                    // record raises its PushButtonColumnsCountChanged when the stored value
                    // differs.
                    userExtensions[userExtension.UserName].PushButtonColumnsCount = userExtension.PushButtonColumnsCount;
                    userExtensions[userExtension.UserName].PushButtonVerticalCenter = userExtension.PushButtonVerticalCenter;
                    userExtensions[userExtension.UserName].PushButtonHorizontalCenter = userExtension.PushButtonHorizontalCenter;

                    // in this method we need to update the data from other clients just in case, that data are changed                

                    return userExtensions[userExtension.UserName];
                }
                // When the name is not cached, the given instance itself is stored and saved, so
                // later callers share that object.
                if (userExtensions.TryAdd(userExtension.UserName, userExtension))
                {
                    dbManager.SaveUserExtension(userExtension);
                }
            }
        }
    }
}
