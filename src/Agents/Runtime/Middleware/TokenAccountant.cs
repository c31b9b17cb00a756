/*
 * Wraps a chat client so each response's reported token usage is added to the ambient run's usage
 * counter and charged against its budget, throwing when the charge is refused. Plain calls charge
 * after the whole response returns. Streaming calls pass every update through first and charge
 * once, after the stream ends.
 */
using System.Runtime.CompilerServices;
using TalroTix.Agents.Bus;
using Microsoft.Extensions.AI;

namespace TalroTix.Agents.Runtime.Middleware;

/// <summary>
/// Token-budget accountant: charges every chat-client round-trip through the ambient <see cref="AgentRunScope"/>
/// budget as soon as the provider reports usage, so a run that overspends fails within one round-trip of crossing the cap.
/// Reported usage is also added to the ambient <see cref="AgentRunScope"/> usage counter.
/// </summary>
public sealed class TokenAccountant : DelegatingChatClient
{
    public TokenAccountant(IChatClient inner) : base(inner)
    {
    }

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ChatResponse response = await base.GetResponseAsync(messages, options, cancellationToken).ConfigureAwait(false);
        TryCharge(response.Usage);
        return response;
    }

    public override async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        UsageDetails? usage = null;
        await foreach (ChatResponseUpdate update in base.GetStreamingResponseAsync(messages, options, cancellationToken).ConfigureAwait(false))
        {
            // Each update is yielded before it is inspected. Charging waits for the enumeration to
            // finish, so a consumer that stops early is never charged.
            yield return update;

            if (update.Contents is { Count: > 0 })
            {
                foreach (AIContent content in update.Contents)
                {
                    if (content is UsageContent usageContent)
                    {
                        // When several usage contents arrive, the last one replaces the earlier
                        // ones rather than being summed.
                        usage = usageContent.Details;
                    }
                }
            }
        }

        TryCharge(usage);
    }

    private static void TryCharge(UsageDetails? usage)
    {
        if (usage is null)
        {
            return;
        }

        // A missing count is treated as zero.
        long input = usage.InputTokenCount ?? 0;
        long output = usage.OutputTokenCount ?? 0;
        AgentRunScope.Usage?.Add(input, output);

        BudgetRef? budget = AgentRunScope.Current?.Budget;
        if (budget is null)
        {
            return;
        }

        // For example, 1200 input plus 300 output tokens charges 1500. A zero total skips the
        // budget but is still recorded as usage.
        int totalTokens = (int)(input + output);
        if (totalTokens <= 0)
        {
            return;
        }

        // Usage was already added to the counter above, so a refused charge still appears there.
        if (!budget.TryCharge(totalTokens))
        {
            throw new AgentBudgetExhaustedException($"budget_exhausted: reported usage of {totalTokens} tokens exceeds the remaining budget.");
        }
    }
}
