// Stands in for the framework's namespace Volo.Abp.Collections: a list of types that all derive from TBaseType.
using System.Collections.ObjectModel;

namespace Volo.Abp.Collections;

/// <summary>
/// ABP's ITypeList also has TryAdd, Contains and Remove by type argument; this stub offers only
/// Add.
/// </summary>
public interface ITypeList<in TBaseType> : IList<Type>
{
    void Add<T>() where T : TBaseType;
}

public class TypeList<TBaseType> : Collection<Type>, ITypeList<TBaseType>
{
    public void Add<T>() where T : TBaseType
    {
        Add(typeof(T));
    }

    protected override void InsertItem(int index, Type item)
    {
        CheckType(item);
        base.InsertItem(index, item);
    }

    protected override void SetItem(int index, Type item)
    {
        CheckType(item);
        base.SetItem(index, item);
    }

    private static void CheckType(Type item)
    {
        if (!typeof(TBaseType).IsAssignableFrom(item))
        {
            throw new ArgumentException($"Given type ({item.AssemblyQualifiedName}) should be instance of {typeof(TBaseType).AssemblyQualifiedName} ", nameof(item));
        }
    }
}
