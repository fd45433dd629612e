/*
 * Exposes MCP tools that let an agent drive the embedded browser view of a project window. Each
 * public tool method packs its arguments into a JsonObject and passes it through Mcp to RunAsync.
 * RunAsync runs on the WPF dispatcher, looks up the project's view with BooBrowsers.Find, branches
 * on the tool name and returns a BrowserToolResult. Mcp then turns that result into a text block
 * plus an optional image block. browser_navigate is the only tool that can run when the view has
 * no page loaded; every other tool fails with NoBrowser in that case.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using Boo.Workspace;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Boo.Server;

/// <summary>
/// Tools that give the agent EYES: lets it open the app it is building in Boo's own browser,
/// see how it looks (screenshots at any width), read its console and poke at the page with JavaScript.
/// </summary>
[McpServerToolType]
public sealed class BrowserTools
{
    /// <summary>
    /// Holds the same six strings used as the Name of each McpServerTool attribute below and as the
    /// cases RunAsync branches on.
    /// </summary>
    public static readonly string[] Names =
    {
        "browser_screenshot", "browser_navigate", "browser_reload", "browser_console", "browser_eval", "browser_device",
    };

    /// <summary>
    /// Returned by every tool except browser_navigate when no project view exists or the view has
    /// no page loaded.
    /// </summary>
    private const string NoBrowser =
        "No hay ninguna página abierta en el navegador de Boo. Pídele al usuario que lo abra " +
        "(botón 🌐 de arriba a la derecha, o Herramientas → Navegador), o usa browser_navigate " +
        "con la dirección de la app y se abrirá solo.";

    // --- descriptions: one place per description ---

    public const string ScreenshotDesc =
        "Captura de lo que el usuario ve ahora en el navegador de Boo (la app " +
        "que está probando, con el iPhone/iPad elegido). Úsala para comprobar cómo " +
        "queda un diseño después de cambiarlo.";
    public const string NavigateDesc =
        "Abre una dirección en el navegador de Boo (localhost:7217, https://…, o la ruta de un .html del " +
        "proyecto) y devuelve la captura. Si el usuario tiene la sesión iniciada en ese navegador, la usa.";
    public const string ReloadDesc = "Recarga la página del navegador de Boo (por ejemplo tras compilar) y devuelve la captura.";
    public const string ConsoleDesc = "Lo último de la consola del navegador de Boo: errores de JavaScript, avisos, fallos de red y lo que escriba la página.";
    public const string EvalDesc =
        "Ejecuta JavaScript en la página del navegador de Boo y devuelve el resultado (JSON): para " +
        "consultar el DOM, estilos calculados, tamaños o el estado, o para pulsar/escribir al probar " +
        "algo. Usa la sesión del usuario: no envíes formularios ni borres datos reales sin que te lo pida.";
    public const string DeviceDesc =
        "Cambia cómo se ve la página en el navegador de Boo: pantalla (la del usuario, como en su navegador), " +
        "escritorio o monitor (Full HD 1920 × 1080), portatil (1440 × 900), ajustada (el ancho del panel de Boo), " +
        "ipad (tablet, 820 × 1180) " +
        "o iphone (móvil, 393 × 852); simulados como el aparato (pantalla, densidad, Safari de iOS y táctil), " +
        "y devuelve la captura. Úsala para comprobar el diseño responsive en tablet y en móvil. El usuario lo ve cambiar.";
    /// <summary>
    /// Shared description for the optional project parameter of every tool; Mcp passes that value
    /// on to BooBrowsers.Find.
    /// </summary>
    private const string ProjectDesc = "Nombre del proyecto (si hay varios abiertos en Boo). Vacío = el último usado.";

    /// <summary>Runs one tool on the UI thread.</summary>
    public static Task<BrowserToolResult> RunAsync(string tool, JsonObject a, string project) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            // Navigate is handled before the HasPage check because it is the call that loads a
            // page into an empty view. InvokeAsync with an async lambda yields a task of a task.
            // Unwrap flattens it, so callers await the whole body and not just the part before its
            // first await.
            if (tool == "browser_navigate")
            {
                // Navigating is how the agent OPENS the browser, so it lands in whichever project
                // window fits — not blindly in whatever window happens to be focused.
                var nav = BooBrowsers.Find(project);
                if (nav is null) return Fail("No hay ninguna ventana de proyecto abierta en Boo.");
                // A false done flag still leads to a screenshot as long as some page ended up
                // loaded; only the intro text changes and points to the console.
                var (done, url) = await nav.NavigateAndWaitAsync(Str(a, "url"));
                // If no page is loaded after the attempt, the request URL is echoed back, because
                // the returned url may be empty.
                if (!nav.HasPage) return Fail($"No se pudo abrir {Str(a, "url")}.");
                return await Shot(nav, false, done ? $"Abierta {url}." : $"La carga de {Str(a, "url")} no terminó bien (mira browser_console).");
            }

            // The property pattern covers both a null view and a view with HasPage false.
            if (BooBrowsers.Find(project) is not { HasPage: true } view) return Fail(NoBrowser);

            switch (tool)
            {
                case "browser_screenshot":
                    return await Shot(view, Bool(a, "full_page"), "Esto es lo que ve el usuario.");

                case "browser_reload":
                {
                    var done = await view.ReloadAndWaitAsync();
                    return await Shot(view, false, done ? "Recargada." : "La recarga no terminó bien (mira browser_console).");
                }

                case "browser_console":
                {
                    // A missing only_errors key counts as true, matching the default of the
                    // Console method. For example, {} filters to errors and warnings, while
                    // {"only_errors": false} returns every entry.
                    var onlyErrors = a["only_errors"] is null || Bool(a, "only_errors");
                    var lines = view.ConsoleEntries(onlyErrors);
                    // An empty list gets a different message depending on whether filtering was
                    // on.
                    return new BrowserToolResult(lines.Count == 0
                        ? (onlyErrors ? "Sin errores ni avisos en la consola." : "La consola está vacía.")
                        : string.Join("\n", lines));
                }

                case "browser_eval":
                    // Script failures are turned into an error result instead of faulting the
                    // dispatcher task.
                    try { return new BrowserToolResult(await view.EvalAsync(Str(a, "script"))); }
                    catch (Exception e) { return Fail("Error al ejecutar: " + e.Message); }

                case "browser_device":
                    // The device string is passed unchanged. It is "" when the key is missing,
                    // because Str maps absent values to an empty string.
                    await view.SetDeviceAsync(Str(a, "device"), Bool(a, "landscape"));
                    return await Shot(view, false, "Vista cambiada.");

                // Reached only by a direct RunAsync call with a name outside the six handled here.
                default:
                    return Fail("Herramienta desconocida: " + tool);
            }
        }).Task.Unwrap();

    /// <summary>
    /// Used by screenshot, navigate, reload and device. Only browser_screenshot can ask for a
    /// full-page capture; the other tools always pass false. The text reports the URL and device as
    /// they stand after the action.
    /// </summary>
    private static async Task<BrowserToolResult> Shot(BrowserView view, bool fullPage, string intro)
    {
        var (png, mime) = await view.CaptureAsync(fullPage);
        return new BrowserToolResult($"{intro}\nPágina: {view.CurrentUrl}\nVista: {view.DeviceDescription}", png, mime);
    }

    /// <summary>
    /// Builds the text block first and appends an image block only when a capture exists. A missing
    /// MIME type falls back to image/png, and IsError is carried over so failures reach the client
    /// as tool errors.
    /// </summary>
    private static async Task<CallToolResult> Mcp(string tool, JsonObject args, string? project)
    {
        var r = await RunAsync(tool, args, project);
        var blocks = new List<ContentBlock> { new TextContentBlock { Text = r.Text } };
        if (r.Image is { } png) blocks.Add(ImageContentBlock.FromBytes(png, r.Mime ?? "image/png"));
        return new CallToolResult { Content = blocks, IsError = r.IsError };
    }

    /// <summary>
    /// Marked ReadOnly, like browser_console, because neither tool calls navigate, reload, eval or
    /// device changes.
    /// </summary>
    [McpServerTool(Name = "browser_screenshot", ReadOnly = true), Description(ScreenshotDesc)]
    public static Task<CallToolResult> Screenshot(
        [Description("true = la página entera (hasta 6000 px de alto); false = solo lo que se ve.")] bool full_page = false,
        [Description(ProjectDesc)] string? project = null) =>
        Mcp("browser_screenshot", new JsonObject { ["full_page"] = full_page }, project);

    [McpServerTool(Name = "browser_navigate"), Description(NavigateDesc)]
    public static Task<CallToolResult> Navigate(
        [Description("Dirección o ruta.")] string url,
        [Description(ProjectDesc)] string? project = null) =>
        Mcp("browser_navigate", new JsonObject { ["url"] = url }, project);

    [McpServerTool(Name = "browser_reload"), Description(ReloadDesc)]
    public static Task<CallToolResult> Reload(
        [Description(ProjectDesc)] string? project = null) =>
        Mcp("browser_reload", new JsonObject(), project);

    [McpServerTool(Name = "browser_console", ReadOnly = true), Description(ConsoleDesc)]
    public static Task<CallToolResult> Console(
        [Description("true = solo errores y avisos.")] bool only_errors = true,
        [Description(ProjectDesc)] string? project = null) =>
        Mcp("browser_console", new JsonObject { ["only_errors"] = only_errors }, project);

    [McpServerTool(Name = "browser_eval"), Description(EvalDesc)]
    public static Task<CallToolResult> Eval(
        [Description("Expresión JavaScript; se devuelve su valor (p. ej. getComputedStyle(document.querySelector('h1')).fontSize).")] string script,
        [Description(ProjectDesc)] string? project = null) =>
        Mcp("browser_eval", new JsonObject { ["script"] = script }, project);

    [McpServerTool(Name = "browser_device"), Description(DeviceDesc)]
    public static Task<CallToolResult> Device(
        [Description("pantalla | escritorio | portatil | ipad | iphone | ajustada")] string device,
        [Description("true = en horizontal.")] bool landscape = false,
        [Description(ProjectDesc)] string? project = null) =>
        Mcp("browser_device", new JsonObject { ["device"] = device, ["landscape"] = landscape }, project);

    /// <summary>
    /// An error result carries only a message, with no image or MIME type.
    /// </summary>
    private static BrowserToolResult Fail(string message) => new BrowserToolResult(message, null, null, true);
    /// <summary>
    /// Returns "" for a null object, a missing key or a JSON null.
    /// </summary>
    private static string Str(JsonObject? a, string k) => a?[k]?.ToString() ?? "";
    /// <summary>
    /// Accepts a JSON boolean or a string that bool.TryParse reads, such as "true" or "True".
    /// Anything else gives false; for example, 1 fails the bool read, "1" fails parsing, and the
    /// result is false.
    /// </summary>
    private static bool Bool(JsonObject? a, string k) => a?[k] is JsonValue v && (v.TryGetValue(out bool b) ? b : bool.TryParse(v.ToString(), out b) && b);
}
