/*
 * Exposes an enabled flag and an asynchronous call from request to result.
 */
namespace TradeAssistant.Core;

public interface IAiService
{
    bool IsEnabled { get; }
    Task<AiResult> ExecuteAsync(AiRequest request, CancellationToken cancellationToken = default);
}
