/*
 * Plain data holders for a chat session's id, title and last update time, and for one message's
 * role, content and creation time.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;

namespace Captain_EPM_Addin.Core
{
    public class ChatSession
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class ChatMessageEntity
    {
        public string Role { get; set; }
        public string Content { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
