/*
 * Stores one assistant conversation, keyed by its conversation id for the document store, along
 * with its messages and optional history info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using LiteDB;

namespace Volo.Abp.Studio.AiAssistant
{
    public class AiAssistantChat
    {
        [BsonId]
        public Guid ConversationId { get; set; }
        public string Title { get; set; }
        public string Username { get; set; }
        public string Organization { get; set; }
        public DateTimeOffset CreationTime { get; set; }
        public List<AiAssistantChatMessage> Messages { get; set; }
        [CanBeNull]
        public HistoryInfo HistoryInfo { get; set; }

        public AiAssistantChat()
        {
            Messages = new List<AiAssistantChatMessage>();
        }

        public void CreateChatTitle()
        {
            // Throws if no message has the user role. For example, a 250-character first prompt
            // becomes its first 100 characters plus "...".
            var firstMessage = Messages.First(m => m.Role == "user").Content.Trim();
            Title = firstMessage.Length > 100 ? firstMessage.Substring(0, 100) + "..." : firstMessage;
        }
    }
}
