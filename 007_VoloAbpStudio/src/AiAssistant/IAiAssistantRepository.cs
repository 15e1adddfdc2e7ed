/*
 * Declares storage for AI assistant chats: listing a user's chats within an organization, and
 * inserting, updating, renaming or deleting one by conversation id.
 */
namespace Volo.Abp.Studio.AiAssistant;

public interface IAiAssistantRepository
{
    Task<List<AiAssistantChat>> GetChatHistoriesAsync(string username, string organization);
    Task DeleteChatAsync(Guid conversationId);
    Task InsertChatAsync(AiAssistantChat chat);
    Task UpdateChatAsync(AiAssistantChat chat);
    Task RenameTitleAsync(Guid conversationId, string title);
}
