/*
 * Connects the payment module interfaces to a card gateway that speaks a
 * PayforRequest/PayforResponse XML protocol. Direct payments go through PayAsync in a single
 * request. 3D Secure payments take two steps: Create3dPaymentAsync builds a hashed HTML form for
 * the browser to post, and Complete3dPaymentAsync checks the hash in the callback before sending
 * the final 3DModelPayment request. Post-auth commit, refund, void and order inquiry each build
 * their own XML request, send it through the shared client to the configured host, and treat
 * ProcReturnCode "00" as success. Every operation reads _parameters, so SetSystemParameters must
 * run before any of them.
 */
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.MdStatus;
using Telbeto.PaymentSystem.Sdk.Module;
using Telbeto.PaymentSystem.Sdk.SystemHealth;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.PaymentSystem.Sdk.Types.Reward;
using Telbeto.Utility.Misc;
using Telbeto.Utility.Security;
using Telbeto.Utility.Xml;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Order = Telbeto.PaymentSystem.Sdk.Types.Order;

namespace Telbeto.PaymentSystem.Qnb;

/// <summary>
/// The Key here is the same string used to resolve the keyed health analyzer and error factory in
/// the constructor.
/// </summary>
[SystemDefinition(Id = "d57d3016-4b2e-4bcb-b96f-aea68e18c3b8", Key = "qnbfinansbank", Name = "QNBFinansBank")]
public class QnbSystem : SystemBase, ICardPaymentModule,
    I3dSecureCardModule, IReversePaymentModule, ICardProvisioningModule, IRewardModule,
    IMdStatusValidationModule
{
    /// <summary>
    /// Stays null until SetSystemParameters assigns it. Every operation dereferences it, so a call
    /// made earlier throws NullReferenceException. Assigning new parameters changes all later calls
    /// on this instance.
    /// </summary>
    QnbSystemParameters _parameters = null!;
    private readonly ILogger? _logger;
    private readonly QnbXmlSystemClient _sender;
    private readonly ISystemHealthAnalyzer _healthAnalyzer;
    private readonly ISystemErrorFactory _systemErrorFactory;

    /// <summary>
    /// The logger is optional and is only used when an order inquiry fails.
    /// </summary>
    public QnbSystem(QnbXmlSystemClient sender, ILoggerFactory? loggerFactory,
        [FromKeyedServices("qnbfinansbank")] ISystemHealthAnalyzer healthAnalyzer,
        [FromKeyedServices("qnbfinansbank")] ISystemErrorFactory systemErrorFactory)
    {
        _logger = loggerFactory?.CreateLogger<QnbSystem>();
        _sender = sender;
        _healthAnalyzer = healthAnalyzer;
        _systemErrorFactory = systemErrorFactory;
    }

    /// <summary>
    /// Compared with the ProcReturnCode element of each XML response.
    /// </summary>
    const string SUCCESS_CODE = "00";

    /// <summary>
    /// The request hash concatenates the values of these keys in exactly this order. Reordering or
    /// changing the list gives a different hash, and every key must exist in the inputs dictionary
    /// or the lookup throws KeyNotFoundException.
    /// </summary>
    static readonly string[] SecurePayHashKeys =
    [
        "MbrId", "OrderId", "PurchAmount", "OkUrl", "FailUrl", "TxnType", "InstallmentCount", "Rnd"
    ];


    /// <summary>
    /// Element on an XDocument only matches the root, so a root not named PayforResponse, or a
    /// missing ProcReturnCode, gives false instead of throwing.
    /// </summary>
    private static bool IsSuccessCodeFromXmlResponse(XDocument xDoc) =>
        xDoc.Element("PayforResponse")?.Element("ProcReturnCode")?.Value == SUCCESS_CODE;

    /// <summary>
    /// Builds a new attributes object on every access.
    /// </summary>
    public override SystemAttributes Attributes => new()
    {
        DirectPayment = true,
        RewardQuery = true,
        SecurePayment = true,
        TransactionStatusQuery = true,
        ParametersTypeDefinition = typeof(QnbSystemParameters)
    };

    /// <summary>
    /// Single payment is sent as 0. For example, null gives "0", 1 gives "0", and 3 gives "3". Any
    /// other value, including 0 or a negative number, passes through unchanged.
    /// </summary>
    private static string GetQNBNormalizedInstallment(int? installment)
    {
        var val = installment == null || installment == 1 ? 0 : installment.Value;
        return val.ToString();
    }

    /// <summary>
    /// Makes no network call: the result is computed synchronously and wrapped with
    /// Task.FromResult. Rnd is 16 random characters made URL-friendly and goes into the hash.
    /// </summary>
    public Task<Order.RedirectionPaymentForm> Create3dPaymentAsync(Order.OrderRequest model)
    {
        var randomString = RandomString.MakeUrlFriendly(RandomString.Create(16));

        // Any charge type other than Auth becomes PreAuth. Expiry joins a zero-padded month with
        // characters 3 and 4 of the year, so month 7 of 2027 becomes "0727". A year with fewer
        // than four digits makes Substring throw. Lang defaults to "TR" when no language is given.
        var inputs = new Dictionary<string, object>
        {
            { "MbrId", _parameters.MbrId },
            { "MerchantID", _parameters.MerchantId },
            { "UserCode", _parameters.UserCode },
            { "UserPass", _parameters.UserPass },
            { "SecureType", "3DModel" },
            { "TxnType", model.ChargeType == Order.OrderChargeType.Auth ? "Auth" : "PreAuth" },
            { "InstallmentCount", GetQNBNormalizedInstallment(model.Installment) },
            { "Currency", model.Currency.Number.ToString() },
            { "OkUrl", model.ReturnURL.AddQuery("status", "success").ToString() },
            { "FailUrl", model.ReturnURL.AddQuery("status", "fail").ToString() },
            { "OrderId", model.OrderId },
            { "PurchAmount", model.TotalAmount.ToString(CultureInfo.InvariantCulture) },
            { "Lang", (model.TwoLetterLanguage ?? "tr").ToUpper() },
            { "Pan", model.CreditCard.CardNumber },
            { "Cvv2", model.CreditCard.Cvv },
            { "Expiry", model.CreditCard.ExpireMonth.ToString().PadLeft(2, '0') + model.CreditCard.ExpireYear.ToString().Substring(2, 2) },
            { "Rnd", randomString }
        };

        // The hash is SHA1 over the eight hash-key values joined with no separator, followed by
        // MerchantPass, then Base64-encoded. Values are strings here, so Concat joins their text
        // directly.
        var newHash = Hash.SHA1(string.Concat(string.Concat(
            SecurePayHashKeys.Select(key => inputs[key])), _parameters.MerchantPass)).ToBase64();
        // Added only after hashing, so the hash never covers itself.
        inputs.Add("Hash", newHash);

        
        // Every input, including the card number and CVV, becomes a field of the form posted to
        // SecurePaymentUrl.
        var htmlContent = new FormBuilder(_parameters.SecurePaymentUrl, HttpMethod.Post.Method)
            .AddInputFromModel(inputs).Build();
        
        // Success here only means the form was built. The gateway has not been contacted yet, so
        // the diagnostics are empty.
        var response = new Order.RedirectionPaymentForm()
        {
            Content = htmlContent, Success = true,Diagnostics = SystemDiagnostics.Empty
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// The form holds the fields posted back to ReturnURL. If any key read below is missing, the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    public async Task<Order.OrderResponse> Complete3dPaymentAsync(Order.OrderRequest model,
        Dictionary<string, string> form)
    {
        // The expected hash joins MerchantId, MerchantPass, OrderId, AuthCode, ProcReturnCode,
        // 3DStatus, ResponseRnd and UserCode. OrderId comes from the model, not the form, so a
        // callback for a different order fails the check.
        var sendHash = Hash.SHA1(_parameters.MerchantId +
                        _parameters.MerchantPass +
                        model.OrderId +
                        form["AuthCode"] +
                        form["ProcReturnCode"] +
                        form["3DStatus"] +
                        form["ResponseRnd"] +
                        _parameters.UserCode).ToBase64();

        var formHash = form["ResponseHash"];

        // Plain ordinal comparison of the two Base64 strings, so any difference in case or padding
        // counts as a mismatch.
        if (sendHash != formHash)
        {
            // On a mismatch no request is sent, and the posted fields are returned so the caller
            // can inspect them.
            return new Order.OrderResponse
            {
                Success = false,
                Error = new SystemError { Message = "Hash is invalid" },
                ResponseAsDictionary = form.Select(x => new XmlNodePath() { Name = x.Key, Value = x.Value }).ToList()
            };
        }

        // The final request carries no card data or amount. It refers to the first step only
        // through RequestGuid and OrderId.
        var reqElement = new XElement("PayforRequest",
            new XElement("RequestGuid", form["RequestGuid"]),
            new XElement("UserCode", _parameters.UserCode),
            new XElement("UserPass", _parameters.UserPass),
            new XElement("OrderId", model.OrderId),
            new XElement("SecureType", "3DModelPayment"));

        var systemResponse = await _sender.ExecuteAsync(_parameters.Host, reqElement);

        // There is no try/catch here, unlike InquiryOrderAsync. A non-XML body makes Parse throw,
        // and the exception reaches the caller.
        var xmlDoc = XDocument.Parse(systemResponse.ResponseContent);
        var systemResponseAsDict = Xml2Dictionary.Convert(systemResponse.ResponseContent);

        // Error is built from the response whether or not Success is true. The health lookup runs
        // only after the gateway has answered.
        var response = new Order.OrderResponse()
        {
            Content = systemResponse.ResponseContent,
            ResponseAsDictionary = systemResponseAsDict,
            Success = IsSuccessCodeFromXmlResponse(xmlDoc),
            Error = _systemErrorFactory.Create(systemResponseAsDict,systemResponse),
            Diagnostics = new SystemDiagnostics
            {
                Elapsed = systemResponse.Elapsed,
                SystemHealth = await _healthAnalyzer.GetAsync(systemResponseAsDict)
            }
        };

        return response;
    }

    /// <summary>
    /// Non-3D payment sent in one request: MOTO is fixed at 0, and Lang comes from the current
    /// thread culture rather than from the order.
    /// </summary>
    public async Task<Order.OrderResponse> PayAsync(Order.OrderRequest order)
    {
        var reqElement = new XElement("PayforRequest",
            new XElement("MbrId", _parameters.MbrId),
            new XElement("MerchantID", _parameters.MerchantId),
            new XElement("UserCode", _parameters.UserCode),
            new XElement("UserPass", _parameters.UserPass),
            new XElement("OrderId", order.OrderId),
            new XElement("TxnType", order.ChargeType == Order.OrderChargeType.Auth ? "Auth" : "PreAuth"),
            new XElement("SecureType", "NonSecure"),
            new XElement("Pan", order.CreditCard.CardNumber),
            new XElement("Expiry", order.CreditCard.ExpireMonth.ToString().PadLeft(2, '0') +
                                   order.CreditCard.ExpireYear.ToString().Substring(2, 2)),
            new XElement("Cvv2", order.CreditCard.Cvv),
            new XElement("PurchAmount", order.TotalAmount.ToString(CultureInfo.InvariantCulture)),
            new XElement("Currency", order.Currency.Number),
            new XElement("InstallmentCount", GetQNBNormalizedInstallment(order.Installment)),
            new XElement("MOTO", 0),
            new XElement("Lang", CultureInfo.CurrentCulture.TwoLetterISOLanguageName.ToUpper())
        );

        // BonusAmount is appended at the end of the request, and only when the order carries a
        // reward amount.
        if (order.Reward.TryGetRewardAmount(out var rewardAmount))
        {
            reqElement.Add(
                new XElement("BonusAmount", rewardAmount.ToString(CultureInfo.InvariantCulture))
            );
        }
        
        var systemResponse = await _sender.ExecuteAsync(_parameters.Host, reqElement);

        var xmlDoc = XDocument.Parse(systemResponse.ResponseContent);
        var systemResponseAsDict = Xml2Dictionary.Convert(xmlDoc);


        var response = new Order.OrderResponse()
        {
            Content = systemResponse.ResponseContent,
            ResponseAsDictionary = systemResponseAsDict,
            Success = IsSuccessCodeFromXmlResponse(xmlDoc),
            Error = _systemErrorFactory.Create(systemResponseAsDict,systemResponse),
            Diagnostics = new SystemDiagnostics
            {
                Elapsed = systemResponse.Elapsed,
                SystemHealth = await _healthAnalyzer.GetAsync(systemResponseAsDict)
            }
        };

        return response;
    }

    /// <summary>
    /// Captures an earlier pre-authorisation, referring to it by OrgOrderId with TxnType PostAuth.
    /// Unlike the 3D path, Lang has no fallback when TwoLetterLanguage is null.
    /// </summary>
    public async Task<ProvisionCommitResponse> ProvisionCommitAsync(ProvisionCommitModel model)
    {
        var reqElement = new XElement("PayforRequest",
            new XElement("MbrId", _parameters.MbrId),
            new XElement("MerchantID", _parameters.MerchantId),
            new XElement("UserCode", _parameters.UserCode),
            new XElement("UserPass", _parameters.UserPass),
            new XElement("OrgOrderId", model.OrderId),
            new XElement("SecureType", "NonSecure"),
            new XElement("TxnType", "PostAuth"),
            new XElement("PurchAmount", model.Amount.ToString(CultureInfo.InvariantCulture)),
            new XElement("Currency", model.Currency.Number.ToString()),
            new XElement("Lang", model.TwoLetterLanguage.ToUpper())
        );
        var systemResponse = await _sender.ExecuteAsync(_parameters.Host, reqElement);

        var xmlDoc = XDocument.Parse(systemResponse.ResponseContent);
        var systemResponseAsDict = Xml2Dictionary.Convert(xmlDoc);


        var response = new ProvisionCommitResponse()
        {
            Content = systemResponse.ResponseContent,
            Success = IsSuccessCodeFromXmlResponse(xmlDoc),
            ResponseAsDictionary = systemResponseAsDict,
            Error = _systemErrorFactory.Create(systemResponseAsDict,systemResponse),
            Diagnostics = new SystemDiagnostics
            {
                Elapsed = systemResponse.Elapsed,
                SystemHealth = await _healthAnalyzer.GetAsync(systemResponseAsDict)
            }
        };

        return response;
    }

    /// <summary>
    /// Refunds the given amount against the original order; the language is always sent as TR.
    /// </summary>
    public async Task<RefundResponse> RefundAsync(RefundRequest model)
    {
        var reqElement = new XElement("PayforRequest",
            new XElement("MbrId", _parameters.MbrId),
            new XElement("MerchantID", _parameters.MerchantId),
            new XElement("UserCode", _parameters.UserCode),
            new XElement("UserPass", _parameters.UserPass),
            new XElement("OrgOrderId", model.OrderId),
            new XElement("SecureType", "NonSecure"),
            new XElement("TxnType", "Refund"),
            new XElement("PurchAmount", model.Amount.ToString(CultureInfo.InvariantCulture)),
            new XElement("Currency", model.Currency.Number.ToString()),
            new XElement("Lang", "TR")
        );
        var response = await _sender.ExecuteAsync(_parameters.Host, reqElement);

        var xmlDoc = XDocument.Parse(response.ResponseContent);
        var systemResponseAsDict = Xml2Dictionary.Convert(xmlDoc);


        var rResponse = new RefundResponse()
        {
            Content = response.ResponseContent,
            Success = IsSuccessCodeFromXmlResponse(xmlDoc),
            ResponseAsDictionary = systemResponseAsDict,
            Error = _systemErrorFactory.Create(systemResponseAsDict,response),
            Diagnostics = new SystemDiagnostics
            {
                Elapsed = response.Elapsed,
                SystemHealth = await _healthAnalyzer.GetAsync(systemResponseAsDict)
            }
        };

        return rResponse;
    }

    /// <summary>
    /// Throws InvalidCastException if the parameters are not a QnbSystemParameters.
    /// </summary>
    public override void SetSystemParameters(SystemParametersBase parameters) =>
        _parameters = (QnbSystemParameters)parameters;


    /// <summary>
    /// A void sends no amount; it cancels the original transaction named by OrgOrderId.
    /// </summary>
    public async Task<VoidResponse> VoidAsync(VoidRequest model)
    {
        var reqElement = new XElement("PayforRequest",
            new XElement("MbrId", _parameters.MbrId),
            new XElement("MerchantID", _parameters.MerchantId),
            new XElement("UserCode", _parameters.UserCode),
            new XElement("UserPass", _parameters.UserPass),
            new XElement("OrgOrderId", model.OrderId),
            new XElement("SecureType", "NonSecure"),
            new XElement("TxnType", "Void"),
            new XElement("Currency", model.Currency.Number),
            new XElement("Lang", "TR")
        );
        var response = await _sender.ExecuteAsync(_parameters.Host, reqElement);

        var xmlDoc = XDocument.Parse(response.ResponseContent);
        var systemResponseAsDict = Xml2Dictionary.Convert(xmlDoc);


        var rResponse = new VoidResponse()
        {
            Content = response.ResponseContent,
            Success = IsSuccessCodeFromXmlResponse(xmlDoc),
            ResponseAsDictionary = systemResponseAsDict,
            Error = _systemErrorFactory.Create(systemResponseAsDict,response),
            Diagnostics = new SystemDiagnostics
            {
                Elapsed = response.Elapsed,
                SystemHealth = await _healthAnalyzer.GetAsync(systemResponseAsDict)
            }
        };

        return rResponse;
    }

    /// <summary>
    /// Answered locally without contacting the gateway.
    /// </summary>
    public Task<RewardQueryResult> RewardQueryAsync(RewardQuery query)
        => Task.FromResult(RewardQueryResult.NoSupport);

    /// <summary>
    /// Unlike the other operations, any exception from building, sending or parsing is caught and
    /// turned into ErrorOnQuery.
    /// </summary>
    public async Task<OrderStatusResult> InquiryOrderAsync(OrderStatusQuery query)
    {
        try
        {
            var reqElement = new XElement("PayforRequest",
                new XElement("MbrId", _parameters.MbrId),
                new XElement("MerchantID", _parameters.MerchantId),
                new XElement("UserCode", _parameters.UserCode),
                new XElement("UserPass", _parameters.UserPass),
                new XElement("OrgOrderId", query.OrderId),
                new XElement("SecureType", "Inquiry"),
                new XElement("TxnType", "OrderInquiry"),
                new XElement("Lang", "TR")
        );

            var response = await _sender.ExecuteAsync(_parameters.Host, reqElement);

            var xmlDoc = XDocument.Parse(response.ResponseContent);
            var systemResponseAsDict = Xml2Dictionary.Convert(response.ResponseContent);


            // ResultType Success only means the query finished. Whether the gateway accepted it is
            // reported separately in Success.
            var rResponse = new OrderStatusResult()
            {
                ResultType = ResultType.Success,
                Success = IsSuccessCodeFromXmlResponse(xmlDoc),
                ResponseAsDictionary = systemResponseAsDict
            };

            return rResponse;
        }
        catch (Exception e)
        {
            // The query object is logged with a structured placeholder, and only when a logger
            // factory was supplied.
            _logger?.LogError(e, "Error in the Transaction Inquiry. {@model}", query);
            return OrderStatusResult.ErrorOnQuery;
        }
    }


    /// <summary>
    /// Every access returns the same shared validator instance.
    /// </summary>
    public IMdStatusValidator MdStatusValidator => QnbMdValidator.Instance;
}
