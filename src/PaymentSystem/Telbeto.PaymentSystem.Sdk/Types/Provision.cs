/*
 * Asks to commit an earlier pre-authorisation of an order for a given amount; the language
 * defaults to "tr".
 */
namespace Telbeto.PaymentSystem.Sdk.Types.Provision;

public class ProvisionCommitModel
{
    public string OrderId { get; set; } = string.Empty;

    public decimal Amount { get; set; }

    public Currency Currency { get; set; } = new();

    public string TwoLetterLanguage { get; set; } = "tr";
}

public class ProvisionCommitResponse : SystemResponse;
