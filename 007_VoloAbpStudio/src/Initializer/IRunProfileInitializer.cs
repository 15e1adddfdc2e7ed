/*
 * Declares initializing run profiles for the solution at the given path.
 */
namespace Volo.Abp.Studio.Initializer;

public interface IRunProfileInitializer
{
    Task InitializeAsync(string solutionPath);
}
