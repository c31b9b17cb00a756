using System.Linq;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime
{
    /// <summary>
    /// Puts recalled facts and summaries into the agent's own context each turn.
    /// The store is read on every request, so facts the agent writes mid-turn are
    /// recalled on the next request of the same turn too.
    /// </summary>
    internal sealed class LongTermMemoryContextProvider : AIContextProvider
    {
        private AgentLongTermMemory ltm;
        private string storeKey;

        public LongTermMemoryContextProvider(AgentLongTermMemory memory, string store)
            : base(provideInputMessageFilter: null, storeInputRequestMessageFilter: null, storeInputResponseMessageFilter: null)
        {
            ltm = memory;
            storeKey = store;
        }

        protected override System.Threading.Tasks.ValueTask<AIContext> ProvideAIContextAsync(
            InvokingContext context, System.Threading.CancellationToken cancellationToken = default)
        {
            // Only the last user message is used as the recall query; earlier user messages in the
            // same request do not affect what is recalled.
            var lastUserMessage = context.AIContext.Messages?
                .LastOrDefault(message => message.Role == ChatRole.User)?.Text;

            // No user text on a turn (for example a tool-result loop), nothing worth recalling
            var block = string.IsNullOrWhiteSpace(lastUserMessage)
                ? null
                : ltm.RecallBlock(storeKey, lastUserMessage, 3);

            // A null block still returns an AIContext, which then adds no instructions for this
            // request.
            return System.Threading.Tasks.ValueTask.FromResult(new AIContext { Instructions = block });
        }
    }
}
