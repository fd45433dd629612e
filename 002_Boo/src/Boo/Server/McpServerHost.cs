/*
 * Builds a slim ASP.NET Core app on localhost at the configured port. It registers both stores as
 * singletons, the MCP server with three tool classes over stateless HTTP at /mcp, and a set of
 * minimal-API routes. Most routes create an ExplanationTools per request and return its text, so
 * the MCP tools and the plain HTTP API share one code path; answering a question calls the store
 * directly. DisposeAsync stops and releases the app, and does nothing when there is no app.
 */
using Boo.Models;
using Boo.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Boo.Server;

/// <summary>
/// El servidor local de Boo en <c>localhost:{Port}</c>: MCP (HTTP streamable) en <c>/mcp</c> con las
/// herramientas de los agentes (explicaciones, permisos y navegador), y la API HTTP que explica <see cref="AgentInstructions.HttpApiHelp"/>,
/// que hace lo mismo para quien no tiene las herramientas cargadas.
/// </summary>
public sealed class McpServerHost : IAsyncDisposable
{
    /// <summary>
    /// Null until StartAsync sets it, and null again after disposal.
    /// </summary>
    private WebApplication? _app;

    public async Task StartAsync(ExplanationStore store, SettingsStore settings)
    {
        // The port is read once; changing the setting later doesn't move the running server.
        var port = settings.Current.Port;
        var builder = WebApplication.CreateSlimBuilder();
        // With no logging providers, the framework's own log messages go nowhere.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://localhost:{port}");
        builder.Services.AddSingleton(store).AddSingleton(settings).AddHttpContextAccessor();
        // Stateless HTTP transport handles each MCP request on its own, with no session kept
        // between calls.
        builder.Services
            .AddMcpServer(o =>
            {
                o.ServerInfo = new() { Name = AgentInstructions.ServerName, Version = NewsFeed.Current.ToString() };
                o.ServerInstructions = AgentInstructions.ServerInstructions(settings.Current);
            })
            .WithHttpTransport(o => o.Stateless = true)
            .WithTools<ExplanationTools>()
            .WithTools<PermissionTools>()
            .WithTools<BrowserTools>();

        var app = builder.Build();
        app.MapMcp("/mcp");

        // Each request gets a new ExplanationTools built with the IHttpContextAccessor from that
        // request's services.
        ExplanationTools Tools(HttpContext http) => new(store, settings, http.RequestServices.GetRequiredService<IHttpContextAccessor>());
        static IResult Text(string text, int status = 200) =>
            Results.Text(text, "text/plain; charset=utf-8", statusCode: status);

        app.MapGet("/", () => Text("Boo funcionando"));
        app.MapGet("/api/http", () => Text(AgentInstructions.HttpApiHelp(port)));
        app.MapGet("/api/rules", (HttpContext http) => Text(Tools(http).GetRules()));
        // limit defaults to 20 when the query string leaves it out.
        app.MapGet("/api/explanations", async (HttpContext http, string? project, int? limit) =>
            Text(await Tools(http).ListExplanations(project, limit ?? 20)));
        // The JSON body binds to ExplanationInput; a missing title or reasoning gets a 400 here,
        // before the tools run.
        app.MapPost("/api/explanations", async (HttpContext http, ExplanationInput e) =>
            string.IsNullOrWhiteSpace(e.Title) || string.IsNullOrWhiteSpace(e.Reasoning)
                ? Text("title y reasoning son obligatorios.", StatusCodes.Status400BadRequest)
                : Text(await Tools(http).ExplainDecision(e.Project, e.Title, e.Category, e.Decision, e.Reasoning,
                    e.Layer, e.Context, e.Alternatives, e.Tradeoffs, e.Files, e.CodeSnippet, e.CodeLanguage, e.Agent)));
        app.MapGet("/api/questions", async (HttpContext http, string? project) =>
            Text(await Tools(http).GetPendingQuestions(project)));
        // An empty answer gives 400, and an id the store doesn't know (AnswerAsync returning
        // false) gives 404; the id is trimmed before the lookup.
        app.MapPost("/api/questions/{id}/answer", async (string id, AnswerBody body) =>
            string.IsNullOrWhiteSpace(body.Answer) ? Text("Falta answer.", StatusCodes.Status400BadRequest)
            : await store.AnswerAsync(id.Trim(), body.Answer) ? Text("Respuesta enviada al desarrollador.")
            : Text($"No existe ninguna pregunta con id '{id}'.", StatusCodes.Status404NotFound));

        _app = app;   // guardada antes de arrancar: si el puerto está ocupado, DisposeAsync la libera igual
        await app.StartAsync();
    }

    private sealed record AnswerBody(string? Answer);

    public async ValueTask DisposeAsync()
    {
        // Disposing twice, or before any start, returns straight away.
        if (_app is null) return;
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }
}
