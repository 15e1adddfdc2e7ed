/*
 * Declares login, logout and login-info lookup; GetLoginInfoAsync returns a nullable LoginInfo, so
 * callers must handle null.
 */
using Volo.Abp.Cli.Auth;

namespace Volo.Abp.Studio.Auth;

public interface IStudioAuthService
{
    Task<LoginInfo?> GetLoginInfoAsync(CancellationToken cancellationToken = default);

    Task LoginAsync(bool firstRegistration = false, CancellationToken cancellationToken = default);

    Task LogoutAsync(CancellationToken cancellationToken = default);
}
