// Stands in for the framework's MemberInfo extension method (kept in namespace System.Reflection).
namespace System.Reflection;

public static class AbpMemberInfoExtensions
{
    public static TAttribute GetSingleAttributeOrNull<TAttribute>(this MemberInfo memberInfo, bool inherit = true)
        where TAttribute : Attribute
    {
        return memberInfo.GetCustomAttributes(typeof(TAttribute), inherit).OfType<TAttribute>().FirstOrDefault();
    }
}
