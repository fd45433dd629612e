using System.Text.Json;
using Boo.Ai;

namespace Boo.Workspace;

/// <summary>
/// El resumen de un turno de la IA, que se queda como una caja pequeña al final del bloque de la respuesta: qué modelo ha contestado, cuánto contexto ocupa la
/// conversación, cuánto ha tardado y las acciones que ha hecho. El texto se rehace desde los campos; el hueco libre y la advertencia se calculan aquí.
/// </summary>
public sealed record TurnSummary(string Provider, string Model, int Seconds, long Context, long Fresh, long Written, int Actions, int Agents, int Files, bool Stopped,
    long ContextWindow = 0)                       // tamaño conocido de la memoria de la IA (si lo dice el proveedor); si no, se supone
{
    /// <summary>En miles (k) o millones (M), en español.</summary>
    private static string K(long n) => ClaudeCodeProvider.Tokens(n);

    /// <summary>La cabecera de la caja: «Claude Code · Opus 4.8 (1M de contexto)».</summary>
    public string Title => Model is { Length: > 0 } ? $"{Provider} · {Model}" : Provider;

    /// <summary>
    /// Whole minutes, then the remainder: 125 seconds reads "2 min 5 s", and 59 seconds stays "59
    /// s".
    /// </summary>
    public string DurationText => Seconds >= 60 ? $"{Seconds / 60} min {Seconds % 60} s" : $"{Seconds} s";
    /// <summary>
    /// The singular applies to exactly one; zero takes the plural, "0 acciones".
    /// </summary>
    public string ActionsText => Actions == 1 ? "1 acción" : $"{Actions} acciones";
    public string AgentsText => $"{Agents} agentes";
    /// <summary>Ficheros que ha tocado este turno (editados y creados).</summary>
    public string FilesText => Files == 1 ? "1 archivo" : $"{Files} archivos";
    /// <summary>
    /// The turn's usage starts its agent count at 1 for the main agent, so only a count above one
    /// means subagents ran.
    /// </summary>
    public bool HasAgents => Agents > 1;
    public bool HasFiles => Files > 0;
    /// <summary>
    /// All three at zero means the provider reported no usage for this turn.
    /// </summary>
    public bool HasTokens => Context + Fresh + Written > 0;

    /// <summary>La memoria de la que dispone la IA: la que nos diga el proveedor (en Claude se ve al elegir su «(1M de contexto)»);
    /// si no, se supone por su tamaño.</summary>
    public long ContextMax => ContextWindow > 0 ? ContextWindow : Context > 200_000 ? 1_000_000 : 200_000;

    /// <summary>¿Sabemos de verdad cuánta tiene? (para diferenciarlo en el chivato: dato real o supuesto).</summary>
    public bool KnowsWindow => ContextWindow > 0;

    /// <summary>Qué parte de ella ocupa esta conversación (lo que se reenvía con cada mensaje), tope al 100 % por si fuera por encima.</summary>
    public double ContextPercent => Math.Min(100, Context * 100.0 / ContextMax);

    /// <summary>«524k de 1M».</summary>
    public string ContextText => $"{K(Context)} de {K(ContextMax)}";

    /// <summary>El nivel del medidor: verde hasta el 70 %, ambar hasta el 90, rojo después (avisar antes del borde).</summary>
    public string ContextLevel => ContextPercent >= 90 ? "full" : ContextPercent >= 70 ? "high" : "ok";

    /// <summary>Explicación del medidor, al pasar el ratón (la ventana lo asigna como tooltip).</summary>
    public string ContextTip =>
        $"Contexto: lo que ocupa esta conversación en la memoria de trabajo de la IA (tus mensajes, sus respuestas, los archivos " +
        $"que ha leído…): {ContextText}, el {ContextPercent:0} %{(KnowsWindow ? "." : " (tamaño de la memoria supuesto: esta IA no lo dice).")} " +
        (ContextLevel == "ok" ? "Hay sitio de sobra." : "Cuando se llena, la IA resume lo anterior y se pierden detalles: si vas a cambiar de tema, empieza una conversación nueva.");

    /// <summary>
    /// Fresh is the input plus cache writes, added up over every main-agent call of the turn, so it
    /// can exceed Context.
    /// </summary>
    public string FreshText => $"{K(Fresh)} nuevos";
    /// <summary>
    /// Written adds up the output of every main-agent call in the turn.
    /// </summary>
    public string WrittenText => $"{K(Written)} escritos";

    /// <summary>
    /// Conversations store this JSON as the text of an Info message, so renaming a property breaks
    /// summaries that are already saved.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Returns null for malformed JSON. The restore code only tries this on text that starts with
    /// '{'.
    /// </summary>
    public static TurnSummary? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<TurnSummary>(json); }
        catch (JsonException) { return null; }
    }
}
