/*
 * Fetches the user's pending message: first the cutter id, then a message id for that cutter, then
 * the message itself, each call awaited in turn.
 */
using System;
using Telletra.Api;

namespace Telletra.Util
{
    using System.Threading.Tasks;

    public class UserMessageHandler
    {
        public async Task<UserMessage> GetMessage(string authToken)
        {
            var cutterNestingApiAdapter = new CutterNestingApiAdapter(authToken);
            var userMessageApiAdapter = new UserMessageApiAdapter(authToken);

            var cutterId = await cutterNestingApiAdapter.GetCutterId();
            var messageId = await cutterNestingApiAdapter.RequestUserMessage(cutterId);

            // A null message id returns null without calling the user-message API.
            return messageId != null ? await userMessageApiAdapter.GetUserMessage((Guid)messageId) : null;
        }
    }
}
