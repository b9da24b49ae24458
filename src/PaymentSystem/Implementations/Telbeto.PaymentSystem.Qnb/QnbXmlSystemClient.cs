/*
 * Sends an XElement as an unformatted UTF-8 XML POST through the injected HttpClient, times the
 * call, and returns the status, body and elapsed time as an ExecuteResponse. The two-argument
 * overload forwards with no extra headers. Any exception inside the try is logged and turned into
 * a status-500 response with empty content instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Telbeto.PaymentSystem.Sdk;
using Microsoft.Extensions.Logging;

namespace Telbeto.PaymentSystem.Qnb;

/// <summary>
/// Qnb Http Requestlerini yapar
/// </summary>
public class QnbXmlSystemClient : ISystemClient<XElement>
{
    private readonly ILogger<QnbXmlSystemClient> _logger;
    private readonly HttpClient _httpClient;

    public QnbXmlSystemClient(
        ILogger<QnbXmlSystemClient> logger,
        HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    public Task<ExecuteResponse> ExecuteAsync(string resourceUri, XElement req)
    {
        return ExecuteAsync(resourceUri, req, null);
    }

    public async Task<ExecuteResponse> ExecuteAsync(string resourceUri, XElement req,
        Dictionary<string, string>? additionalHeaders)
    {
        try
        {
            if (additionalHeaders != null)
            {
                foreach (var header in additionalHeaders)
                {
                    // Headers go into DefaultRequestHeaders, so they stay on this client instance
                    // and apply to every later request it sends, not just this one.
                    _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            // DisableFormatting sends the XML without indentation whitespace.
            var requestContent = req.ToString(SaveOptions.DisableFormatting);

            var (elapsed, response) = await StopwatchUtility.ElapsedAsync(async () =>
            {
                // POST request gönderme
                var content = new StringContent(requestContent, Encoding.UTF8, "application/xml");
                return await _httpClient.PostAsync(resourceUri, content);
            });

            // The body is read for any status code, so error responses also reach the caller.
            var responseContent = await response.Content.ReadAsStringAsync();

            return new ExecuteResponse
            {
                StatusCode = (int)response.StatusCode,
                ResponseContent = responseContent,
                IsSuccessStatusCode = response.IsSuccessStatusCode,
                Elapsed = elapsed
            };
        }
        catch (Exception ex)
        {
            _logger.LogCritical(ex, "Error in the Garanti request. URI: {ResourceUri}", resourceUri);
            return new ExecuteResponse
            {
                StatusCode = 500,
                ResponseContent = string.Empty
            };
        }
    }
}
