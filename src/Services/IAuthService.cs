using TimeTracking.Model;

namespace TimeTracking.Services;

/// <summary>
/// Terminal authorization against the API server and card login of a worker.
/// </summary>
public interface IAuthService
{
    Task<LoginResult> ApiAuthorize();
    Task<CardLogin> Login(LoginModel loginModel);
    Task RefreshToken();
    Task Logout();
}
