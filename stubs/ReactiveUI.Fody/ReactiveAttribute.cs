// Stands in for ReactiveUI.Fody.Helpers' [Reactive] (ReactiveUI.Fody is not served). Without the Fody
// weaver the attribute does nothing: the property stays a plain auto-property with no change notification.
namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}
