// Stand-in for the provisioning service (pairing of a device with an extension by company code),
// which can't be had here. A small HTTP server on 127.0.0.1:
//   POST {base}                      company_code, device_name, platform -> id, device_token, code, expires_at
//   POST {base}/{id}/poll|ack|cancel  with X-Device-Token                 -> state (+ configuration or message)
//   GET  /admin/pairings                                                  -> the pending pairings
//   POST /admin/pairings/{code}/approve  server, username, password, use_tls, name, transport
//   POST /admin/pairings/{code}/reject   message
// where {base} is /api/provisioning/pairings. Errors answer a JSON "detail".
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Provisioning;

/// <summary>
/// Keeps every pairing in memory and serves requests on a listener that the constructor starts,
/// handling each request on its own task. Every route handler runs under a lock on the pairing
/// dictionary, so Create, Device and Decide never run at the same time. A pairing starts pending.
/// The administrator moves it to approved or rejected, the device's cancel moves it to cancelled,
/// and an ack after approval moves it to done. Expiry is never stored: poll reports expired only
/// while the pairing is still pending, and only approved or done pairings return their
/// configuration.
/// </summary>
public sealed class ProvisioningServer : IDisposable
{
    public const string BasePath = "/api/provisioning/pairings";
    private readonly HttpListener _listener = new();
    private readonly HashSet<string> _companies;
    private readonly TimeSpan _lifetime;
    private readonly Dictionary<string, Pairing> _pairings = [];

    public ProvisioningServer(int port, IEnumerable<string> companies, TimeSpan lifetime)
    {
        _companies = new HashSet<string>(companies.Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
        _lifetime = lifetime;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Port = port;
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public string PairingsUrl => $"http://127.0.0.1:{Port}{BasePath}";

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var (status, body) = (404, (JsonNode?)Detail("Recurso não encontrado."));
        try
        {
            var request = context.Request;
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            var json = request.HasEntityBody ? JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync()) as JsonObject : null;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            lock (_pairings)
            {
                (status, body) = (request.HttpMethod, path) switch
                {
                    ("POST", BasePath) => Create(json),
                    ("POST", _) when path.StartsWith(BasePath + "/", StringComparison.Ordinal) && parts.Length == 5 =>
                        Device(parts[3], parts[4], request.Headers["X-Device-Token"]),
                    ("GET", "/admin/pairings") => (200, new JsonArray(_pairings.Values.Where(p => p.State == "pending" && !p.Expired)
                        .Select(p => (JsonNode)new JsonObject
                        {
                            ["id"] = p.Id, ["company"] = p.Company, ["device_name"] = p.DeviceName,
                            ["platform"] = p.Platform, ["code"] = p.Code, ["expires_at"] = p.ExpiresAt,
                        }).ToArray())),
                    ("POST", _) when path.StartsWith("/admin/pairings/", StringComparison.Ordinal) && parts.Length == 4 =>
                        Decide(parts[2], parts[3], json),
                    _ => (status, body),
                };
            }
        }
        catch (JsonException)
        {
            (status, body) = (400, Detail("Corpo JSON inválido."));
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private (int, JsonNode?) Create(JsonObject? json)
    {
        var company = json?["company_code"]?.GetValue<string>()?.Trim() ?? string.Empty;
        if (company.Length == 0) return (400, Detail("Informe o código da empresa."));
        if (!_companies.Contains(company)) return (404, Detail("Empresa não encontrada. Confira o código com o administrador."));
        var pairing = new Pairing(
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
            RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000"),
            company.ToUpperInvariant(),
            json?["device_name"]?.GetValue<string>() ?? string.Empty,
            json?["platform"]?.GetValue<string>() ?? string.Empty,
            DateTimeOffset.UtcNow + _lifetime);
        _pairings[pairing.Id] = pairing;
        return (201, new JsonObject
        {
            ["id"] = pairing.Id, ["device_token"] = pairing.Token, ["code"] = pairing.Code, ["expires_at"] = pairing.ExpiresAt,
        });
    }

    private (int, JsonNode?) Device(string id, string action, string? token)
    {
        if (!_pairings.TryGetValue(id, out var pairing)) return (404, Detail("Solicitação não encontrada."));
        if (token != pairing.Token) return (403, Detail("Token do dispositivo inválido."));
        switch (action)
        {
            case "ack" when pairing.State == "approved":
                pairing.State = "done";
                return (200, new JsonObject { ["state"] = pairing.State });
            case "ack":
                return (409, Detail("A solicitação não foi aprovada."));
            case "cancel":
                if (pairing.State == "pending") pairing.State = "cancelled";
                return (200, new JsonObject { ["state"] = pairing.State });
            case "poll":
                var state = pairing.State == "pending" && pairing.Expired ? "expired" : pairing.State;
                return (200, new JsonObject
                {
                    ["state"] = state,
                    ["configuration"] = state is "approved" or "done" ? pairing.Configuration?.DeepClone() : null,
                    ["message"] = pairing.Message,
                });
            default:
                return (404, Detail("Recurso não encontrado."));
        }
    }

    /// <summary>The administrator approves a pending code with the account to hand out, or rejects it.</summary>
    private (int, JsonNode?) Decide(string code, string action, JsonObject? json)
    {
        var pairing = _pairings.Values.FirstOrDefault(p => p.Code == code && p.State == "pending" && !p.Expired);
        if (pairing is null) return (404, Detail("Nenhuma solicitação pendente com esse código."));
        if (action == "reject")
        {
            pairing.State = "rejected";
            pairing.Message = json?["message"]?.GetValue<string>();
            return (200, new JsonObject { ["state"] = pairing.State });
        }
        if (action != "approve") return (404, Detail("Recurso não encontrado."));
        if (json is null || new[] { "server", "username", "password" }.Any(key => string.IsNullOrWhiteSpace(json[key]?.GetValue<string>())))
            return (400, Detail("Informe server, username e password."));
        pairing.State = "approved";
        pairing.Configuration = new JsonObject
        {
            ["server"] = json["server"]!.GetValue<string>(),
            ["username"] = json["username"]!.GetValue<string>(),
            ["password"] = json["password"]!.GetValue<string>(),
            ["use_tls"] = json["use_tls"]?.GetValue<bool>() ?? false,
            ["name"] = json["name"]?.GetValue<string>(),
            ["transport"] = json["transport"]?.GetValue<string>(),
        };
        return (200, new JsonObject { ["state"] = pairing.State });
    }

    private static JsonObject Detail(string message) => new() { ["detail"] = message };

    private sealed class Pairing(string id, string token, string code, string company, string deviceName, string platform, DateTimeOffset expiresAt)
    {
        public string Id { get; } = id;
        public string Token { get; } = token;
        public string Code { get; } = code;
        public string Company { get; } = company;
        public string DeviceName { get; } = deviceName;
        public string Platform { get; } = platform;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public bool Expired => DateTimeOffset.UtcNow >= ExpiresAt;
        public string State { get; set; } = "pending";
        public string? Message { get; set; }
        public JsonObject? Configuration { get; set; }
    }
}
