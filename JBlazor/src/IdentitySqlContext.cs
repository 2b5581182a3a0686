using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace JBlazor
{
    /// <summary>
    /// DB Kontext pro identitu (Identity).
    /// </summary>
    public class IdentitySqlContext : IdentityDbContext<IdentityUser, IdentityUserRole, int>
    {
        /// <summary>
        /// Vytvoří kontext databáze identity.
        /// </summary>
        /// <param name="options">Options to be used by a DbContext.</param>
        public IdentitySqlContext(DbContextOptions<IdentitySqlContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Calling the base class is required: it maps the Identity tables and keys for the
        /// int-keyed user and role types.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder builder)
        {
            base.OnModelCreating(builder);
        }
    }
}
