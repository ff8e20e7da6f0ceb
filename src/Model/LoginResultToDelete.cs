/*
 * Has the same fields as LoginResult, but Context has no table set for it, so Context does not
 * store it; it carries token, user and expiry data as a plain object.
 */
using Microsoft.EntityFrameworkCore;
using System;

namespace TimeTracking.Model
{
    public class LoginResultToDelete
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
