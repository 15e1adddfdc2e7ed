namespace Volo.Abp.Studio.AiAssistant;

/// <summary>
/// History details stored with an assistant chat (AiAssistantChat.HistoryInfo); no file reads a member of it.
/// </summary>
public class HistoryInfo
{
}
