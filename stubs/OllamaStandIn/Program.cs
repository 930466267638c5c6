// STAND-IN for the Ollama model server, which these machines cannot run. It is not Ollama and
// runs no model: it answers, on 127.0.0.1, only the calls DorvoVo's client makes. /api/tags lists
// its models (one to start), /api/pull adds one, and /api/generate answers a prompt with one line
// naming the model and the prompt's size, followed by the prompt's last ```java block unchanged
// when it has one. A model it does not have gets Ollama's 404 error.
// Usage: dotnet run --project stubs/OllamaStandIn -- [port]   (default 11434)
using System.Net;
using System.Text;
using System.Text.Json;

namespace OllamaStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<string> _models = new() { "llama3.2:latest" };

    public StandInServer(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        JsonElement body = default;
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            body = JsonDocument.Parse(reader.ReadToEnd()).RootElement;
        }
        string Field(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";

        int status = 200;
        object reply;
        lock (_models)
        {
            switch (request.HttpMethod + " " + request.Url!.AbsolutePath)
            {
                case "GET /api/tags":
                    reply = new { models = _models.Select(m => new { name = m, model = m }) };
                    break;
                case "POST /api/pull":
                    var pulled = Normalize(Field("model").Length > 0 ? Field("model") : Field("name"));
                    if (!_models.Contains(pulled)) _models.Add(pulled);
                    reply = new { status = "success" };
                    break;
                case "POST /api/generate":
                    var model = Normalize(Field("model"));
                    if (!_models.Contains(model))
                    {
                        status = 404;
                        reply = new { error = $"model '{Field("model")}' not found" };
                        break;
                    }
                    reply = new { model, response = Respond(model, Field("prompt")), done = true };
                    break;
                default:
                    status = 404;
                    reply = new { error = "not found" };
                    break;
            }
        }

        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    /// <summary>
    /// A name without a tag means its "latest" tag, as in Ollama.
    /// </summary>
    private static string Normalize(string model) => model.Contains(':') ? model : model + ":latest";

    private static string Respond(string model, string prompt)
    {
        var answer = $"[{model}] Recibí un prompt de {prompt.Length} caracteres.";
        int start = prompt.LastIndexOf("```java", StringComparison.Ordinal);
        int end = start < 0 ? -1 : prompt.IndexOf("```", start + 7, StringComparison.Ordinal);
        return end < 0 ? answer : answer + "\n" + prompt[start..(end + 3)];
    }

    public void Dispose()
    {
        _listener.Close();
    }
}

public static class Program
{
    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 11434;
        using var server = new StandInServer(port);
        server.Start();
        Console.WriteLine($"Stand-in de Ollama en http://127.0.0.1:{port} (Ctrl+C para salir)");
        Thread.Sleep(Timeout.Infinite);
    }
}
