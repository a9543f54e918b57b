/*
 * Pairs this desktop app with a provisioning service over HTTP to obtain SIP credentials.
 * CreateAsync posts a company code and device name and returns an ActivationRequest holding the
 * server's id, device token, code and expiry. That request is then passed to PollAsync,
 * AcknowledgeAsync or CancelAsync, each of which posts an empty JSON object to a sub-path named
 * after the id and proves ownership with the X-Device-Token header. Non-success replies go through
 * EnsureSuccessAsync, which turns them into InvalidOperationException carrying the server's
 * message when one can be read.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PrireTra.Desktop.Models;

namespace PrireTra.Desktop.Services;

public sealed class ProvisioningClient
{
    /// <summary>
    /// PRIRETRA_PROVISIONING_URL, when set, replaces the pairings address.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("PRIRETRA_PROVISIONING_URL")
        ?? "https://provisioning.example/api/provisioning/pairings";
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so "state" or "id" bind
    /// directly; the snake_case fields need the explicit JsonPropertyName attributes on the records
    /// below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public ProvisioningClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<ActivationRequest> CreateAsync(string companyCode, string deviceName, CancellationToken ct)
    {
        try
        {
            using var response = await _httpClient.PostAsJsonAsync(BaseUrl, new
            {
                company_code = companyCode.Trim(),
                device_name = deviceName.Trim(),
                platform = "PrireTra Desktop 1.0.30"
            }, Json, ct);
            await EnsureSuccessAsync(response, ct);
            // A body of literal JSON null deserializes to null and is turned into an error here
            // rather than returned as a half-built request.
            var result = await response.Content.ReadFromJsonAsync<CreateResponse>(Json, ct)
                ?? throw new InvalidOperationException("Resposta de ativação vazia.");
            return new ActivationRequest(result.Id, result.DeviceToken, result.Code, result.ExpiresAt);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter lets a cancellation the caller asked for propagate unchanged, while one
            // the caller did not ask for, such as an HttpClient timeout, is reported as the
            // service being unavailable.
            throw ProvisioningUnavailable();
        }
        catch (HttpRequestException)
        {
            // Only transport failures land here; the InvalidOperationException from
            // EnsureSuccessAsync is not caught, so server-side errors keep their own message.
            throw ProvisioningUnavailable();
        }
    }

    private static InvalidOperationException ProvisioningUnavailable() => new(
        "O servidor de provisionamento está temporariamente indisponível. Você pode configurar uma conta SIP manualmente ou tentar novamente quando o serviço retornar.");

    public async Task<ActivationPoll> PollAsync(ActivationRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/{request.Id}/poll");
        message.Headers.Add("X-Device-Token", request.DeviceToken);
        message.Content = JsonContent.Create(new { }, options: Json);
        using var response = await _httpClient.SendAsync(message, ct);
        await EnsureSuccessAsync(response, ct);
        var result = await response.Content.ReadFromJsonAsync<PollResponse>(Json, ct)
            ?? throw new InvalidOperationException("Resposta de provisionamento vazia.");
        // Credentials exist only once the server includes a configuration; until then the caller
        // gets just the state and message.
        SipCredentials? credentials = result.Configuration is null ? null
            : new SipCredentials(result.Configuration.Server, result.Configuration.Username,
                result.Configuration.Password, result.Configuration.UseTls, result.Configuration.Name ?? string.Empty,
                NormalizeTransport(result.Configuration.Transport, result.Configuration.UseTls));
        return new ActivationPoll(result.State, result.Message ?? string.Empty, credentials);
    }

    public async Task AcknowledgeAsync(ActivationRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/{request.Id}/ack");
        message.Headers.Add("X-Device-Token", request.DeviceToken);
        message.Content = JsonContent.Create(new { }, options: Json);
        using var response = await _httpClient.SendAsync(message, ct);
        await EnsureSuccessAsync(response, ct);
    }

    public async Task CancelAsync(ActivationRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/{request.Id}/cancel");
        message.Headers.Add("X-Device-Token", request.DeviceToken);
        message.Content = JsonContent.Create(new { }, options: Json);
        // The reply is disposed without a status check, so a non-success answer does not throw
        // here.
        using var response = await _httpClient.SendAsync(message, ct);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;
        // For a failing reply with body {"detail":"x"} the thrown message is "x"; a body that is
        // not JSON raises JsonException, which is swallowed so the generic message with the status
        // code, e.g. "Serviço indisponível (503).", is used.
        var raw = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("detail", out var detail))
                throw new InvalidOperationException(detail.GetString() ?? "Não foi possível concluir a operação.");
        }
        catch (JsonException) { }
        throw new InvalidOperationException($"Serviço indisponível ({(int)response.StatusCode}).");
    }

    private static string NormalizeTransport(string? transport, bool useTls)
    {
        // " TCP " becomes "tcp"; null or any other value such as "ws" falls back to "tls" when
        // useTls is true and "udp" otherwise.
        var normalized = transport?.Trim().ToLowerInvariant();
        if (normalized is "tls" or "tcp" or "udp") return normalized;
        return useTls ? "tls" : "udp";
    }

    private sealed record CreateResponse(string Id, [property: JsonPropertyName("device_token")] string DeviceToken,
        string Code, [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);
    private sealed record PollResponse(string State, ConfigurationResponse? Configuration, string? Message);
    private sealed record ConfigurationResponse(string Server, string Username, string Password,
        [property: JsonPropertyName("use_tls")] bool UseTls, string? Name, string? Transport);
}
