// Stand-in for QNB Finansbank's virtual POS, for local runs and tests only: it is not the bank. It serves the XML gate
// (Gateway/XmlGate.aspx) and the 3D page (Gateway/Default.aspx) for the one merchant in appsettings.json, with the
// orders kept in memory. Start: dotnet run --project stubs/QnbGateway -- --urls http://127.0.0.1:5080
using System.Globalization;
using System.Xml.Linq;
using Telbeto.Utility.Misc;
using Telbeto.Utility.Security;

QnbGateway.Build(args).Run();

public static class QnbGateway
{
    static readonly (string Code, string Message) Approved = ("00", "");

    record Order(string OrderId, string TxnType, decimal Amount, string BonusAmount)
    {
        public decimal Left { get; set; } = TxnType == "Auth" ? Amount : 0;
        public bool Committed { get; set; }
        public bool Voided { get; set; }
    }

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var merchant = app.Configuration.GetSection("Merchant");
        var orders = new Dictionary<string, Order>();
        var pending = new Dictionary<string, Order>();

        app.MapPost("/Gateway/XmlGate.aspx", async (HttpRequest request) =>
        {
            var req = (await XDocument.LoadAsync(request.Body, LoadOptions.None, default)).Root!;
            string F(string name) => req.Element(name)?.Value ?? "";
            (string Code, string Message) result;
            Order? order;
            lock (orders)
            {
                orders.TryGetValue(F("OrgOrderId"), out order);
                result = Decide(F, orders, pending, merchant, order);
            }
            var response = new XElement("PayforResponse",
                new XElement("OrderId", F("OrderId") + F("OrgOrderId")),
                new XElement("AuthCode", result.Code == "00" ? Random.Shared.Next(100000, 999999).ToString() : ""),
                new XElement("TransId", Guid.NewGuid().ToString("N")),
                new XElement("ProcReturnCode", result.Code),
                new XElement("ErrMsg", result.Message));
            if (F("SecureType") == "Inquiry" && order != null)
                response.Add(new XElement("TxnType", order.TxnType), new XElement("PurchAmount", order.Amount),
                    new XElement("BonusAmount", order.BonusAmount), new XElement("Voided", order.Voided));
            return Results.Content(response.ToString(), "application/xml");
        });

        app.MapPost("/Gateway/Default.aspx", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string F(string name) => form[name].ToString();
            var hash = Hash.SHA1(string.Concat(new[] { "MbrId", "OrderId", "PurchAmount", "OkUrl", "FailUrl", "TxnType", "InstallmentCount", "Rnd" }
                .Select(F)) + merchant["MerchantPass"]).ToBase64();
            (string Code, string Message) result = hash != F("Hash") ? ("99", "Hash is invalid") : CardError(F("Pan"), F("Expiry")) ?? Approved;
            var answer = new Dictionary<string, object> { ["OrderId"] = F("OrderId"), ["ProcReturnCode"] = result.Code, ["ErrMsg"] = result.Message };
            if (result != Approved)
                return Results.Content(new FormBuilder(F("FailUrl"), "POST").AddInputFromModel(answer).Build(), "text/html");

            var requestGuid = Guid.NewGuid().ToString();
            lock (orders)
                pending[requestGuid] = new Order(F("OrderId"), F("TxnType"), decimal.Parse(F("PurchAmount"), CultureInfo.InvariantCulture), "");
            answer["AuthCode"] = "";
            answer["3DStatus"] = "1";
            answer["ResponseRnd"] = Guid.NewGuid().ToString("N");
            answer["RequestGuid"] = requestGuid;
            answer["Eci"] = F("Pan").StartsWith('4') ? "05" : "02"; // Visa 05, Mastercard 02
            answer["ResponseHash"] = Hash.SHA1(string.Concat(merchant["MerchantId"], merchant["MerchantPass"], string.Concat(
                new[] { "OrderId", "AuthCode", "ProcReturnCode", "3DStatus", "ResponseRnd" }.Select(key => answer[key])), merchant["UserCode"])).ToBase64();
            return Results.Content(new FormBuilder(F("OkUrl"), "POST").AddInputFromModel(answer).Build(), "text/html");
        });
        return app;
    }

    static (string Code, string Message) Decide(Func<string, string> F, Dictionary<string, Order> orders,
        Dictionary<string, Order> pending, IConfiguration merchant, Order? org)
    {
        if (F("UserCode") != merchant["UserCode"] || F("UserPass") != merchant["UserPass"])
            return ("99", "Invalid user or password");
        var amount = decimal.TryParse(F("PurchAmount"), CultureInfo.InvariantCulture, out var value) ? value : 0;
        switch (F("SecureType"), F("TxnType"))
        {
            case ("NonSecure", "Auth" or "PreAuth"):
                if (CardError(F("Pan"), F("Expiry")) is { } cardError)
                    return cardError;
                if (orders.ContainsKey(F("OrderId")))
                    return ("12", "Order already exists");
                orders[F("OrderId")] = new Order(F("OrderId"), F("TxnType"), amount, F("BonusAmount"));
                return Approved;
            case ("NonSecure", "PostAuth"):
                if (org is not { TxnType: "PreAuth", Committed: false, Voided: false } || amount > org.Amount)
                    return ("12", "No open pre-authorisation for this amount");
                org.Committed = true;
                org.Left = amount;
                return Approved;
            case ("NonSecure", "Refund"):
                if (org is null || org.Voided || amount > org.Left)
                    return ("12", "Amount exceeds what is left of the sale");
                org.Left -= amount;
                return Approved;
            case ("NonSecure", "Void"):
                if (org is null || org.Voided)
                    return ("12", "No order to void");
                org.Voided = true;
                return Approved;
            case ("Inquiry", "OrderInquiry"):
                return org is null ? ("12", "Order not found") : Approved;
            case ("3DModelPayment", _):
                if (!pending.Remove(F("RequestGuid"), out var paid) || paid.OrderId != F("OrderId") || orders.ContainsKey(paid.OrderId))
                    return ("12", "No 3D authentication for this order");
                orders[paid.OrderId] = paid;
                return Approved;
        }
        return ("12", "Unsupported transaction");
    }

    /// <summary>A card number that fails the Luhn check or an expiry (MMyy) in the past.</summary>
    static (string Code, string Message)? CardError(string pan, string expiry)
    {
        var luhn = pan.Length is >= 12 and <= 19 && pan.All(char.IsAsciiDigit) &&
                   pan.Reverse().Select((digit, i) => (digit - '0') * (i % 2 + 1)).Sum(d => d / 10 + d % 10) % 10 == 0;
        if (!luhn)
            return ("14", "Invalid card number");
        if (!DateTime.TryParseExact(expiry, "MMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var month) ||
            month.AddMonths(1) <= DateTime.Today)
            return ("54", "Expired card");
        return null;
    }
}
