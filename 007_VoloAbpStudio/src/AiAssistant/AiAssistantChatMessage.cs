namespace Volo.Abp.Studio.AiAssistant;

/// <summary>
/// One message of an assistant chat; AiAssistantChat reads its role ("user" ...) and content.
/// </summary>
public class AiAssistantChatMessage
{
    public string Role { get; set; }

    public string Content { get; set; }
}
