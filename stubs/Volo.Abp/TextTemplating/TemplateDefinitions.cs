// Stands in for the framework's namespace Volo.Abp.TextTemplating: templates defined by name with the
// virtual path of their file (see IVirtualFileProvider), an optional layout, and ITemplateRenderer.
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.TextTemplating;

public class TemplateDefinition
{
    public string Name { get; }

    public bool IsLayout { get; }

    /// <summary>Name of the layout template that wraps this one's output (its {{content}}).</summary>
    public string Layout { get; }

    public string VirtualFilePath { get; private set; }

    public bool IsInlineLocalized { get; private set; }

    public TemplateDefinition(string name, bool isLayout = false, string layout = null)
    {
        Name = Check.NotNullOrWhiteSpace(name, nameof(name));
        IsLayout = isLayout;
        Layout = layout;
    }

    public TemplateDefinition WithVirtualFilePath(string virtualFilePath, bool isInlineLocalized)
    {
        VirtualFilePath = virtualFilePath;
        IsInlineLocalized = isInlineLocalized;
        return this;
    }
}

public interface ITemplateDefinitionContext
{
    void Add(params TemplateDefinition[] definitions);
}

public interface ITemplateDefinitionProvider
{
    void Define(ITemplateDefinitionContext context);
}

/// <summary>Each subclass in a module assembly is registered and asked for its templates.</summary>
public abstract class TemplateDefinitionProvider : ITemplateDefinitionProvider, ITransientDependency
{
    public abstract void Define(ITemplateDefinitionContext context);
}

public interface ITemplateRenderer
{
    /// <summary>
    /// Renders the named template with the model (as "model") and each globalContext entry as a global
    /// variable; a template with a layout is then placed in the layout's "content".
    /// </summary>
    Task<string> RenderAsync(string templateName, object model = null, string cultureName = null, Dictionary<string, object> globalContext = null);
}

public class TemplateDefinitionManager : ITemplateDefinitionContext, ISingletonDependency
{
    private readonly Dictionary<string, TemplateDefinition> _definitions = new();

    public TemplateDefinitionManager(IEnumerable<ITemplateDefinitionProvider> providers)
    {
        foreach (var provider in providers)
        {
            provider.Define(this);
        }
    }

    public void Add(params TemplateDefinition[] definitions)
    {
        foreach (var definition in definitions)
        {
            _definitions[definition.Name] = definition;
        }
    }

    public TemplateDefinition Get(string name)
    {
        return _definitions.GetOrDefault(name) ?? throw new AbpException("Undefined template: " + name);
    }
}
