/*
 * Declares the check that reads a parsed system response as Online or Down.
 */
using Telbeto.Utility.Xml;

namespace Telbeto.PaymentSystem.Sdk.SystemHealth;

public interface ISystemHealthAnalyzer
{
    Task<SystemHealthStatus> GetAsync(List<XmlNodePath> response);
}

public enum SystemHealthStatus
{
    Online,
    Down
}
