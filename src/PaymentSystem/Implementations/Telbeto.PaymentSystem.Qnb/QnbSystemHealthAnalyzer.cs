/*
 * Classifies a parsed QNB response as Online or Down by looking up its ProcReturnCode in a fixed
 * code table; only the table's keys are used here, never its messages.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Telbeto.PaymentSystem.Sdk.SystemHealth;
using Telbeto.Utility.Xml;

namespace Telbeto.PaymentSystem.Qnb;

public class QnbSystemHealthAnalyzer : ISystemHealthAnalyzer
{
    private const string NodeName = "PayforResponse.ProcReturnCode";
    /// <summary>
    /// Codes 91, 92, 95 and 96 mark the system as down; any other code, such as a card decline,
    /// leaves the status Online.
    /// </summary>
    private static readonly Dictionary<string, string> _systemErrorCodes = new()
    {
        {"91", "Kart sahibi banka işlem cevap vermemesi durumunda hata alınmaktadır."},
        {"92", "Finansal Kurum Tanınmıyor"},
        {"95","POS Günsonu Hatası"},
        {
            "96",
            "Pos sahibi bankanın işleme cevap vermemesi durumunda hata alınmaktadır.Vpos destek birimi ile iletişime geçilmesi gerekmektedir."
        },
    };
    
    public string SystemKey => "qnbfinansbank";

    public Task<SystemHealthStatus> GetAsync(List<XmlNodePath> response)
    {
        // Task.Run only wraps synchronous lookup work to fit the async interface.
        return Task.Run(() =>
        {
            // Eğer hata kodu bulunamaz ise sistem çalışıyordur
            if (!response.TryGetXmlNodePathValue(NodeName, out var errorCode))
                return SystemHealthStatus.Online;

            // Eğer hata kodu sistem hata kodlarından biri ise sistem down
            if (_systemErrorCodes.ContainsKey(errorCode))
                return SystemHealthStatus.Down;
            
            return SystemHealthStatus.Online;
        });
    }
}
