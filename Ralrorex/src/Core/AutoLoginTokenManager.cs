using System;
using System.Collections.Concurrent;

namespace Ralrorex.Core
{
    /// <summary>
    /// Hands a kiosk device a token for its user name, so the login request that follows can sign
    /// that user in without a password. A token is read once.
    /// </summary>
    public class AutoLoginTokenManager
    {
        private readonly ConcurrentDictionary<Guid, string> userNames = new ConcurrentDictionary<Guid, string>();

        public Guid InsertUserName(string userName)
        {
            Guid token = Guid.NewGuid();
            userNames[token] = userName;
            return token;
        }

        /// <summary>
        /// The user name of the token, which is then forgotten; null for an unknown token.
        /// </summary>
        public string ReadUserName(Guid token)
        {
            return userNames.TryRemove(token, out string userName) ? userName : null;
        }
    }
}
