/*
 * Fetches one user message by id from the UserMessage endpoint and returns its title, body and
 * learn-more link, throwing NestingApiException when the request fails.
 */
using System;
using System.Threading.Tasks;
using Telletra.Util;
using Newtonsoft.Json;

namespace Telletra.Api
{
    public class UserMessageApiAdapter : NestingApiAdapter
    {
        private string USER_MESSAGE_ENDPOINT { get => HOST + "UserMessage"; }
        
        public UserMessageApiAdapter(string authToken) : base(authToken) {}

        /// <summary>
        /// GetRequest returns null on an HTTP error, which ends in the parse exception below, as an
        /// empty text deserializes to null.
        /// </summary>
        public async Task<UserMessage> GetUserMessage(Guid userMessageId)
        {
            // The id is appended as a path segment, giving UserMessage/{id}.
            var url = USER_MESSAGE_ENDPOINT + $"/{userMessageId}";
            var userMessage = JsonConvert.DeserializeObject<UserMessage>(await GetRequest(url) ?? "");
            if (userMessage == null)
            {
                throw new NestingApiException("Could not parse server response.");
            }
            
            return userMessage;
        }
    }
    
    /// <summary>
    /// Shape of the returned message; the JsonProperty attributes fix its JSON field names.
    /// </summary>
    public class UserMessage
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
        
        [JsonProperty("title")]
        public string Title { get; set; }
        
        [JsonProperty("body")]
        public string Body { get; set; }
        
        [JsonProperty("learnMoreUrl")]
        public string LearnMoreUrl { get; set; }
    }
}
