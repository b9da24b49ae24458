/*
 * Registers QNB in DI: a typed HttpClient for QnbXmlSystemClient, then scoped SystemBase, health
 * analyzer and error factory, all keyed by QnbSystem's definition key for keyed resolution.
 */
using Telbeto.PaymentSystem.Qnb;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.SystemHealth;

namespace Microsoft.Extensions.DependencyInjection;

public static class QNBVpsExtension
{
    public static IServiceCollection AddQNBFinansbankSystem(this IServiceCollection services)
    {
        var definition = SystemBase.GetDefinition<QnbSystem>();
        
        services.AddHttpClient<QnbXmlSystemClient>();

        services.AddKeyedScoped<SystemBase, QnbSystem>(definition.Key);
        services.AddKeyedScoped<ISystemHealthAnalyzer, QnbSystemHealthAnalyzer>(definition.Key);
        services.AddKeyedScoped<ISystemErrorFactory, QnbSystemErrorFactory>(definition.Key);
        return services;
    }
}
