// Does the platform's part: registers the QNB system, resolves it by its key, hands it the merchant parameters of
// appsettings.json and pays the order given on the command line through ICardPaymentModule.
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telbeto.PaymentSystem.Qnb;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.PaymentSystem.Sdk.Module;
using Telbeto.PaymentSystem.Sdk.Types.Order;
using Telbeto.Utility.Xml;

// Exit codes are 2 for wrong usage, 1 when the payment is not successful and 0 when it is.
if (args.Length != 6)
{
    Console.Error.WriteLine("usage: Qnb.Example <order id> <amount> <card number> <expiry month> <expiry year> <cvv>");
    return 2;
}

// Read from the output folder, so the file is found whatever the working directory.
var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
using var services = new ServiceCollection().AddLogging().AddQNBFinansbankSystem().BuildServiceProvider();
using var scope = services.CreateScope();
// Throws if no SystemBase is registered under this key.
var system = scope.ServiceProvider.GetRequiredKeyedService<SystemBase>("qnbfinansbank");
// A missing QnbSystemParameters section yields null, which the ! does not check.
system.SetSystemParameters(configuration.GetSection(nameof(QnbSystemParameters)).Get<QnbSystemParameters>()!);

// The cast throws InvalidCastException unless the system implements ICardPaymentModule. ChargeType
// stays Auth, and Installment and ReturnURL stay unset.
var response = await ((ICardPaymentModule)system).PayAsync(new OrderRequest
{
    OrderId = args[0],
    TotalAmount = decimal.Parse(args[1], CultureInfo.InvariantCulture),
    Currency = new Currency { Number = 949 },
    CreditCard = new CreditCard
    {
        CardNumber = args[2], ExpireMonth = int.Parse(args[3]), ExpireYear = int.Parse(args[4]), Cvv = args[5]
    }
});

// The result is ignored: a missing node leaves procReturnCode empty, so an empty value is printed.
response.ResponseAsDictionary.TryGetXmlNodePathValue("PayforResponse.ProcReturnCode", out var procReturnCode);
Console.WriteLine($"Success: {response.Success}");
Console.WriteLine($"Error: {response.Error?.Code} {response.Error?.Message}");
Console.WriteLine($"ProcReturnCode: {procReturnCode}");
return response.Success ? 0 : 1;
