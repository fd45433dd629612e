using System.Text.RegularExpressions;

namespace Boo.Services;

/// <summary>
/// Los textos para conectar cualquier agente (Claude Code, Codex, Cursor...) con Boo:
/// las instrucciones del servidor MCP, el bloque para el proyecto y la configuración de cada herramienta.
/// </summary>
public static class AgentInstructions
{
    /// <summary>
    /// This is the server key in every generated command and config snippet. The literal "boo" in
    /// headings and in the block markers does not follow it.
    /// </summary>
    public const string ServerName = "boo";

    /// <summary>Una explicación completa de ejemplo, en el JSON que acepta la API.</summary>
    public const string ExampleJson = """
        {
          "project": "PedidosCompras",
          "title": "Uso IDbContextFactory en vez de inyectar el DbContext",
          "category": "arquitectura",
          "layer": "backend",
          "context": "PedidoService se usa desde componentes Blazor Server. El circuito de cada usuario vive mientras tiene la pestaña abierta.",
          "decision": "PedidoService recibe IDbContextFactory<AppDbContext> y crea un DbContext corto en cada operación.",
          "reasoning": "Un DbContext inyectado como scoped viviría lo mismo que el circuito: horas. Acumularía entidades en el change tracker y, si dos eventos de la UI llegan a la vez, lanzaría 'A second operation was started on this context'. Con la factoría cada operación tiene su propio contexto, corto y sin estado compartido.",
          "alternatives": "DbContext transient: evita compartir, pero cada componente que lo inyecta lo retiene durante toda su vida. OwningComponentBase: funciona, pero obliga a heredar de una clase base en cada componente.",
          "tradeoffs": "Hay que acordarse de 'await using' en cada método. Las entidades devueltas quedan desconectadas: para actualizar hay que adjuntarlas o volver a leerlas.",
          "files": ["Services/PedidoService.cs", "Program.cs"],
          "codeLanguage": "csharp",
          "codeSnippet": "public async Task<Pedido?> ObtenerAsync(int id)\n{\n    await using var db = await _factory.CreateDbContextAsync();\n    return await db.Pedidos.AsNoTracking()\n        .Include(p => p.Lineas)\n        .FirstOrDefaultAsync(p => p.Id == id);\n}",
          "agent": "Claude Code"
        }
        """;

    public static string McpUrl(int port) => $"http://localhost:{port}/mcp";
    /// <summary>
    /// Same host and port as McpUrl; this is the POST endpoint listed in HttpApiHelp.
    /// </summary>
    public static string RestUrl(int port) => $"http://localhost:{port}/api/explanations";

    // ----------------------------------------------- Se entregan al conectar (MCP initialize)

    /// <summary>
    /// Viaja en el <c>initialize</c> del MCP: los clientes que lo soportan (Claude Code, Codex...)
    /// lo meten en el contexto de la sesión sin que nadie tenga que pedirlo.
    /// </summary>
    public static string ServerInstructions(AppSettings s) => $"""
        Boo: el desarrollador sigue tu trabajo en esta app y quiere entender POR QUÉ tomas cada decisión.
        Llama a get_rules al empezar una tarea para leer las normas actualizadas.
        Usa explain_decision cada vez que tomes una decisión relevante (arquitectura, dependencias, datos, código no trivial...).
        Indica siempre la capa (layer): frontend, backend, fullstack o infraestructura.
        Si el usuario tiene abierta su app en el navegador de Boo, puedes verla con browser_screenshot; para diseño responsive, mírala también como ipad e iphone con browser_device.

        {ExplanationDetail.For(s.Detail).Rules.Trim()}
        Si alguna norma de abajo contradice el nivel de detalle, manda el nivel de detalle.
        Llama a get_pending_questions al empezar y al terminar cada tarea y responde con answer_question.

        QUÉ EXPLICAR:
        {s.WhatToExplain.Trim()}

        NORMAS:
        {s.Rules.Trim()}
        """;

    // ------------------------------------------------------- Lo que se escribe en el proyecto

    /// <summary>
    /// El bloque del proyecto para CLAUDE.md / AGENTS.md.
    /// Entre marcadores, para poder actualizarlo sin pisar lo que el repositorio ya tenía.
    /// </summary>
    public static string ProjectBlock(AppSettings s) =>
        $"<!-- boo:start -->\n{ForProject(null, s).Trim()}\n<!-- boo:end -->";

