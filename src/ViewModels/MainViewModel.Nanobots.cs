using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DorvoVo.ViewModels;

/// <summary>
/// One chat bubble, with its background, border and text colours.
/// </summary>
public record ChatMessage(string Message, string BgColor, string BorderHex, string TextHex);

public partial class MainViewModel
{
    private const int AutoPilot = 0, Repairer = 1, Explainer = 2, Suggester = 3, Documenter = 4, Optimizer = 5, Objective = 6;
    private const int MaxRepairAttempts = 3;

    /// <summary>
    /// The agents, in the dashboard combo's order.
    /// </summary>
    public static readonly string[] AgentNames =
        { "🤖 Autopiloto", "🩺 Reparador", "📖 Explicador", "💡 Sugerencias", "📝 Documentador", "⚡ Optimizador", "🎯 Interprete de Objetivos" };

    private static readonly Regex JavaBlockRegex = new(@"```java\s*\n(?<code>.*?)```", RegexOptions.Singleline | RegexOptions.Compiled);

    public ObservableCollection<string> Models { get; } = new();

    /// <summary>
    /// The model the agents use.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveDashboardLabel))]
    private string? _agentModel;

    [ObservableProperty]
    private string? _chatModel;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveAgentLog), nameof(ActiveDashboardLabel))]
    private int _selectedAgentIndex;

    public ObservableCollection<string>[] AgentLogs { get; } = AgentNames.Select(_ => new ObservableCollection<string>()).ToArray();
    public ObservableCollection<string> ActiveAgentLog => AgentLogs[SelectedAgentIndex];
    public string ActiveDashboardLabel => $"{AgentNames[SelectedAgentIndex]} · {AgentModel ?? "sin modelo"}";

    public ObservableCollection<ChatMessage> ChatMessages { get; } = new();

    private void Log(int agent, string message) => AgentLogs[agent].Add($"[{DateTime.Now:HH:mm:ss}] {message}");

    private void AddChat(string author, string message, bool fromUser) => ChatMessages.Add(fromUser
        ? new ChatMessage($"{author}: {message}", "#1c232c", "#ffb454", "#e6edf3")
        : new ChatMessage($"{author}: {message}", "#0b1a12", "#3fb950", "#7ee787"));

    /// <summary>
    /// Fills both model lists from the server, keeping the chosen models when they are still there.
    /// </summary>
    public async Task RefreshModelsAsync()
    {
        try
        {
            var names = await _ollama.ListModelsAsync();
            string? agentModel = AgentModel, chatModel = ChatModel;
            Models.Clear();
            foreach (var name in names) Models.Add(name);
            AgentModel = names.Contains(agentModel) ? agentModel : names.FirstOrDefault();
            ChatModel = names.Contains(chatModel) ? chatModel : names.FirstOrDefault();
        }
        catch (Exception)
        {
            StatusMessage = $"⚠ Ollama no está disponible en {_ollama.BaseUrl}";
        }
    }

    public async Task InstallModelAsync()
    {
        var name = (await Dialogs.ShowInputDialogAsync("Modelo de Ollama a instalar (ej. llama3.2)"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        StatusMessage = $"⬇ Descargando el modelo {name}...";
        try
        {
            await _ollama.PullModelAsync(name);
            await RefreshModelsAsync();
            StatusMessage = $"✅ Modelo {name} instalado";
        }
        catch (Exception ex)
        {
            StatusMessage = $"❌ No se pudo instalar {name}: {ex.Message}";
        }
    }

    public Task ShowPrivacyAsync() => Dialogs.ShowMessageDialogAsync("🔒 Privacidad y Ollama",
        "Los nanobots usan modelos que corren en tu equipo con Ollama. Tu código y tus mensajes se envían solo al servidor " +
        $"local ({_ollama.BaseUrl}); nada sale a internet. Solo la descarga de modelos nuevos usa la red.");

    /// <summary>
    /// Sends the prompt to the agents' model, logging each step in the agent's log and posting the
    /// answer in the chat. Null when there is no model, no server or an error.
    /// </summary>
    private async Task<string?> AskAgentAsync(int agent, string prompt)
    {
        SelectedAgentIndex = agent;
        IsTerminalDashboardActive = true;
        var model = AgentModel;
        if (string.IsNullOrEmpty(model))
        {
            Log(agent, "⚠ No hay modelo seleccionado: instala uno o inicia Ollama.");
            return null;
        }
        Log(agent, $"📤 Enviando {prompt.Length} caracteres a {model}...");
        try
        {
            var answer = await _ollama.GenerateAsync(model, prompt);
            Log(agent, "📥 Respuesta recibida");
            AddChat(AgentNames[agent], answer, false);
            return answer;
        }
        catch (Exception ex)
        {
            Log(agent, $"❌ {ex.Message}");
            return null;
        }
    }

    private static string WithCode(string instruction, DocumentViewModel doc)
    {
        var code = doc.Document.Text;
        return $"{instruction}\n\nArchivo {doc.FileName}:\n```java\n{code}{(code.EndsWith('\n') ? "" : "\n")}```";
    }

    /// <summary>
    /// Puts the answer's java block into the document; false when the answer has none.
    /// </summary>
    private bool ApplyAnswerCode(int agent, DocumentViewModel doc, string? answer)
    {
        if (answer == null) return false;
        var block = JavaBlockRegex.Matches(answer).LastOrDefault();
        if (block == null)
        {
            Log(agent, "⚠ La respuesta no trae un bloque de código java");
            return false;
        }
        ApplyText(doc, block.Groups["code"].Value);
        Log(agent, $"✅ Código aplicado a {doc.FileName}");
        return true;
    }

    private async Task RunCodeAgentAsync(int agent, string instruction, bool writesCode)
    {
        var doc = SelectedDocument;
        if (doc == null)
        {
            SelectedAgentIndex = agent;
            IsTerminalDashboardActive = true;
            Log(agent, "⚠ No hay ningún documento abierto");
            return;
        }
        var answer = await AskAgentAsync(agent, WithCode(instruction, doc));
        if (writesCode) ApplyAnswerCode(agent, doc, answer);
    }

    private string RepairPrompt() =>
        "Corrige este código Java para que compile. Devuelve el archivo completo corregido en un bloque de código java.\nErrores de compilación:\n" +
        (LastCompileErrors.Count == 0 ? "(ninguno registrado)" : string.Join("\n", LastCompileErrors.Select(e => $"{Path.GetFileName(e.FilePath)}:{e.LineNumber}: {e.Message}")));

    public Task RepairAsync() => RunCodeAgentAsync(Repairer, RepairPrompt(), true);

    public Task ExplainAsync() => RunCodeAgentAsync(Explainer, "Explica de forma clara qué hace este código Java.", false);

    public Task SuggestAsync() => RunCodeAgentAsync(Suggester, "Sugiere mejoras concretas para este código Java.", false);

    public Task DocumentAsync() => RunCodeAgentAsync(Documenter, "Añade comentarios Javadoc a las clases y métodos de este código Java. Devuelve el archivo completo en un bloque de código java.", true);

    public Task OptimizeAsync() => RunCodeAgentAsync(Optimizer, "Optimiza este código Java sin cambiar lo que hace. Devuelve el archivo completo en un bloque de código java.", true);

    public async Task ObjectiveAsync()
    {
        var goal = (await Dialogs.ShowInputDialogAsync("🎯 ¿Cuál es tu objetivo?"))?.Trim();
        if (string.IsNullOrEmpty(goal)) return;
        var doc = SelectedDocument ?? NewDocument();
        Log(Objective, $"🎯 Objetivo: {goal}");
        var answer = await AskAgentAsync(Objective, WithCode($"Escribe un programa Java completo que cumpla este objetivo: {goal}. Devuelve el archivo completo en un bloque de código java.", doc));
        ApplyAnswerCode(Objective, doc, answer);
    }

    /// <summary>
    /// Asks the mission, writes the generated code, builds it, sends the errors back for repair up
    /// to three times, and runs it once it builds.
    /// </summary>
    public async Task AutoPilotAsync()
    {
        var mission = (await Dialogs.ShowInputDialogAsync("🚀 Misión del Auto-Pilot"))?.Trim();
        if (string.IsNullOrEmpty(mission)) return;
        var doc = SelectedDocument ?? NewDocument();
        Log(AutoPilot, $"🚀 Misión: {mission}");
        var answer = await AskAgentAsync(AutoPilot, WithCode($"Misión: {mission}. Escribe un programa Java completo que la cumpla, con su método main. Devuelve el archivo completo en un bloque de código java.", doc));
        if (!ApplyAnswerCode(AutoPilot, doc, answer)) return;

        for (int attempt = 1; ; attempt++)
        {
            Log(AutoPilot, "🔨 Compilando...");
            if (await BuildAsync()) break;
            if (attempt > MaxRepairAttempts)
            {
                Log(AutoPilot, $"❌ Sigue sin compilar tras {MaxRepairAttempts} reparaciones; misión abortada");
                return;
            }
            Log(AutoPilot, $"🩺 Reparación {attempt}/{MaxRepairAttempts}: {LastCompileErrors.Count} error(es)");
            if (!ApplyAnswerCode(AutoPilot, doc, await AskAgentAsync(AutoPilot, WithCode(RepairPrompt(), doc)))) return;
        }
        Log(AutoPilot, "✅ Compila. ▶ Ejecutando...");
        SelectedAgentIndex = AutoPilot;
        await StartProgramAsync(doc);
        Log(AutoPilot, "🏁 Misión completada");
    }

    // ── Chat ──────────────────────────────────────────────────────────────────

    private async Task AskChatAsync(string prompt)
    {
        var model = ChatModel;
        if (string.IsNullOrEmpty(model))
        {
            AddChat("⚠ Sistema", "No hay modelo de chat seleccionado: instala uno o inicia Ollama.", false);
            return;
        }
        try
        {
            AddChat("🤖 " + model, await _ollama.GenerateAsync(model, prompt), false);
        }
        catch (Exception ex)
        {
            AddChat("⚠ Sistema", ex.Message, false);
            StatusMessage = $"⚠ {ex.Message}";
        }
    }

    /// <summary>
    /// Sends the message with the current code as context; an empty message sends nothing.
    /// </summary>
    public async Task SendChatAsync(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        AddChat("👤 Tú", message, true);
        var doc = SelectedDocument;
        await AskChatAsync(doc == null ? message : WithCode(message, doc));
    }

    public async Task ExplainProjectAsync()
    {
        var root = Explorer.RootPath;
        var files = Directory.Exists(root) ? JavaSources(root!) : Array.Empty<string>();
        if (files.Length == 0)
        {
            AddChat("⚠ Sistema", "No hay archivos .java en el proyecto abierto.", false);
            return;
        }
        AddChat("👤 Tú", $"📚 Explica el proyecto ({files.Length} archivo(s))", true);
        var prompt = new StringBuilder("Explica la estructura y el funcionamiento de este proyecto Java.\n");
        foreach (var file in files)
            prompt.Append($"\nArchivo {Path.GetRelativePath(root!, file)}:\n```java\n{await File.ReadAllTextAsync(file)}\n```\n");
        await AskChatAsync(prompt.ToString());
    }

    public async Task ExplainSolutionAsync()
    {
        var doc = SelectedDocument;
        if (doc == null)
        {
            AddChat("⚠ Sistema", "No hay ningún documento abierto.", false);
            return;
        }
        AddChat("👤 Tú", $"🔍 Cuéntame la solución de {doc.FileName}", true);
        await AskChatAsync(WithCode("Cuéntame paso a paso la solución que implementa este archivo y por qué funciona.", doc));
    }
}
