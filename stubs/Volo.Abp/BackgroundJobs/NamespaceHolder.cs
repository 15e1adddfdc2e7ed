// Stands in for the framework's namespace Volo.Abp.BackgroundJobs. Four files import the namespace but
// call none of its members (their background work goes through the Studio's own task service), so this
// empty class only makes the namespace exist.
namespace Volo.Abp.BackgroundJobs;

public static class BackgroundJobsNamespace
{
}
