using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace Boo.Server;

/// <summary>Resultado de una herramienta del navegador.</summary>
public sealed record BrowserToolResult(string Text, byte[]? Image = null, string? Mime = null, bool IsError = false);
