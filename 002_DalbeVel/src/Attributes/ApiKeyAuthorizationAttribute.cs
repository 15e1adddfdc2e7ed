using DalbeVel.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace DalbeVel.Attributes
{
    /// <summary>
    /// Refuses a request whose "ApiKey" header is missing (401) or does not match the salted
    /// SHA256 hash kept in the "ApiKeyHash" setting (403).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiKeyAuthorizationAttribute : Attribute, IAuthorizationFilter
    {
        public const string HeaderName = "ApiKey";

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!context.HttpContext.Request.Headers.TryGetValue(HeaderName, out var apiKey) || string.IsNullOrEmpty(apiKey))
            {
                context.Result = new UnauthorizedResult();
                return;
            }

            var configuration = context.HttpContext.RequestServices.GetRequiredService<IConfiguration>();

            if (!SimpleHashExtensions.VerifyHash(apiKey.ToString(), "SHA256", configuration["ApiKeyHash"] ?? ""))
                context.Result = new StatusCodeResult(StatusCodes.Status403Forbidden);
        }
    }
}
