using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.MdStatus;
using Telbeto.PaymentSystem.Sdk.SystemHealth;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.PaymentSystem.Sdk.Types.OrderCheck;
using Telbeto.PaymentSystem.Sdk.Types.Provision;
using Telbeto.PaymentSystem.Sdk.Types.ReversePayment;
using Telbeto.Utility.Xml;
using static Telbeto.PaymentSystem.Qnb.Tests.QnbSystemTests;

namespace Telbeto.PaymentSystem.Qnb.Tests;

/// <summary>The calls that talk to the bank, through the stand-in gateway on a free 127.0.0.1 port.</summary>
public class QnbGatewayTests(QnbGatewayTests.Gateway gateway) : IClassFixture<QnbGatewayTests.Gateway>
{
    /// <summary>
    /// Started once before the class's first test and disposed after its last, through
    /// IAsyncLifetime.
    /// </summary>
    public class Gateway : IAsyncLifetime
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; after StartAsync, Urls reports the bound address,
        /// which System reads.
        /// </summary>
        readonly WebApplication _app = QnbGateway.Build(["--urls", "http://127.0.0.1:0"]);

        public Task InitializeAsync() => _app.StartAsync();

        public Task DisposeAsync() => _app.DisposeAsync().AsTask();

        public QnbSystem System(string? host = null)
        {
            var parameters = _app.Configuration.GetSection("Merchant").Get<QnbSystemParameters>()!;
            parameters.Host = host ?? _app.Urls.First() + "/Gateway/XmlGate.aspx";
            parameters.SecurePaymentUrl = _app.Urls.First() + "/Gateway/Default.aspx";
            return Resolve(parameters);
        }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh system on the same running
    /// gateway.
    /// </summary>
    readonly QnbSystem _system = gateway.System();

    static string NewId() => Guid.NewGuid().ToString("N");

    static string? ProcReturnCode(List<XmlNodePath> nodes) =>
        nodes.TryGetXmlNodePathValue("PayforResponse.ProcReturnCode", out var code) ? code : null;

    /// <summary>
    /// Binds port 0 to learn a free port, then stops listening, leaving a URL where nothing accepts
    /// connections.
    /// </summary>
    internal static string ClosedPortUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}/Gateway/XmlGate.aspx";
    }

    [Fact]
    public async Task PayAsync_approves_a_good_card_and_declines_one_that_fails_the_luhn_check()
    {
        var approved = await _system.PayAsync(Order(NewId()));
        Assert.Equal(("00", true, SystemHealthStatus.Online), (ProcReturnCode(approved.ResponseAsDictionary), approved.Success, approved.Diagnostics.SystemHealth));
        Assert.Null(approved.Error);

        var declined = await _system.PayAsync(Order(NewId(), "4155650100416112"));
        Assert.False(declined.Success);
        Assert.Equal(("14", "Invalid card number"), (declined.Error?.Code, declined.Error?.Message));
    }

    [Fact]
    public async Task A_reward_is_sent_as_BonusAmount_and_the_inquiry_reports_the_order()
    {
        var order = Order(NewId());
        order.Installment = 3;
        order.ChargeType = OrderChargeType.PreAuth;
        order.Reward.Amount = 10.25m;
        Assert.True((await _system.PayAsync(order)).Success);

        var inquiry = await _system.InquiryOrderAsync(new OrderStatusQuery { OrderId = order.OrderId });

        Assert.Equal((ResultType.Success, true), (inquiry.ResultType, inquiry.Success));
        Assert.Contains(inquiry.ResponseAsDictionary, node => node is { Name: "PayforResponse.BonusAmount", Value: "10.25" });
        Assert.Contains(inquiry.ResponseAsDictionary, node => node is { Name: "PayforResponse.TxnType", Value: "PreAuth" });
    }

    [Fact]
    public async Task InquiryOrderAsync_of_an_unreachable_bank_answers_ErrorOnQuery()
    {
        var inquiry = await gateway.System(ClosedPortUrl()).InquiryOrderAsync(new OrderStatusQuery { OrderId = NewId() });

        Assert.Equal(ResultType.ErrorOnQuery, inquiry.ResultType);
    }

    [Fact]
    public async Task ProvisionCommitAsync_commits_a_pre_authorisation_once()
    {
        var order = Order(NewId());
        order.ChargeType = OrderChargeType.PreAuth;
        await _system.PayAsync(order);
        // 90 is within the 100.50 pre-authorised, so only the Committed flag makes the second
        // commit fail.
        var commit = new ProvisionCommitModel { OrderId = order.OrderId, Amount = 90m, Currency = order.Currency };

        var committed = await _system.ProvisionCommitAsync(commit);
        Assert.True(committed.Success);
        var again = await _system.ProvisionCommitAsync(commit);
        Assert.Equal((false, "12"), (again.Success, again.Error?.Code));
    }

    [Fact]
    public async Task RefundAsync_returns_at_most_what_is_left_of_the_sale()
    {
        var order = Order(NewId());
        await _system.PayAsync(order);

        // The sale leaves 100.50; the first 60 brings it to 40.50, so the second 60 exceeds what
        // is left.
        var request = new RefundRequest { OrderId = order.OrderId, Amount = 60m, Currency = order.Currency };

        Assert.True((await _system.RefundAsync(request)).Success);
        var beyond = await _system.RefundAsync(request);
        Assert.Equal((false, "12"), (beyond.Success, beyond.Error?.Code));
    }

    [Fact]
    public async Task VoidAsync_cancels_an_order_once()
    {
        var order = Order(NewId());
        await _system.PayAsync(order);
        var request = new VoidRequest { OrderId = order.OrderId, Currency = order.Currency };

        Assert.True((await _system.VoidAsync(request)).Success);
        var again = await _system.VoidAsync(request);
        Assert.Equal((false, "12"), (again.Success, again.Error?.Code));
    }

    [Fact]
    public async Task A_3d_secure_payment_runs_from_the_form_to_the_bank_and_back()
    {
        var order = Order(NewId());
        var (securePage, fields) = ReadForm((await _system.Create3dPaymentAsync(order)).Content);

        using var http = new HttpClient();
        var page = await http.PostAsync(securePage, new FormUrlEncodedContent(fields));
        var (returnUrl, answer) = ReadForm(await page.Content.ReadAsStringAsync());

        Assert.Equal(fields["OkUrl"], returnUrl);
        Assert.True(_system.MdStatusValidator.Validate(ThreeDSecureType.ThreeDPay, answer).IsSuccess);
        var paid = await _system.Complete3dPaymentAsync(order, answer);
        Assert.Equal(("00", true), (ProcReturnCode(paid.ResponseAsDictionary), paid.Success));
    }

    [Fact]
    public async Task XmlSystemClient_answers_500_and_no_content_when_the_bank_is_unreachable()
    {
        var client = Services().GetRequiredService<QnbXmlSystemClient>();

        var response = await client.ExecuteAsync(ClosedPortUrl(), new System.Xml.Linq.XElement("PayforRequest"),
            new Dictionary<string, string> { ["X-Request-Id"] = "1" });

        Assert.Equal((500, string.Empty), (response.StatusCode, response.ResponseContent));
    }
}
