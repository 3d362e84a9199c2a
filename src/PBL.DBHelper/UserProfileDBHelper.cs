using System;
using System.Linq;
using Common.DbPropertyLayer;

namespace PBL.DBHelper
{
    /// <summary>Users and their API session: the token a user logged in with, until when it holds, and the
    /// secure hash key that signs the user's requests.</summary>
    public static partial class UserProfileDBHelper
    {
        public static UserProfile GetUserProfileByApiAuthToken(string apiAuthToken)
        {
            return Stubs.Store.Copy(Stubs.Store.Table<UserProfile>().FirstOrDefault(u => u.ApiAuthToken == apiAuthToken));
        }

        public static string GetSecureHashKeyByUserId(long userId)
        {
            return Stubs.Store.Table<UserProfile>().FirstOrDefault(u => u.UserId == userId)?.SecureHashKey;
        }

        public static bool IsUserApiTokenExpired(long userId, DateTime now)
        {
            var user = Stubs.Store.Table<UserProfile>().FirstOrDefault(u => u.UserId == userId);
            return user?.ApiTokenExpiresAt == null || user.ApiTokenExpiresAt < now;
        }

        /// <summary>Sets the user's session: a new token with its expiry and key, or none (nulls) to end it.</summary>
        public static void UserApiLogin(long userId, string apiAuthToken, DateTime? expiresAt, string secureHashKey)
        {
            var user = Stubs.Store.Table<UserProfile>().FirstOrDefault(u => u.UserId == userId);
            if (user != null)
            {
                user.ApiAuthToken = apiAuthToken;
                user.ApiTokenExpiresAt = expiresAt;
                user.SecureHashKey = secureHashKey;
            }
        }
    }
}
