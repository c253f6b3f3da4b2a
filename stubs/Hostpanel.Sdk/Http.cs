// Stand-in for the host's SDK (Hostpanel.Sdk), written from the plugin's calls: the real SDK ships with the host.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Why a plugin's HTTP exchange failed.</summary>
public enum PluginHttpFault
{
    /// <summary>The request could not be sent or its answer not read.</summary>
    SendFailed,

    /// <summary>A deadline passed.</summary>
    TimedOut,

    /// <summary>The answer came from another scheme, host or port than the one asked.</summary>
    WrongHost,

    /// <summary>The body was larger than the caller allows.</summary>
    TooLarge,
}

public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The HTTP exchange failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>HTTP exchanges with deadlines timed on a <see cref="TimeProvider"/>.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    /// <summary>Sends the request and returns once the answer's headers are read.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan headersTimeout, CancellationToken ct)
        => WithDeadlineAsync(token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), headersTimeout, ct);

    /// <summary>Reads the whole body, at most <paramref name="maxBytes"/> of it.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan bodyTimeout, CancellationToken ct)
        => WithDeadlineAsync(
            async token =>
            {
                await using var stream = await response.Content.ReadAsStreamAsync(token);
                using var body = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, token)) > 0)
                {
                    if (body.Length + read > maxBytes)
                    {
                        throw new PluginHttpException(PluginHttpFault.TooLarge);
                    }

                    body.Write(buffer, 0, read);
                }

                return body.ToArray();
            },
            bodyTimeout,
            ct);

    /// <summary>Raises unless the answer's final request URI has the expected scheme, host and port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri expectedUri)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null || Uri.Compare(final, expectedUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.WrongHost);
        }
    }

    private async Task<T> WithDeadlineAsync<T>(Func<CancellationToken, Task<T>> work, TimeSpan timeout, CancellationToken ct)
    {
        using var deadline = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            return await work(linked.Token);
        }
        catch (OperationCanceledException failure) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut, failure);
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.SendFailed, failure);
        }
    }
}
