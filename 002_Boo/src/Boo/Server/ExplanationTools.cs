/*
 * Exposes MCP tools through which an agent records the decisions it makes, reads the rules, lists
 * earlier entries and answers questions. All persistent state goes through the injected
 * ExplanationStore. ExplainDecision builds an Explanation from its arguments plus the first token
 * of the request's User-Agent header, saves it, and then adds a count of pending questions to its
 * reply. That count steers the agent toward get_pending_questions, whose returned ids are the ones
 * answer_question expects.
 */
using System.ComponentModel;
using System.Text;
using Boo.Models;
using Boo.Services;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.Server;

namespace Boo.Server;

/// <summary>
/// Tools that CLI agents (Claude Code, Codex, Qwen) use to report their work:
/// explain each decision as they make it, check as they go, and answer the
/// user's questions.
/// </summary>
[McpServerToolType]
public sealed class ExplanationTools
{
    /// <summary>
    /// Backing store for explanations and questions; every tool except get_rules reads or writes
    /// through it.
    /// </summary>
    private readonly ExplanationStore store;
    private readonly SettingsStore settings;
    /// <summary>
    /// Used only to read the User-Agent header of the current MCP request.
    /// </summary>
    private readonly IHttpContextAccessor http;

    public ExplanationTools(ExplanationStore store, SettingsStore settings, IHttpContextAccessor http)
    {
        this.store = store;
        this.settings = settings;
        this.http = http;
    }

    [McpServerTool(Name = "explain_decision"),
     Description("Registra y muestra al desarrollador una decisión que acabas de tomar (arquitectura, dependencia, modelo de datos, código no trivial...). Explica sobre todo el PORQUÉ. Una llamada por decisión, justo después de escribir el código.")]
    public async Task<string> ExplainDecision(
        [Description("Nombre del proyecto (el indicado en CLAUDE.md/AGENTS.md o, si no hay, la carpeta raíz del repositorio).")] string project,
        [Description("Título corto de la decisión, p. ej. 'Uso IDbContextFactory en vez de DbContext inyectado'.")] string title,
        [Description("Categoría: arquitectura | codigo | datos | dependencia | seguridad | rendimiento | refactor | configuracion | otro")] string category,
        [Description("Qué has decidido o hecho, en 1-3 frases.")] string decision,
        [Description("POR QUÉ: el razonamiento detrás de la decisión. Es lo más importante; sé concreto.")] string reasoning,
        [Description("SIEMPRE: capa a la que afecta. frontend (UI, componentes, páginas, estilos, estado del cliente) | backend (API, servicios, lógica de negocio, acceso a datos) | fullstack (ambas) | infraestructura (BD, despliegue, CI, configuración).")] string? layer = null,
        [Description("Qué problema o situación había antes de decidir.")] string? context = null,
        [Description("Alternativas que consideraste y por qué las descartaste.")] string? alternatives = null,
        [Description("Consecuencias, costes o riesgos de esta decisión (trade-offs).")] string? tradeoffs = null,
        [Description("Rutas de los archivos creados o modificados.")] string[]? files = null,
        [Description("Fragmento de código clave (no archivos enteros, máx. ~40 líneas).")] string? codeSnippet = null,
        [Description("Lenguaje del fragmento: csharp, sql, xaml, ts, json...")] string? codeLanguage = null,
        [Description("Tu nombre de agente/modelo, p. ej. 'Claude Code (Opus)', 'Codex'.")] string? agent = null)
    {
        // The record's argument order differs from this method's: context follows category, and
        // layer comes last.
        var input = new ExplanationInput(project, title, category, context, decision, reasoning,
            alternatives, tradeoffs, files, codeSnippet, codeLanguage, agent, layer);

        // The agent string from the header may be null when no User-Agent is present.
        var explanation = Explanation.Create(input, UserAgent());
        // The explanation is saved before the reply is built, so the id reported below already
        // exists in the store.
        await store.AddAsync(explanation);

        var reply = new StringBuilder($"Explicación registrada (id {explanation.Id}).");
        // When the stored layer equals this literal, the reply asks for an explicit layer on later
        // calls.
        if (explanation.Layer == "sin-indicar")
            reply.Append(" Falta la capa: en las próximas llamadas indica layer = frontend, backend, fullstack o infraestructura.");

        // Pending questions are counted only for this call's project, so questions from other
        // projects are not mentioned here.
        int pending = await store.CountPendingAsync(project);
        if (pending > 0) reply.Append($" El desarrollador tiene {pending} pregunta(s) nueva(s): llama a get_pending_questions.");

        return reply.ToString();
    }

    [McpServerTool(Name = "get_pending_questions"),
     Description("Devuelve las preguntas que el desarrollador te ha hecho desde Boo sobre tus explicaciones. Llámala al empezar y al terminar cada tarea.")]
    public async Task<string> GetPendingQuestions(
        [Description("Nombre del proyecto. Vacío = todos los proyectos.")] string? project = null)
    {
        // Each question is listed with its questionId, which is the key answer_question looks up.
        var questions = await store.TakePendingQuestionsAsync(project);
        if (questions.Count == 0) return "No hay preguntas pendientes.";

        var sb = new StringBuilder($"Hay {questions.Count} pregunta(s). Respóndelas con answer_question:\n");
        foreach (var q in questions)
            sb.AppendLine($"\n- questionId: {q.QuestionId}\n  Sobre: \"{q.ExplanationTitle}\" ({q.Project})\n  Pregunta: {q.Question}");
        return sb.ToString();
    }

    [McpServerTool(Name = "answer_question"),
     Description("Responde a una pregunta del desarrollador (obtenida con get_pending_questions). Explica con claridad y con ejemplos si ayuda.")]
    public async Task<string> AnswerQuestion(
        [Description("questionId devuelto por get_pending_questions.")] string questionId,
        [Description("Tu respuesta.")] string answer)
    {
        // Surrounding whitespace is trimmed before lookup, but the not-found message echoes the id
        // exactly as received.
        bool ok = await store.AnswerAsync(questionId.Trim(), answer);
        return ok ? "Respuesta enviada al desarrollador." : $"No existe ninguna pregunta con id '{questionId}'.";
    }

    /// <summary>
    /// Passes a null project, so the rules come from the current settings alone and not from any
    /// project.
    /// </summary>
    [McpServerTool(Name = "get_rules"),
     Description("Devuelve las normas actualizadas de Boo: qué tienes que explicar y cómo. Llámala al empezar cada tarea.")]
    public string GetRules() => AgentInstructions.ForProject(null, settings.Current);

    [McpServerTool(Name = "list_explanations"),
     Description("Lista las últimas explicaciones ya registradas en un proyecto, para no repetirte y mantener coherencia.")]
    public async Task<string> ListExplanations(
        [Description("Nombre del proyecto. Vacío = todos.")] string? project = null,
        [Description("Máximo de resultados (por defecto 20).")] int limit = 20)
    {
        // Clamp keeps the limit in 1..200; for example, 0 and -5 become 1 and 500 becomes 200.
        var items = await store.RecentSummariesAsync(project, Math.Clamp(limit, 1, 200));
        return items.Count == 0 ? "Aún no hay explicaciones." : string.Join('\n', items);
    }

    private string? UserAgent()
    {
        // HttpContext can be null when no request is in progress; a missing header becomes "".
        var ua = http.HttpContext?.Request.Headers.UserAgent.ToString();
        // Keeps only the first space-separated token; for example, "agent/1.2 (x64)" becomes
        // "agent/1.2". A blank header gives null.
        return string.IsNullOrWhiteSpace(ua) ? null : ua.Split(' ')[0];
    }
}
