/*
 * Outcome of a login: token data such as access_token, refresh_token and expires_in, the user's
 * email and password, and an absolute ExpireOn; Context stores it keyed by access_token.
 */
using System;

namespace TimeTracking.Model
{
    public class LoginResult
    {
        public bool Successful { get; set; }
        public string error_description { get; set; }
        public int expires_in { get; set; }
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string scope { get; set; }
        public string refresh_token { get; set; }
        public string user_email { get; set; }
        public string user_pasword { get; set; }
        public DateTime ExpireOn { get; set; }
    }
}
