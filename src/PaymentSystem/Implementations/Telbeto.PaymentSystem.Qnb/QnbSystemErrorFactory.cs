/*
 * Turns a parsed QNB response into a SystemError when its ProcReturnCode node exists and is not
 * "00", copying the ErrMsg node and the HTTP status when given; otherwise it returns null.
 */
using System.Collections.Generic;
using Telbeto.PaymentSystem.Sdk;
using Telbeto.Utility.Xml;

namespace Telbeto.PaymentSystem.Qnb;

public class QnbSystemErrorFactory : ISystemErrorFactory
{
    private const string NodeName = "PayforResponse.ProcReturnCode";
    private const string ErrorMessageNodeName = "PayforResponse.ErrMsg";

    public SystemError? Create(List<XmlNodePath> nodes,ExecuteResponse? response = null)
    {
        if (nodes.TryGetXmlNodePathValue(NodeName, out var errorCode))
        {
            // Only "00" counts as success; a missing code node also falls through to null, so its
            // absence is never reported as an error.
            if (errorCode != "00")
            {
                return new SystemError
                {
                    Code = errorCode,
                    Message = nodes
                        .TryGetXmlNodePathValue(ErrorMessageNodeName, out var errorMessage) ? errorMessage : null,
                    HttpStatusCode = response?.StatusCode is { } statusCode ? (System.Net.HttpStatusCode?)statusCode : null
                };
            }
        }
        
        return null;
    }
}
