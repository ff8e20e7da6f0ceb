/*
 * Email and password pair carried as login credentials.
 */
namespace TimeTracking.Model
{
    public class LoginModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
