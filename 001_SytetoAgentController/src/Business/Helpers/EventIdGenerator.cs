using Microsoft.Extensions.Logging;

namespace Syteto.AgentController.Business.Helpers;

public static class EventIdGenerator
{
    /// <summary>
    /// The EventId of a LogEvents member: its number, named after the member.
    /// </summary>
    public static EventId Generate<T>(T logEvent) where T : struct, Enum
    {
        return new EventId(Convert.ToInt32(logEvent), logEvent.ToString());
    }
}
