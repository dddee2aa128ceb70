using System.Net.Http.Json;
using System.Text.Json;

namespace RalriDor.Core.Selvidor;

/// <summary>
/// Redeems a one-time pairing code against Selvidor's public target-config endpoint:
/// <c>POST</c>, body <c>{ "code": "&lt;code&gt;" }</c>.
/// The code is the whole credential, so no install ID is sent (it is bound for audit only).
///
/// <para>This path is deliberately isolated into <c>Core/Selvidor/</c>: the contract is Selvidor-side and still in
/// flight, and the rest of the app must not depend on its exact response shape. The client is designed so a
/// response-shape change is absorbed here alone, while network/HTTP/JSON failures surface as a clear
/// <see cref="SelvidorRedeemResult.ErrorMessage"/> rather than an exception.</para>
/// </summary>
public sealed class SelvidorTargetConfigClient {
    private const string Endpoint = "https://app.pairing-service.example/api/on-prem-agent/target-config";

    private readonly HttpClient _http;

    public SelvidorTargetConfigClient(HttpClient? http = null) {
        // A caller-supplied client keeps its own timeout; only the fallback client is capped at 20
        // seconds.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>Redeems <paramref name="code"/>. Never throws for network, HTTP, or contract problems — those surface on the result.</summary>
    public async Task<SelvidorRedeemResult> RedeemCodeAsync(string code, CancellationToken ct = default) {
        HttpResponseMessage resp;
        string body;

        try {
            // Serializing an anonymous object escapes the code properly, so quotes or backslashes
            // in it cannot break the JSON body.
            var payload = JsonSerializer.Serialize(new { code });
            using var content = new StringContent(payload, System.Text.Encoding.UTF8, "application/json");
            resp = await _http.PostAsync(Endpoint, content, ct);
            body = await resp.Content.ReadAsStringAsync(ct);
        } catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) {
            // The caller's own cancellation is excluded from the filter so a cancelled redeem still
            // throws; an HttpClient timeout reads as a connection failure.
            return new SelvidorRedeemResult { Success = false, ErrorMessage = "Could not reach Selvidor: " + ex.Message };
        }

        JsonDocument doc;
        try {
            // The body is parsed before the status is checked, because error responses also carry
            // a JSON error object.
            doc = JsonDocument.Parse(body);
        } catch (JsonException) {
            // A non-JSON body, such as an HTML proxy page, is reported with its status code rather
            // than thrown.
            return new SelvidorRedeemResult {
                Success = false,
                ErrorMessage = $"Selvidor returned an unreadable response (HTTP {(int)resp.StatusCode})."
            };
        }

        using (doc) {
            var root = doc.RootElement;

            // Success shape: { "target": { key, region, project, dataset, prefix }, ... }.
            if (resp.IsSuccessStatusCode &&
                root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("target", out var target) &&
                target.ValueKind == JsonValueKind.Object) {
                // The key can be any JSON value but null, object or string, and is kept as raw text
                // rather than being interpreted here.
                if (!target.TryGetProperty("key", out var key) || key.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) {
                    return new SelvidorRedeemResult {
                        Success = false,
                        ErrorMessage = "Selvidor's response did not include a service-account key."
                    };
                }

                // A non-2xx status never reaches this point even with a target present, so an
                // error status cannot pass as success.
                return new SelvidorRedeemResult {
                    Success = true,
                    Region = GetStringOrNull(target, "region"),
                    KeyJson = key.GetRawText(),
                    Project = GetStringOrNull(target, "project"),
                    Dataset = GetStringOrNull(target, "dataset"),
                    Prefix = GetStringOrNull(target, "prefix") ?? ""
                };
            }

            // Error shape: { "error": { "code": "invalid_code"|"expired"|"used", "message": "…" } }.
            if (root.ValueKind == JsonValueKind.Object &&
                root.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.Object) {
                // A missing or blank message falls back to a generic text that carries the HTTP
                // status.
                var message = GetStringOrNull(error, "message");
                return new SelvidorRedeemResult {
                    Success = false,
                    ErrorMessage = string.IsNullOrWhiteSpace(message)
                        ? $"Selvidor rejected the code (HTTP {(int)resp.StatusCode})."
                        : message
                };
            }

            // 5xx or any shape we don't recognise.
            return new SelvidorRedeemResult {
                Success = false,
                ErrorMessage = $"Selvidor returned an unexpected response (HTTP {(int)resp.StatusCode})."
            };
        }
    }

    /// <summary>
    /// Non-string values, such as a numeric project or an explicit null, are treated as absent
    /// rather than converted.
    /// </summary>
    private static string? GetStringOrNull(JsonElement obj, string property) =>
        obj.TryGetProperty(property, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
}
