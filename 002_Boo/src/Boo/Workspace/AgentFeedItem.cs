/*
 * Immutable chat entry from an agent; derived properties show an arrow and recipient only when To
 * is set, and flag text or error by Kind.
 */
using System.Windows.Media;

namespace Boo.Workspace;

/// Un mensaje al chat del agente.
public sealed record AgentFeedItem(string Time, string From, Brush FromColor, string? To, Brush? ToColor, string Text, string Kind)
{
    public bool IsHandoff => To != null;
    public string Arrow => To != null ? "  →  " : "";
    public string ToName => To ?? "";
    public bool IsText => Kind == "texto";
    public bool IsError => Kind == "error";
}
