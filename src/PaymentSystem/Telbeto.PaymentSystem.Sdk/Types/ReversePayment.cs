/*
 * Requests a refund of some or all of an order's amount, or a void of the whole order, which takes
 * no amount.
 */
namespace Telbeto.PaymentSystem.Sdk.Types.ReversePayment;

public class RefundRequest
{
    public string OrderId { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public Currency Currency { get; set; } = new();
}

public class RefundResponse : SystemResponse;

public class VoidRequest
{
    public string OrderId { get; set; } = string.Empty;

    public Currency Currency { get; set; } = new();
}

public class VoidResponse : SystemResponse;
