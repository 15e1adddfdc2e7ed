/*
 * Declares setting one property, addressed by a full key, in a JSON file.
 */
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Studio.Json;

public interface IJsonFileWriter : ITransientDependency
{
    Task SetProperty(string filePath, string fullKey, string value);
}
