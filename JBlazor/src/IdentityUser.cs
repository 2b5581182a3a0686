using Microsoft.AspNetCore.Identity;

namespace JBlazor
{
    /// <summary>
    /// Uživatel systému.
    /// </summary>
    public class IdentityUser : IdentityUser<int>
    {
    }
}
