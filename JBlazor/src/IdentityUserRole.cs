using Microsoft.AspNetCore.Identity;

namespace JBlazor
{
    /// <summary>
    /// Role uživatele systému.
    /// </summary>
    public class IdentityUserRole : IdentityRole<int>
    {
        /// <summary>
        /// Create identityRole
        /// </summary>
        public IdentityUserRole() : base() { }

        /// <summary>
        /// Create identity role with value
        /// </summary>
        /// <param name="roleName">Value of role</param>
        public IdentityUserRole(string roleName) : base(roleName) {
            // NormalizedName is stored as given, not upper-cased, so role lookups by normalized
            // name depend on the exact case used here.
            this.Name = roleName;
            this.NormalizedName = roleName;
        }
    }
}
