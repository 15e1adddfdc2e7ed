/*
 * Marks a type as carrying a settable string operation id.
 */
namespace Volo.Abp.Studio.Notifications;

public interface IHasOperationId
{
    string OperationId { get; set; }
}
