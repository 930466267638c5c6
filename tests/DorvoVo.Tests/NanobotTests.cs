/*
 * Tests the AI agents and chat against a local HTTP server that StandIn starts on a free loopback
 * port, with OLLAMA_HOST pointing at it. Each test creates StandIn before Start, and Start waits
 * for the model list unless told not to. Agents are addressed by index in AgentLogs: 0 autopilot,
 * 1 repair, 2 explain, 3 suggestions, 4 document, 5 optimize, 6 objective. Tests wait on log lines
 * or chat counts rather than fixed delays, and ScriptedDialogs answers input prompts and records
 * what was asked.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.VisualTree;
using OllamaStandIn;
using Xunit;

namespace DorvoVo.Tests;

/// <summary>
/// The Ollama stand-in on a free port of 127.0.0.1, with OLLAMA_HOST pointing at it.
/// </summary>
public sealed class StandIn : IDisposable
{
    /// <summary>
    /// Listening on port 0 lets the OS choose a free port, which is recorded before the listener
    /// stops; with serving false no server starts, so requests to that port fail.
    /// </summary>
    public StandIn(bool serving = true)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        if (serving) (Server = new StandInServer(Port)).Start();
        // The variable is process-wide, so it affects every session opened while this object
        // lives; Dispose clears it.
        Environment.SetEnvironmentVariable("OLLAMA_HOST", $"http://127.0.0.1:{Port}");
    }

    public int Port { get; }
    public StandInServer? Server { get; }

    public void Dispose()
    {
        Server?.Dispose();
        Environment.SetEnvironmentVariable("OLLAMA_HOST", null);
    }
}

public class NanobotTests
{
    private const string Model = "llama3.2:latest";

    private static async Task<Session> Start(ScriptedDialogs dialogs, bool withModels = true)
    {
        var session = await DocumentTests.Start(dialogs: dialogs);
        // Models arrive asynchronously; waiting for at least one keeps the selection checks from
        // running too early.
        if (withModels) await Session.Until(() => session.Vm.Models.Count > 0);
        return session;
    }

    /// <summary>
    /// Polls one agent's log until a line contains the text.
    /// </summary>
    private static Task Logged(Session session, int agent, string text) =>
        Session.Until(() => session.Vm.AgentLogs[agent].Any(l => l.Contains(text)));

    private static Button Button(Session session, string content) => session.Find<Button>(b => b.Content as string == content);

    [AvaloniaFact]
    public async Task Models_fill_both_lists_and_an_installed_model_joins_them()
    {
        using var standIn = new StandIn();
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        var agentModels = session.Named<ComboBox>("OllamaModelsCombo");
        var chatModels = session.Named<ComboBox>("DashboardModelCombo");
        // The single served model starts selected in both the agent and chat lists.
        Assert.Equal((Model, Model), (agentModels.SelectedItem, chatModels.SelectedItem));

        // Installing the queued name adds it as "qwen2.5-coder:latest" to both lists, and both
        // selections stay on the first model.
        dialogs.Inputs.Enqueue("qwen2.5-coder");
        session.Tap(session.Named<Button>("InstallModelsBtn"));
        await Session.Until(() => session.Vm.Models.Count == 2);
        Assert.Equal(new object[] { Model, "qwen2.5-coder:latest" }, chatModels.Items);
        Assert.Equal(2, agentModels.ItemCount);
        Assert.Equal((Model, Model), (agentModels.SelectedItem, chatModels.SelectedItem));

        // An empty name is still asked for, making two prompts in all, but installs nothing.
        dialogs.Inputs.Enqueue("");
        session.Tap(session.Named<Button>("InstallModelsBtn"));
        Assert.Equal(2, dialogs.Asked.Count);
        Assert.Equal(2, session.Vm.Models.Count);
    }

    [AvaloniaFact]
    public async Task Privacy_shows_its_message()
    {
        using var standIn = new StandIn();
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        session.Tap(Button(session, "🔒 Privacidad y Ollama"));
        Assert.Equal(new[] { "🔒 Privacidad y Ollama" }, dialogs.Asked);
    }

    [AvaloniaFact]
    public async Task Dashboard_shows_the_chosen_agents_log_and_names_it_with_the_model()
    {
        using var standIn = new StandIn();
        using var session = await Start(new ScriptedDialogs());
        var vm = session.Vm;
        // A new terminal becomes the active tab, so the dashboard list stays hidden until the
        // Nanobots header is tapped.
        vm.NewTerminal();
        session.Pump();
        Assert.False(session.Named<ListBox>("DashboardLogList").IsEffectivelyVisible);

        session.Tap(session.Find<Button>(b => b.DataContext == vm.NanobotsTab && b.Content is StackPanel));
        Assert.True(session.Named<ListBox>("DashboardLogList").IsEffectivelyVisible);
        // Index 2 shows the explainer's log, and its title pairs the agent's name with the
        // selected model.
        session.Named<ComboBox>("DashboardAgentCombo").SelectedIndex = 2;
        Assert.Same(vm.AgentLogs[2], session.Named<ListBox>("DashboardLogList").ItemsSource);
        Assert.Equal($"📖 Explicador · {Model}", session.Find<TextBlock>(t => t.Text?.StartsWith("📖 Explicador ·") == true).Text);
    }

    [AvaloniaFact]
    public async Task Agents_send_the_code_log_their_steps_answer_in_the_chat_and_write_back_code()
    {
        using var standIn = new StandIn();
        using var session = await Start(new ScriptedDialogs());
        var vm = session.Vm;
        var doc = vm.SelectedDocument!;
        // Writing Sistema.out instead of System.out makes the build fail, so repair has an error
        // to send.
        doc.Document.Text = DocumentTests.MainJava.Replace("System.out", "Sistema.out");
        await vm.BuildAsync();
        // The server answers by echoing the prompt, which ends with the code in a java block, so
        // the applied code equals what was sent and the document ends unchanged.
        var code = doc.Document.Text;

        session.Tap(Button(session, "🩺 Reparar"));
        await Logged(session, 1, "✅ Código aplicado a Main.java");
        // Running repair also selects its log in the dashboard combo.
        Assert.Equal(1, session.Named<ComboBox>("DashboardAgentCombo").SelectedIndex);
        Assert.Contains(vm.AgentLogs[1], l => l.Contains($"📤 Enviando") && l.Contains(Model));
        Assert.StartsWith($"🩺 Reparador: [{Model}] Recibí un prompt de", vm.ChatMessages.Last().Message);
        Assert.EndsWith("```java\n" + code + "```", vm.ChatMessages.Last().Message);
        Assert.Equal(code, doc.Document.Text);

        // Each tuple gives a button, its agent's log index and whether its answer is written back;
        // only Document and Optimize apply code.
        foreach (var (button, agent, writes) in new[] { ("📖 Explicar", 2, false), ("💡 Sugerencias", 3, false), ("📝 Documentar", 4, true), ("⚡ Optimizar", 5, true) })
        {
            session.Tap(Button(session, button));
            await Logged(session, agent, "📥 Respuesta recibida");
            // A short pause lets any write-back line follow the response line before its absence
            // is checked.
            await Task.Delay(50);
            Assert.Equal(writes, vm.AgentLogs[agent].Any(l => l.Contains("✅ Código aplicado")));
        }
        Assert.Equal(code, doc.Document.Text);

        // With no documents open, repair logs a warning instead of sending.
        vm.Documents.Clear();
        session.Tap(Button(session, "🩺 Reparar"));
        await Logged(session, 1, "⚠ No hay ningún documento abierto");
    }

    [AvaloniaFact]
    public async Task Objective_asks_the_goal_and_writes_the_answers_code()
    {
        using var standIn = new StandIn();
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        dialogs.Inputs.Enqueue("Saludar al usuario");
        session.Tap(Button(session, "🎯 OBJETIVO"));
        await Logged(session, 6, "✅ Código aplicado a Main.java");
        Assert.Contains(session.Vm.AgentLogs[6], l => l.EndsWith("🎯 Objetivo: Saludar al usuario"));
    }

    [AvaloniaFact]
    public async Task Auto_pilot_builds_repairs_up_to_three_times_and_runs_what_builds()
    {
        using var standIn = new StandIn();
        var dialogs = new ScriptedDialogs();
        using var session = await Start(dialogs);
        var vm = session.Vm;
        // Removing every semicolon makes each build fail; repairs echo the broken code, so one
        // build plus three after repairs gives four compiles, three repairs, then the abort.
        vm.SelectedDocument!.Document.Text = DocumentTests.MainJava.Replace(";", "");

        dialogs.Inputs.Enqueue("Imprimir Hola");
        session.Tap(session.Named<Button>("AutoPilotBtn"));
        await Logged(session, 0, "misión abortada");
        Assert.Equal(3, vm.AgentLogs[0].Count(l => l.Contains("🩺 Reparación")));
        Assert.Equal(4, vm.AgentLogs[0].Count(l => l.Contains("🔨 Compilando")));

        // Valid code builds at once, so the autopilot runs it and "Hola" is printed.
        vm.SelectedDocument!.Document.Text = DocumentTests.MainJava;
        dialogs.Inputs.Enqueue("Imprimir Hola");
        session.Tap(session.Named<Button>("AutoPilotBtn"));
        await Logged(session, 0, "🏁 Misión completada");
        await Session.Until(() => vm.ActiveTerminal.OutputText.Contains("[Proceso terminado con código 0]"));
        Assert.Contains("Hola\n", vm.ActiveTerminal.OutputText);
    }

    [AvaloniaFact]
    public async Task Chat_sends_messages_the_project_and_the_solution_request()
    {
        using var standIn = new StandIn();
        using var session = await Start(new ScriptedDialogs());
        var vm = session.Vm;
        var input = session.Named<TextBox>("ChatInput");

        // Whitespace-only input sends nothing.
        input.Text = "   ";
        Session.Click(Button(session, "🤖 Enviar"));
        Assert.Empty(vm.ChatMessages);

        input.Text = "¿Qué hace?";
        Session.Click(Button(session, "🤖 Enviar"));
        await Session.Until(() => vm.ChatMessages.Count == 2);
        // Sending clears the input; the user's message and the reply get separate background
        // colours, checked on the rendered bubble borders.
        Assert.Equal("", input.Text);
        Assert.Equal(("👤 Tú: ¿Qué hace?", "#1c232c"), (vm.ChatMessages[0].Message, vm.ChatMessages[0].BgColor));
        Assert.StartsWith($"🤖 {Model}: [{Model}]", vm.ChatMessages[1].Message);
        Assert.EndsWith(DocumentTests.MainJava + "```", vm.ChatMessages[1].Message);
        session.Pump();
        var bubbles = session.Named<ItemsControl>("ChatLogControl").GetVisualDescendants().OfType<Border>().Where(b => b.DataContext is DorvoVo.ViewModels.ChatMessage).ToList();
        Assert.Equal(Color.Parse("#0b1a12"), ((ISolidColorBrush)bubbles[1].Background!).Color);

        Session.Click(Button(session, "📚 Explicar Proyecto"));
        await Session.Until(() => vm.ChatMessages.Count == 4);
        // The project request names the file count, 2 here for Main.java and Other.java.
        Assert.Equal("👤 Tú: 📚 Explica el proyecto (2 archivo(s))", vm.ChatMessages[2].Message);
        Session.Click(Button(session, "🔍 Contar Solución"));
        await Session.Until(() => vm.ChatMessages.Count == 6);
        Assert.EndsWith(DocumentTests.MainJava + "```", vm.ChatMessages[5].Message);
    }

    [AvaloniaFact]
    public async Task A_missing_server_or_an_unknown_model_is_reported_not_thrown()
    {
        // With no server, the status line warns, the model list stays empty, and ExplainAsync logs
        // that no model is selected instead of throwing.
        using (new StandIn(serving: false))
        {
            using var offline = await Start(new ScriptedDialogs(), withModels: false);
            await Session.Until(() => offline.Vm.StatusMessage.StartsWith("⚠ Ollama no está disponible en http://127.0.0.1:"));
            Assert.Equal(0, offline.Named<ComboBox>("OllamaModelsCombo").ItemCount);
            await offline.Vm.ExplainAsync();
            Assert.Contains(offline.Vm.AgentLogs[2], l => l.Contains("No hay modelo seleccionado"));
        }

        var standIn = new StandIn();
        using var session = await Start(new ScriptedDialogs());
        var vm = session.Vm;
        // A model the server does not have yields a 404, which is shown as a system chat message.
        vm.Models.Add("fantasma");
        vm.ChatModel = "fantasma";
        await vm.SendChatAsync("hola");
        Assert.Equal("⚠ Sistema: Ollama respondió 404: model 'fantasma' not found", vm.ChatMessages.Last().Message);

        // Disposing StandIn stops the server mid-session, so the next agent request fails and the
        // failure is logged.
        standIn.Dispose();
        await vm.ExplainAsync();
        Assert.Contains(vm.AgentLogs[2], l => l.Contains("❌ Ollama no está disponible"));
    }
}
