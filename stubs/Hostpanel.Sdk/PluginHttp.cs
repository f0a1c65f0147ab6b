// A stand-in for the Hostpanel plug-in SDK, which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Hands a plug-in the HTTP client for one panel server; the host supplies it.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

/// <summary>A plug-in's HTTP call that did not give a usable answer.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? innerException = null)
    : Exception($"The plug-in's HTTP call failed ({fault}).", innerException)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>
/// Sends a plug-in's requests with the host's limits: a time for the headers and one for the body,
/// both kept by the TimeProvider, the answer's final host, and a cap on the body's size.
/// </summary>
public sealed class PluginHttp(TimeProvider timeProvider)
{
    public async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request,
        TimeSpan headersTimeout, CancellationToken ct)
    {
        using var timeout = new CancellationTokenSource(headersTimeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try
        {
            return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, exception);
        }
        catch (HttpRequestException exception)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, exception);
        }
    }

    /// <summary>Refuses an answer that, after any redirect, came from another scheme, host or port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        Uri? final = response.RequestMessage?.RequestUri;
        if (final is null || Uri.Compare(final, baseAddress, UriComponents.SchemeAndServer, UriFormat.Unescaped,
                StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.UnexpectedHost);
        }
    }

    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout,
        CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
        }

        using var limit = new CancellationTokenSource(timeout, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, limit.Token);
        try
        {
            await using Stream body = await response.Content.ReadAsStreamAsync(linked.Token);
            using var buffer = new MemoryStream();
            byte[] chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, linked.Token)) > 0)
            {
                if (buffer.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.ResponseTooLarge);
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
        catch (OperationCanceledException exception) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, exception);
        }
        catch (IOException exception)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, exception);
        }
    }
}
