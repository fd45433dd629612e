/*
 * Holds the settings model that SettingsStore saves to settings.json; the property initializers
 * are the values a new instance starts with. Copy makes a copy to edit, duplicating the agent and
 * endpoint lists so changes to the copy don't reach the saved instance. CliAgent and ApiEndpoint
 * are the element types of those two lists.
 */
namespace Boo.Services;

/// <summary>Lo que el usuario configura; se guarda en <c>settings.json</c> (<see cref="SettingsStore"/>).</summary>
public sealed class AppSettings
{
    /// <summary>Puerto del servidor MCP y de la API HTTP.</summary>
    public int Port { get; set; } = 5199;

    /// <summary>
    /// The default list of what to explain, one bullet per line, joined with \n.
    /// </summary>
    public string WhatToExplain { get; set; } =
        "- Decisiones de arquitectura: capas, patrones, estructura de carpetas y cómo se comunican las piezas.\n" +
        "- Cada librería o dependencia nueva: por qué esa y no otra.\n" +
        "- Modelos de datos y cambios de base de datos (tablas, columnas, índices, migraciones, scripts SQL).\n" +
        "- Trozos de código no triviales: algoritmos, async/concurrencia, manejo de errores, caché, transacciones.\n" +
        "- Decisiones de seguridad: autenticación, autorización, validación de entradas, secretos.\n" +
        "- Decisiones de rendimiento.\n" +
        "- Refactors o cambios de enfoque, y por qué el enfoque anterior no servía.\n" +
        "- Configuración e infraestructura: inyección de dependencias, appsettings, despliegue.";

    /// <summary>
    /// These numbered rules name the tools explain_decision, get_pending_questions and
    /// answer_question literally, so they must match the tool names the server exposes.
    /// </summary>
    public string Rules { get; set; } =
        "1. Llama a explain_decision justo después de escribir el código de cada decisión, antes de pasar a lo siguiente.\n" +
        "2. Una llamada por decisión. No agrupes varias decisiones en una sola explicación.\n" +
        "3. Explica el PORQUÉ, no solo el qué: qué problema había, qué alternativas consideraste, por qué las descartaste y qué consecuencias tiene.\n" +
        "4. Incluye el fragmento de código clave (no archivos enteros, máximo ~40 líneas) y las rutas de los archivos tocados.\n" +
        "5. Escribe en español, claro, como a un compañero que quiere aprender. Sin relleno ni frases de marketing.\n" +
        "6. Si usas un patrón o concepto (p. ej. Repository, CQRS, IDbContextFactory, Result<T>), explica brevemente qué es y por qué encaja aquí.\n" +
        "7. No expliques cambios triviales (renombrar, typos, formato).\n" +
        "8. Al empezar y al terminar cada tarea llama a get_pending_questions; si hay preguntas, contéstalas con answer_question.\n" +
        "9. Si el servidor Boo no responde, sigue trabajando con normalidad.";

    /// <summary>Clave del nivel de detalle (<see cref="ExplanationDetail"/>).</summary>
    public string Detail { get; set; } = ExplanationDetail.DefaultKey;

    /// <summary>Tema elegido; null hasta que el usuario elige uno.</summary>
    public string? Theme { get; set; }

    public string? LastProjectFolder { get; set; }
    public string? LastViewedProject { get; set; }
    public bool SystemNotifications { get; set; } = true;
    public string? LastSeenVersion { get; set; }
    /// <summary>
    /// Both lists start empty; a new instance has no agents and no endpoints configured.
    /// </summary>
    public List<CliAgent> CliAgents { get; set; } = [];
    public List<ApiEndpoint> ApiEndpoints { get; set; } = [];
    public bool BrowserAutoOpen { get; set; } = true;

    /// <summary>Copia para editar sin tocar la guardada.</summary>
    public AppSettings Copy()
    {
        // MemberwiseClone is enough for the strings, numbers and bools, but it would share the two
        // lists, so they are replaced below.
        var copy = (AppSettings)MemberwiseClone();
        // CliAgent is a mutable class, so each one is duplicated through CliAgentPresets.Clone
        // rather than shared.
        copy.CliAgents = CliAgents.Select(Ai.CliAgentPresets.Clone).ToList();
        // ApiEndpoint is a record with setters; with { } makes a shallow copy of each one, so
        // editing the copy's endpoints leaves the saved ones alone.
        copy.ApiEndpoints = ApiEndpoints.Select(e => e with { }).ToList();
        return copy;
    }
}

/// <summary>Un agente de terminal configurado (ver <see cref="Ai.CliAgentPresets"/>).</summary>
public sealed class CliAgent
{
    /// <summary>
    /// Every field defaults to the empty string, not null.
    /// </summary>
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public string Arguments { get; set; } = "";
    public string EditArgs { get; set; } = "";
    public string ReadOnlyArgs { get; set; } = "";
    public string FullArgs { get; set; } = "";
}

/// <summary>Un modelo por API compatible con OpenAI.</summary>
public sealed record ApiEndpoint
{
    public string Name { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    /// <summary>
    /// ApiKey is the only nullable field here; a new endpoint has no key.
    /// </summary>
    public string? ApiKey { get; set; }
    public string Model { get; set; } = "";
}
