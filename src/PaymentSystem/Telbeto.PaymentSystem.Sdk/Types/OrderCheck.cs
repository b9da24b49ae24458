/*
 * Carries an order-status inquiry and its result. ErrorOnQuery is expression-bodied, so each
 * access builds a fresh result with Success false and no nodes.
 */
using Telbeto.Utility.Xml;

namespace Telbeto.PaymentSystem.Sdk.Types.OrderCheck;

public class OrderStatusQuery
{
    public string OrderId { get; set; } = string.Empty;
}

public enum ResultType
{
    Success,
    ErrorOnQuery
}

public class OrderStatusResult
{
    public static OrderStatusResult ErrorOnQuery => new() { ResultType = ResultType.ErrorOnQuery };

    public ResultType ResultType { get; set; }

    public bool Success { get; set; }

    public List<XmlNodePath> ResponseAsDictionary { get; set; } = [];
}
