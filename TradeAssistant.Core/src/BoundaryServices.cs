/*
 * Declares four contracts that core code calls without their implementations being known here.
 * Three return tasks and take a cancellation token, and the fourth synchronously renders a
 * material under a policy into an array of outputs.
 */
namespace TradeAssistant.Core;

public interface IReferenceExchangeRateProvider
{
    Task<ExchangeRate> GetReferenceAsync(string from, string to, DateOnly date, CancellationToken cancellationToken);
}

public interface IMaterialExporter
{
    DocumentOutput[] Render(BusinessMaterial material, AudiencePolicy policy);
}

public interface IOfficialEnterpriseQuery
{
    Task<string> QueryAsync(string creditCode, CancellationToken cancellationToken = default);
}

public interface IEnterpriseQualificationCheck
{
    Task<string> CheckAsync(string productReference, CancellationToken cancellationToken = default);
}
