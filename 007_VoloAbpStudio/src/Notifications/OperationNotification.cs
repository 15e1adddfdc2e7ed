/*
 * Serializable base for notifications, carrying the id of the operation they report on.
 */
using System;

namespace Volo.Abp.Studio.Notifications;

[Serializable]
public class OperationNotification : IHasOperationId
{
    public string? OperationId { get; set; }
}
