/*
 * Holds the QNB merchant credentials and gateway settings; SystemParameter marks both passwords as
 * sensitive and makes Host, SecurePaymentUrl and MbrId non-editable, each with a preset default
 * value.
 */
using Telbeto.PaymentSystem.Sdk;

namespace Telbeto.PaymentSystem.Qnb;

public class QnbSystemParameters: SystemParametersBase
{
    public string MerchantId { get; set; }

    public string TerminalId { get; set; }

    [SystemParameter(Sensetive = true)] public string MerchantPass { get; set; }

    [SystemParameter(Editable = false)]
    public string Host { get; set; } = "https://vpostest.qnb.com.tr/Gateway/XmlGate.aspx";

    [SystemParameter(Editable = false)]
    public string SecurePaymentUrl { get; set; } = "https://vpostest.qnb.com.tr/Gateway/Default.aspx";

    [SystemParameter(Editable = false)]
    public string MbrId { get; set; } = "5";

    public string UserCode { get; set; }

    [SystemParameter(Sensetive = true)] public string UserPass { get; set; }
}
