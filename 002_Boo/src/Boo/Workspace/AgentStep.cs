/*
 * Holds one agent step as an immutable record with value equality.
 */
namespace Boo.Workspace;

/// <summary>
/// Time stays a string, and nothing stops IsText and IsError from both being true.
/// </summary>
public sealed record AgentStep(string Time, string Text, bool IsText, bool IsError);
