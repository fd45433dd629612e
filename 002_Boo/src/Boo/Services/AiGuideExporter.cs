using System.Net;

namespace Boo.Services;

/// <summary>
/// El fichero para la IA: una página HTML con la guía de <see cref="AgentInstructions.PlainGuide"/>,
/// para abrirla y pegársela entera a cualquier agente.
/// </summary>
public static class AiGuideExporter
{
    public static void Export(AppSettings settings, string path)
    {
        var guide = WebUtility.HtmlEncode(AgentInstructions.PlainGuide(settings));
        File.WriteAllText(path, $$"""
            <!DOCTYPE html>
            <html lang="es">
            <head>
            <meta charset="utf-8">
            <title>Conectar la IA con Boo</title>
            <style>body { font-family: Segoe UI, sans-serif; margin: 2em; } pre { white-space: pre-wrap; background: #f4f4f4; padding: 1em; }</style>
            </head>
            <body>
            <h1>Conectar la IA con Boo</h1>
            <p>Copia todo el texto de abajo y pégaselo a tu agente (Claude Code, Codex, Cursor…): con él sabe conectarse solo.</p>
            <pre>{{guide}}</pre>
            </body>
            </html>
            """);
    }
}
