/*
 * Gives every system result a common shape: the raw content and its parsed path/value nodes. It
 * also holds an optional error, which ISystemErrorFactory builds from those nodes and the HTTP
 * response, plus timing and health.
 */
using Telbeto.PaymentSystem.Sdk.SystemHealth;
using Telbeto.Utility.Xml;

namespace Telbeto.PaymentSystem.Sdk;

public interface ISystemErrorFactory
{
    SystemError? Create(List<XmlNodePath> nodes, ExecuteResponse? response = null);
}

public class SystemError
{
    public string? Code { get; set; }

    public string? Message { get; set; }

    public System.Net.HttpStatusCode? HttpStatusCode { get; set; }
}

public class SystemDiagnostics
{
    /// <summary>
    /// One shared default, so Diagnostics is not null unless set to null; its init-only members
    /// keep that shared value unchanged.
    /// </summary>
    public static SystemDiagnostics Empty { get; } = new();

    public TimeSpan Elapsed { get; init; }

    public SystemHealthStatus SystemHealth { get; init; }
}

/// <summary>
/// Sistemin cevabı: ham içerik, yol ile düğümleri, hata ve tanılama
/// </summary>
public abstract class SystemResponse
{
    public string Content { get; set; } = string.Empty;

    public bool Success { get; set; }

    public List<XmlNodePath> ResponseAsDictionary { get; set; } = [];

    public SystemError? Error { get; set; }

    public SystemDiagnostics Diagnostics { get; set; } = SystemDiagnostics.Empty;
}
