/*
 * Checks QnbSystem and its keyed services with fixed test parameters. It also supplies the helpers
 * that QnbGatewayTests imports: a fresh container, keyed resolution with parameters, a sample
 * order and an HTML form reader. Several tests recompute what the bank side would, such as the 3D
 * request hash.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.MdStatus;
using Telbeto.PaymentSystem.Sdk.SystemHealth;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.Reward;
using Telbeto.Utility.Xml;

namespace Telbeto.PaymentSystem.Qnb.Tests;

public class QnbSystemTests
{
    /// <summary>
    /// Each call builds a new provider and scope, so nothing resolved is shared between calls.
    /// </summary>
    internal static IServiceProvider Services() =>
        new ServiceCollection().AddLogging().AddQNBFinansbankSystem().BuildServiceProvider().CreateScope().ServiceProvider;

    internal static QnbSystem Resolve(QnbSystemParameters parameters)
    {
        // Throws if nothing is registered under the key. IsType then fails the test unless the
        // system is a QnbSystem, and returns it typed.
        var system = Services().GetRequiredKeyedService<SystemBase>("qnbfinansbank");
        system.SetSystemParameters(parameters);
        return Assert.IsType<QnbSystem>(system);
    }

    static QnbSystemParameters Parameters() => new()
    {
        MerchantId = "1000000001", MerchantPass = "merchant-pass", UserCode = "API_USER", UserPass = "user-pass",
        SecurePaymentUrl = "http://127.0.0.1:1/Gateway/Default.aspx"
    };

    /// <summary>
    /// The expiry is January two years ahead, so it never counts as expired; 100.50 is the amount
    /// the refund and commit tests count against.
    /// </summary>
    internal static OrderRequest Order(string orderId, string cardNumber = "4155650100416111") => new()
    {
        OrderId = orderId, TotalAmount = 100.50m, Installment = 1, Currency = new Currency { Number = 949 },
        ReturnURL = new Uri("http://127.0.0.1:1/return"),
        CreditCard = new CreditCard { CardNumber = cardNumber, Cvv = "715", ExpireMonth = 1, ExpireYear = DateTime.Now.Year + 2 }
    };

    /// <summary>The action and the inputs of the first form of an HTML page.</summary>
    internal static (string action, Dictionary<string, string> fields) ReadForm(string html) =>
        (WebUtility.HtmlDecode(Regex.Match(html, "action=\"([^\"]*)\"").Groups[1].Value),
            Regex.Matches(html, "name=\"([^\"]*)\" value=\"([^\"]*)\"")
                .ToDictionary(m => WebUtility.HtmlDecode(m.Groups[1].Value), m => WebUtility.HtmlDecode(m.Groups[2].Value)));

    /// <summary>
    /// Gives the same hash as Hash.SHA1 followed by ToBase64, computed without them.
    /// </summary>
    internal static string Sha1Base64(string value) => Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(value)));

    [Fact]
    public void Resolves_under_its_key_with_its_parameters_type()
    {
        // Expects Attributes to name QnbSystemParameters as the parameters type.
        Assert.Equal(typeof(QnbSystemParameters), Resolve(Parameters()).Attributes.ParametersTypeDefinition);
    }

    [Fact]
    public async Task Create3dPayment_gives_a_form_to_the_secure_page_with_a_hash_the_bank_can_recompute()
    {
        var parameters = Parameters();
        var (action, fields) = ReadForm((await Resolve(parameters).Create3dPaymentAsync(Order("3D-1"))).Content);

        Assert.Equal(parameters.SecurePaymentUrl, action);
        // The return URL gains status=success as its only query pair.
        Assert.Equal("http://127.0.0.1:1/return?status=success", fields["OkUrl"]);
        // An installment count of 1 is expected as "0".
        Assert.Equal("0", fields["InstallmentCount"]);
        var hashed = string.Concat(new[] { "MbrId", "OrderId", "PurchAmount", "OkUrl", "FailUrl", "TxnType", "InstallmentCount", "Rnd" }
            .Select(key => fields[key])) + parameters.MerchantPass;
        Assert.Equal(Sha1Base64(hashed), fields["Hash"]);
    }

    [Fact]
    public async Task Complete3dPayment_refuses_a_response_hash_that_does_not_match()
    {
        var form = new Dictionary<string, string>
        {
            ["AuthCode"] = "", ["ProcReturnCode"] = "00", ["3DStatus"] = "1", ["ResponseRnd"] = "abc", ["ResponseHash"] = "forged"
        };

        var response = await Resolve(Parameters()).Complete3dPaymentAsync(Order("3D-2"), form);

        Assert.False(response.Success);
        Assert.Equal("Hash is invalid", response.Error?.Message);
    }

    [Fact]
    public void MdStatusValidator_accepts_only_the_eci_of_the_type()
    {
        var validator = Resolve(Parameters()).MdStatusValidator;

        // Key case does not matter, since both "eci" here and "Eci" below are read. ThreeDPay
        // accepts 02, while ThreeD rejects 05 and 07.
        Assert.True(validator.Validate(ThreeDSecureType.ThreeDPay, new() { ["eci"] = "02", ["ErrMsg"] = "" }).IsSuccess);
        Assert.False(validator.Validate(ThreeDSecureType.ThreeD, new() { ["Eci"] = "05", ["ErrMsg"] = "" }).IsSuccess);
        // With no Eci and an ErrMsg, the failure message is that text.
        Assert.Equal("Not enrolled", validator.Validate(ThreeDSecureType.ThreeD, new() { ["ErrMsg"] = "Not enrolled" }).Message);
        Assert.Equal("Not enrolled", validator.Validate(ThreeDSecureType.ThreeD, new() { ["errmsg"] = "Not enrolled" }).Message);
        Assert.False(validator.Validate(ThreeDSecureType.ThreeD, new() { ["Eci"] = "07" }).IsSuccess);
    }

    [Fact]
    public void ErrorFactory_maps_a_return_code_other_than_00()
    {
        var factory = Services().GetRequiredKeyedService<ISystemErrorFactory>("qnbfinansbank");

        // Code 00 yields no error at all.
        Assert.Null(factory.Create(Xml2Dictionary.Convert("<PayforResponse><ProcReturnCode>00</ProcReturnCode></PayforResponse>")));
        var error = factory.Create(Xml2Dictionary.Convert("<PayforResponse><ProcReturnCode>05</ProcReturnCode><ErrMsg>Red</ErrMsg></PayforResponse>"),
            new ExecuteResponse { StatusCode = 200 });
        // The HTTP status comes from the ExecuteResponse, with 200 becoming HttpStatusCode.OK.
        Assert.Equal(("05", "Red", HttpStatusCode.OK), (error?.Code, error?.Message, error?.HttpStatusCode));
    }

    [Fact]
    public async Task HealthAnalyzer_reads_system_codes_as_down()
    {
        var analyzer = Services().GetRequiredKeyedService<ISystemHealthAnalyzer>("qnbfinansbank");
        Task<SystemHealthStatus> Health(string xml) => analyzer.GetAsync(Xml2Dictionary.Convert($"<PayforResponse>{xml}</PayforResponse>"));

        // Only these codes read as Down here; any other code, or no ProcReturnCode, reads as
        // Online.
        foreach (var code in new[] { "91", "92", "95", "96" })
            Assert.Equal(SystemHealthStatus.Down, await Health($"<ProcReturnCode>{code}</ProcReturnCode>"));
        Assert.Equal(SystemHealthStatus.Online, await Health("<ProcReturnCode>05</ProcReturnCode>"));
        Assert.Equal(SystemHealthStatus.Online, await Health("<ErrMsg>none</ErrMsg>"));
    }

    [Fact]
    public async Task RewardQuery_answers_no_support()
    {
        // Expects the same shared instance, not an equal copy.
        Assert.Same(RewardQueryResult.NoSupport, await Resolve(Parameters()).RewardQueryAsync(new RewardQuery()));
    }
}
