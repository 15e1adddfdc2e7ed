/*
 * Notification sent under the name commandError, adding an optional error code to the operation
 * id.
 */
using System;

namespace Volo.Abp.Studio.Notifications;

[NotificationName("commandError")]
[Serializable]
public class ErrorNotification : OperationNotification
{
    public string? Code { get; set; }

    public ErrorNotification()
    {
    }
}
