// Stands in for the framework's namespace Volo.Abp.Json: IJsonSerializer, handed on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Json;

public interface IJsonSerializer
{
    string Serialize(object obj, bool camelCase = true, bool indented = false);

    T Deserialize<T>(string jsonString, bool camelCase = true);
}

public class NewtonsoftJsonSerializer : IJsonSerializer, ITransientDependency
{
    public string Serialize(object obj, bool camelCase = true, bool indented = false)
    {
        return JsonConvert.SerializeObject(obj, CreateSettings(camelCase, indented));
    }

    public T Deserialize<T>(string jsonString, bool camelCase = true)
    {
        return JsonConvert.DeserializeObject<T>(jsonString, CreateSettings(camelCase, false));
    }

    /// <summary>
    /// The settings come only from the two flags; unlike the framework's serializer, no configured
    /// converters or options are applied.
    /// </summary>
    private static JsonSerializerSettings CreateSettings(bool camelCase, bool indented)
    {
        return new JsonSerializerSettings
        {
            ContractResolver = camelCase ? new CamelCasePropertyNamesContractResolver() : new DefaultContractResolver(),
            Formatting = indented ? Formatting.Indented : Formatting.None
        };
    }
}
