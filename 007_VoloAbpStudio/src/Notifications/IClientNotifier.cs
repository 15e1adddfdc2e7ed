/*
 * Contract that sends a notification of any type, optionally addressed to one client id.
 */
using System.Threading.Tasks;

namespace Volo.Abp.Studio.Notifications;

public interface IClientNotifier
{
    Task SendAsync<TNotification>(TNotification notification, string clientId = null);
}
