namespace Syteto.AgentController.Business.Helpers;

/// <summary>
/// Event ids by component; 3001 and 3002 belong to DebugModeController.
/// </summary>
public static class LogEvents
{
    public static class AgentController
    {
        public enum ApiController
        {
            FailedToCallEndpoint = 1001
        }
    }
}
