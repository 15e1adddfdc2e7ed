// Stands in for the framework's namespace Volo.Abp.Authorization: the error for a feature that the
// current user (here: the licence) may not use.
using Microsoft.Extensions.Logging;

namespace Volo.Abp.Authorization;

public class AbpAuthorizationException : BusinessException
{
    public AbpAuthorizationException(string message = null, string code = null, Exception innerException = null)
        : base(code, message, innerException: innerException, logLevel: LogLevel.Warning)
    {
    }
}
