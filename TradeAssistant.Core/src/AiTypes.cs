/*
 * Holds AI requests and results, and provides an AI service that is switched off.
 */
namespace TradeAssistant.Core;

public sealed record AiRequest(string Operation, string Payload);
public sealed record AiResult(bool Success, string Message);
public sealed class DisabledAiService : IAiService
{
    public bool IsEnabled => false;
    /// <summary>
    /// Completes at once with a failed result and ignores the request.
    /// </summary>
    public Task<AiResult> ExecuteAsync(AiRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new AiResult(false, "V1 未启用 AI 服务。"));
}
