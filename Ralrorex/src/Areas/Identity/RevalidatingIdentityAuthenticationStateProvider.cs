/*
 * Checks, at a fixed interval while an interactive circuit is connected, that the signed-in user
 * still exists in the identity store and that the security stamp claim carried by the principal
 * still matches the stored one. The base class schedules the checks and calls
 * ValidateAuthenticationStateAsync on each one. That method opens a fresh DI scope, resolves
 * UserManager from it and hands off to ValidateSecurityStampAsync. A false result makes the base
 * class replace the state with an anonymous user.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ralrorex.Areas.Identity
{
    // This is a server-side AuthenticationStateProvider that revalidates the security stamp for the connected user
    // every 30 minutes an interactive circuit is connected.
    public class RevalidatingIdentityAuthenticationStateProvider<TUser>
        : RevalidatingServerAuthenticationStateProvider where TUser : class
    {
        /// <summary>
        /// Held instead of a UserManager so that each check resolves its scoped services from its
        /// own short-lived scope.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Captured once at construction; only the claim type name of the security stamp is read
        /// from it.
        /// </summary>
        private readonly IdentityOptions _options;  

        public RevalidatingIdentityAuthenticationStateProvider(
            ILoggerFactory loggerFactory,
            IServiceScopeFactory scopeFactory,
            IOptions<IdentityOptions> optionsAccessor)
            : base(loggerFactory)
        {
            _scopeFactory = scopeFactory;
            _options = optionsAccessor.Value;
        }

        protected override TimeSpan RevalidationInterval => TimeSpan.FromMinutes(30);
   
        protected override async Task<bool> ValidateAuthenticationStateAsync(
            AuthenticationState authenticationState, CancellationToken cancellationToken)
        {
            // A new scope per check keeps scoped services such as the store from being reused
            // across checks that run minutes apart.
            var scope = _scopeFactory.CreateScope();
            try
            {
                var userManager = scope.ServiceProvider.GetRequiredService<UserManager<TUser>>();

                return await ValidateSecurityStampAsync(userManager, authenticationState.User);
            }
            finally
            {
                // Async disposal is preferred so that scoped services which only dispose
                // asynchronously are released without blocking.
                if (scope is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                else
                {
                    scope.Dispose();
                }
            }
        }

        /// <summary>
        /// A user no longer found gives false, and a store without stamp support gives true.
        /// Otherwise the claim is compared with the stored stamp. A principal with no stamp claim
        /// yields null, which fails unless the stored stamp is also null.
        /// </summary>
        private async Task<bool> ValidateSecurityStampAsync(UserManager<TUser> userManager, ClaimsPrincipal principal)
        {
            var user = await userManager.GetUserAsync(principal);
            if (user == null)
            {
                return false;
            }
            else if (!userManager.SupportsUserSecurityStamp)
            {
                return true;
            }

            var principalStamp = principal.FindFirstValue(_options.ClaimsIdentity.SecurityStampClaimType);
            var userStamp = await userManager.GetSecurityStampAsync(user);
            return principalStamp == userStamp;
        }
    }
}
