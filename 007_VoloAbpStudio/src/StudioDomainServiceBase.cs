using System.IO.Abstractions;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio;

/// <summary>
/// Base of the studio's domain services: registered as transient, with the file system set by
/// property injection.
/// </summary>
public abstract class StudioDomainServiceBase : ITransientDependency
{
    public IFileSystem FileSystem { get; set; } = null!;
}
