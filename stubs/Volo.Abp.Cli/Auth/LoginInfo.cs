// Stands in for the command-line host's signed-in user record (namespace Volo.Abp.Cli.Auth). 007
// names it only as a result type; the sign-in service behind it is not rebuilt.
namespace Volo.Abp.Cli.Auth;

public class LoginInfo
{
}
