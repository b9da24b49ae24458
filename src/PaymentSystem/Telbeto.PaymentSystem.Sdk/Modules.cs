/*
 * Splits a payment system's operations into optional interfaces grouped by kind. A system class
 * implements those it supports, and callers cast the resolved system to the interface they need,
 * as the example does with ICardPaymentModule.
 */
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.Reward;

namespace Telbeto.PaymentSystem.Sdk.Module;

public interface ICardPaymentModule
{
    Task<OrderResponse> PayAsync(OrderRequest order);

    Task<OrderStatusResult> InquiryOrderAsync(OrderStatusQuery query);
}

public interface I3dSecureCardModule
{
    Task<RedirectionPaymentForm> Create3dPaymentAsync(OrderRequest model);

    /// <summary>
    /// Takes the same order as Create3dPaymentAsync, together with the fields posted back to the
    /// return URL.
    /// </summary>
    Task<OrderResponse> Complete3dPaymentAsync(OrderRequest model, Dictionary<string, string> form);
}

public interface IReversePaymentModule
{
    Task<RefundResponse> RefundAsync(RefundRequest model);

    Task<VoidResponse> VoidAsync(VoidRequest model);
}

public interface ICardProvisioningModule
{
    Task<ProvisionCommitResponse> ProvisionCommitAsync(ProvisionCommitModel model);
}

public interface IRewardModule
{
    Task<RewardQueryResult> RewardQueryAsync(RewardQuery query);
}
