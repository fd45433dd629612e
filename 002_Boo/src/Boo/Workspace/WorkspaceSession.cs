using System.Text.Json;
using System.Text.Json.Serialization;

namespace Boo.Workspace;

/// <summary>
/// La sesión del workspace en disco: lo que hay que restaurar al volver a abrir Boo en la misma carpeta —qué estaba abierto, en qué modo y la conversación— para no empezar de cero.
/// Los deserializadores son tolerantes: sesiones guardadas por versiones anteriores (sin «mode», sin «chat»…) siguen cargando, sin romper nada.
/// </summary>
public sealed class WorkspaceSessionData
{
    public DateTimeOffset SavedAt { get; set; }
    public string Root { get; set; } = "";
    public string Mode { get; set; } = "";                  // "terminal" | "chat" | "" (sesión anterior al modo IA)
    public List<string> OpenFiles { get; set; } = [];
    public string? ActiveFile { get; set; }

    /// <summary>Las conversaciones de la sesión (modo IA), cada una con su motor y su historial. La que se restaura al arrancar es la <see cref="ActiveConversationId"/>.</summary>
    public List<Conversation> Conversations { get; set; } = [];
    public string? ActiveConversationId { get; set; }

    // ── Compatibilidad con sesiones anteriores a las conversaciones (un único «Provider»/«ProviderState»/«Chat»): se leen al arrancar y se convierten en la
    //    primera conversación, y nunca más se escriben, así el resto del código ya solo conoce las conversaciones.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Provider { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? ProviderState { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<SavedMessage>? Chat { get; set; }
}

/// <summary>
/// Una conversación del modo IA: lo suyo es su historial (y, si no es Claude, el estado de su motor); el resto son sus preferencias guardadas con ella.
/// Se guarda con el proyecto, junto a las demás, para retomarla otro día; la que está abierta se restaura al momento al arrancar.
/// </summary>
public sealed class Conversation
{
    /// <summary>
    /// Ten hex characters of a GUID without dashes, so ids stay short.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public string Title { get; set; } = "Conversación nueva";       // se renombra sola con el primer mensaje, salvo si se le pone título a mano
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>Cierta si tiene algún mensaje tuyo guardado (se usa para no guardar ni listar las conversaciones vacías).</summary>
    [JsonIgnore]
    public bool HasUserMessages => Messages.Any(m => m.Role == "User");

    /// <summary>El título que toca si no se ha pedido uno aparte: la primera frase de tu primer mensaje (acotada), o «Conversación nueva» si aún no hay ninguno.</summary>
    public static string TitleFrom(IEnumerable<SavedMessage> messages)
    {
        // Only the first message with role "User" counts; if its text is null or blank, the
        // default title is used even when later messages have text.
        var first = messages.FirstOrDefault(m => m.Role == "User")?.Text;
        if (string.IsNullOrWhiteSpace(first)) return "Conversación nueva";
        // Only the first line is kept, trimmed, so a trailing "\r" from Windows line endings goes
        // too.
        var one = first.Split('\n')[0].Trim();
        // Over 60 characters it is cut at 60, trailing spaces are removed and "…" is added, so a
        // title is at most 61 characters.
        return one.Length <= 60 ? one : one[..60].TrimEnd() + "…";
    }

    public string? Provider { get; set; }                   // el proveedor de esta conversación (id)

    /// <summary>Estado opaco que el proveedor necesita para retomar la conversación (id de sesión, historial propio, credenciales con las que se empezó…).</summary>
    public string? ProviderState { get; set; }

    public List<SavedMessage> Messages { get; set; } = [];
    /// <summary>Herramientas de los comandos de la barra (el paréntesis del botón) que has marcado como siempre permitidas en esta conversación. Solo para los comandos propios (las CLIs pueden autorizar herramientas en mitad de sesión, pero su estado interno no se da a reconstruir desde fuera). Vacía al empezar, como Claude por defecto.</summary>
    public List<string> AlwaysAllowed { get; set; } = [];
}
