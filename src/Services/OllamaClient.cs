/*
 * Wraps Ollama's HTTP API in three calls that share the SendAsync helper. The helper sends an
 * optional JSON body and parses the reply, and it turns transport failures and error statuses into
 * HttpRequestExceptions with a Spanish message. The host comes from the argument first, then the
 * OLLAMA_HOST variable, then a localhost default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace DorvoVo.Services;

/// <summary>
/// Talks to a local Ollama server: lists and pulls models and generates answers, without
/// streaming. The address comes from OLLAMA_HOST, as Ollama itself reads it.
/// </summary>
public class OllamaClient
{
    /// <summary>
    /// One static client is shared by all instances. The ten-minute timeout leaves room for
    /// non-streamed pulls and generations, which answer only when finished.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public OllamaClient(string? host = null)
    {
        host ??= Environment.GetEnvironmentVariable("OLLAMA_HOST");
        if (string.IsNullOrWhiteSpace(host)) host = "http://localhost:11434";
        // A bare host such as "myhost:11434" gains an http scheme, and any trailing slash is
        // removed so that paths can be appended directly.
        if (!host.Contains("://")) host = "http://" + host;
        BaseUrl = host.TrimEnd('/');
    }

    public string BaseUrl { get; }

    public async Task<List<string>> ListModelsAsync()
    {
        var json = await SendAsync(HttpMethod.Get, "/api/tags", null);
        return json.GetProperty("models").EnumerateArray().Select(m => m.GetProperty("name").GetString()!).ToList();
    }

    public Task PullModelAsync(string model) =>
        SendAsync(HttpMethod.Post, "/api/pull", new { model, stream = false });

    public async Task<string> GenerateAsync(string model, string prompt)
    {
        var json = await SendAsync(HttpMethod.Post, "/api/generate", new { model, prompt, stream = false });
        return json.GetProperty("response").GetString() ?? string.Empty;
    }

    /// <summary>
    /// A server that cannot be reached, or that answers with an error, throws an
    /// HttpRequestException whose message says which.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        if (body != null) request.Content = JsonContent.Create(body);
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request);
        }
        catch (HttpRequestException ex)
        {
            throw new HttpRequestException($"Ollama no está disponible en {BaseUrl} ({ex.Message})", ex);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync();
            JsonElement json = default;
            // A body that is not JSON leaves json at its default, whose kind is Undefined, so the
            // error message below falls back to the raw text.
            try { json = JsonDocument.Parse(text).RootElement; } catch (JsonException) { }
            if (!response.IsSuccessStatusCode)
            {
                var error = json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e) ? e.GetString() : text;
                throw new HttpRequestException($"Ollama respondió {(int)response.StatusCode}: {error}");
            }
            return json;
        }
    }
}
