/*
 * Holds a type list of IDocumentContributor implementations, created empty when these options are
 * constructed.
 */
using Volo.Abp.Collections;

namespace Volo.Abp.Studio.Documenting;

public class AbpDocumentingOptions
{
    public ITypeList<IDocumentContributor> Contributors { get; }

    public AbpDocumentingOptions()
    {
        Contributors = new TypeList<IDocumentContributor>();
    }
}
