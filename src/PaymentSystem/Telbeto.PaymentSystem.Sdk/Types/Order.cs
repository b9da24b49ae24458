/*
 * Models a card order: the amount, the charge type and installments, the currency, the card, the
 * reward and the 3D return address. The two responses add nothing to SystemResponse.
 */
using Telbeto.PaymentSystem.Sdk.Types.Reward;

namespace Telbeto.PaymentSystem.Sdk.Types.Order;

public enum OrderChargeType
{
    Auth,
    PreAuth
}

public class CreditCard
{
    public string CardNumber { get; set; } = string.Empty;

    public string Cvv { get; set; } = string.Empty;

    public int ExpireMonth { get; set; }

    /// <summary>
    /// Dört haneli yıl, ör. 2030
    /// </summary>
    public int ExpireYear { get; set; }
}

public class OrderRequest
{
    public string OrderId { get; set; } = string.Empty;

    public OrderChargeType ChargeType { get; set; }

    public int? Installment { get; set; }

    public Currency Currency { get; set; } = new();

    /// <summary>
    /// Null until set; the example's direct payment never sets it.
    /// </summary>
    public Uri ReturnURL { get; set; } = null!;

    public decimal TotalAmount { get; set; }

    public string? TwoLetterLanguage { get; set; }

    public CreditCard CreditCard { get; set; } = new();

    public OrderReward Reward { get; set; } = new();
}

public class OrderResponse : SystemResponse;

public class RedirectionPaymentForm : SystemResponse;