    /// <summary>
    /// El texto entero de instrucciones para un proyecto.
    /// <paramref name="project"/> es el nombre de la carpeta (null si todavía no se sabe: el agente lo deduce del repositorio).
    /// </summary>
    public static string ForProject(string? project, AppSettings s)
    {
        // ProjectBlock passes null, so the saved block names no folder and fits any repository. A
        // non-null name is quoted verbatim, and the agent is told to use it exactly.
        var proj = project is null
            ? "Proyecto: usa como `project` el nombre de la carpeta raíz del repositorio."
            : $"Proyecto: `{project}` (usa exactamente este valor en el parámetro `project`).";

        // Interpolated settings are inserted as they are. The raw string's indentation is stripped
        // only from the literal text, so extra lines of WhatToExplain or Rules keep their own
        // indentation. Trim only drops leading and trailing blank space, so each heading stays
        // next to its content.
        return $"""
            ## Boo — explica tus decisiones al desarrollador

            El desarrollador sigue tu trabajo en la app **Boo** (servidor MCP `{ServerName}`, {McpUrl(s.Port)}) y quiere entender **por qué** haces las cosas. Es obligatorio en este proyecto.
            {proj}

            Registra cada decisión con `explain_decision`, siempre con la capa (`layer`). `get_pending_questions` y `answer_question`: preguntas que te hace desde Boo. `list_explanations`: lo ya explicado, para no repetirte.

            ### Nivel de detalle
            {ExplanationDetail.For(s.Detail).Rules.Trim()}
            Si alguna norma de abajo contradice el nivel de detalle, manda el nivel de detalle.

            ### Qué tienes que explicar
            {s.WhatToExplain.Trim()}

            ### Normas
            {s.Rules.Trim()}

            {HttpFallback(s.Port)}
            """;
    }

    /// <summary>
    /// This is the shared closing section of ForProject. It sends agents to /api/http while the MCP
    /// tools are not loaded.
    /// </summary>
    public static string HttpFallback(int port) => $"""
        ### Si no ves las herramientas de boo
        Solo cargan en una sesión nueva: díselo una vez al desarrollador (sesión nueva o `/mcp`). Mientras, no te saltes las explicaciones: usa la API HTTP de Boo, que hace lo mismo (cómo: `GET http://localhost:{port}/api/http`).
        """;

    /// <summary>Cómo usar la API HTTP de Boo, que hace lo mismo que las herramientas MCP.</summary>
    public static string HttpApiHelp(int port)
    {
        // Same localhost base as McpUrl, so every endpoint line is built from one value.
        var baseUrl = $"http://localhost:{port}";

        // Double-dollar raw string: only {{...}} interpolates, so the single braces in the
        // {"answer": ...} body are printed as they are.
        return $$"""
            API HTTP de Boo: lo mismo que las herramientas MCP, para cuando no las tienes cargadas.

            - POST {{baseUrl}}/api/explanations — registra una explicación. JSON (lo mismo que explain_decision):
              project, title, category (arquitectura | codigo | datos | dependencia | seguridad | rendimiento | refactor | configuracion | otro), layer (frontend | backend | fullstack | infraestructura),
              context, decision, reasoning, alternatives, tradeoffs, files[], codeSnippet, codeLanguage, agent.
              title y reasoning son obligatorios.
            - GET  {{baseUrl}}/api/questions?project=NOMBRE — preguntas pendientes del desarrollador.
            - POST {{baseUrl}}/api/questions/ID/answer con {"answer": "..."} — responde una pregunta.
            - GET  {{baseUrl}}/api/rules — normas vigentes.
            - GET  {{baseUrl}}/api/explanations?project=NOMBRE — lo que ya has explicado.

            En Windows, escribe el JSON en un fichero UTF-8 y envíalo con
            curl -X POST URL -H "Content-Type: application/json" --data-binary @fichero.json
            (pasar el JSON con -d en la línea de comandos puede romper los acentos).
            """;
    }

    // ------------------------------------------------- Cómo añadir el servidor en cada herramienta

    /// <summary>Comando para Claude Code, con alcance de usuario.</summary>
    public static string ClaudeCodeCommand(int port) =>
        $"claude mcp add --transport http --scope user {ServerName} {McpUrl(port)}";

    /// <summary>~/.codex/config.toml (Codex).</summary>
    public static string CodexToml(int port) =>
        $"""
        # ~/.codex/config.toml
        [mcp_servers.{ServerName}]
        url = "{McpUrl(port)}"
        """;

    /// <summary>.cursor/mcp.json (Cursor).</summary>
    public static string CursorJson(int port) =>
        $$"""
        // .cursor/mcp.json  (Cursor)
        {
          "mcpServers": {
            "{{ServerName}}": { "url": "{{McpUrl(port)}}" }
          }
        }
        """;

    /// <summary>.mcp.json para Claude Code — transporte HTTP explícito.</summary>
    public static string McpJson(int port) =>
        $$"""
        {
          "mcpServers": {
            "{{ServerName}}": { "type": "http", "url": "{{McpUrl(port)}}" }
          }
        }
        """;

    /// <summary>Cursor: solo acepta "url" y el transporte lo deduce de él.</summary>
    public static string CursorOnlyJson(int port) =>
        $$"""
        {
          "mcpServers": {
            "{{ServerName}}": { "url": "{{McpUrl(port)}}" }
          }
        }
        """;

