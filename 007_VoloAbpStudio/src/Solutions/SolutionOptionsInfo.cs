/*
 * Groups solution-level options; its HTTP request settings are never null initially.
 */
namespace Volo.Abp.Studio.Solutions;

public class SolutionOptionsInfo
{
    public HttpRequestOptionsInfo HttpRequests { get; } = new();
}