    /// <summary>Ejemplo de llamada a la API REST desde PowerShell, sin romper los acentos.</summary>
    public static string PowerShellExample(int port) =>
        $$"""
        $body = @{
          project      = "MiProyecto"
          title        = "Uso IDbContextFactory en vez de DbContext inyectado"
          category     = "arquitectura"
          layer        = "backend"
          context      = "Blazor Server mantiene el circuito vivo mucho tiempo"
          decision     = "Crear un DbContext por operación con IDbContextFactory"
          reasoning    = "Un DbContext no es thread-safe y en un circuito vive demasiado..."
          files        = @("Services/PedidoService.cs")
          codeSnippet  = "await using var db = await _factory.CreateDbContextAsync();"
          codeLanguage = "csharp"
          agent        = "MiAgente"
        } | ConvertTo-Json

        Invoke-RestMethod -Method Post -Uri "{{RestUrl(port)}}" `
          -ContentType "application/json; charset=utf-8" `
          -Body ([Text.Encoding]::UTF8.GetBytes($body))
        """;

    // ----------------------------------------------- El mensaje que se le pega a otro agente

    /// <summary>
    /// Un único mensaje autocontenido: se le pega a cualquier agente (ChatGPT/Codex) y,
    /// leyéndolo entero, sabe conectarse solo.
    /// </summary>
    public static string PlainGuide(AppSettings s)
    {
        // El JSON en una sola línea, sin espacios.
        static string OneLine(string json) => Regex.Replace(json, @"\s+", "");
        var mcp = OneLine(McpJson(s.Port));
        // The Cursor variant has no "type" key, so it is built separately rather than reusing the
        // .mcp.json shape.
        var cursor = OneLine(CursorOnlyJson(s.Port));
        var url = McpUrl(s.Port);

        // Step 3 tells the agent to replace an existing block between the same markers. The
        // markers it sees come from ProjectBlock, so changing them there changes what an agent
        // will look for and replace.
        return $"""
            INSTRUCCIONES PARA LA IA — CONECTARSE A BOO

            El desarrollador quiere que expliques el PORQUÉ de cada decisión que tomes en este proyecto.
            Lo lee en la app de escritorio Boo, que expone un servidor MCP local.

            Servidor MCP: {url}   (nombre: {ServerName}, transporte: HTTP streamable)

            PASO 1. Comprueba que la app está abierta: GET http://localhost:{s.Port}/ debe responder "Boo funcionando".
                    Si no responde, pide al desarrollador que abra Boo y espera.

            PASO 2. Registra el servidor MCP según tu herramienta (si no puedes, enséñale el comando al desarrollador):
              - Claude Code: {ClaudeCodeCommand(s.Port)}
                             o, solo para este proyecto, en .mcp.json: {mcp}
              - Codex CLI:   en ~/.codex/config.toml → [mcp_servers.{ServerName}] url = "{url}"
              - Cursor:      en .cursor/mcp.json → {cursor}
              Las herramientas MCP solo aparecen en una sesión nueva. Si estás a mitad de sesión y no ves explain_decision,
              NO esperes: usa ya la API HTTP (GET http://localhost:{s.Port}/api/http explica cómo)
              y dile al desarrollador que abra una sesión nueva o ejecute /mcp para cargar las herramientas.

            PASO 3. Guarda las normas en el proyecto: añade el bloque de abajo (con los marcadores) al final de CLAUDE.md
                    (Claude Code) o AGENTS.md (Codex, Cursor y otros) en la raíz del repositorio. Si ya existe un bloque
                    entre los mismos marcadores, sustitúyelo. Usa como project el nombre de la carpeta raíz.

            PASO 4. Llama a get_rules y a get_pending_questions, y dile al desarrollador en una frase que estás conectado.

            ===== BLOQUE PARA CLAUDE.md / AGENTS.md =====
            {ProjectBlock(s)}
            ===== FIN DEL BLOQUE =====
            """;
    }

    /// <summary>
    /// The embedded \n keep the body multi-line inside the single quotes, which POSIX shells pass
    /// as one argument. HttpApiHelp gives the file-based form for Windows.
    /// </summary>
    public static string CurlExample(int port) =>
        "curl -X POST " + RestUrl(port) + " -H \"Content-Type: application/json\" -d '{\n" +
        "  \"project\": \"MiProyecto\",\n" +
        "  \"title\": \"Uso IDbContextFactory en vez de DbContext inyectado\",\n" +
        "  \"category\": \"arquitectura\",\n" +
        "  \"layer\": \"backend\",\n" +
        "  \"context\": \"Blazor Server mantiene el circuito vivo mucho tiempo\",\n" +
        "  \"decision\": \"Crear un DbContext por operación con IDbContextFactory\",\n" +
        "  \"reasoning\": \"Un DbContext no es thread-safe y vive demasiado en un circuito...\",\n" +
        "  \"files\": [\"Services/PedidoService.cs\"],\n" +
        "  \"codeSnippet\": \"await using var db = await _factory.CreateDbContextAsync();\",\n" +
        "  \"codeLanguage\": \"csharp\",\n" +
        "  \"agent\": \"MiAgente\"\n" +
        "}'";
}
