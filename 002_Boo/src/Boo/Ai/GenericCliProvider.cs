using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Text.Json;
using Boo.Services;
using Boo.Workspace;

namespace Boo.Ai;

// Adaptador de un CLI de IA sin MCP (Gemini, Aider, Antigravity…): solo aporta
// ejecutable, argumentos y una de estas tres plantillas de prompt:
//   {prompt}      Texto como argumento.
//   {promptfile}  Ruta a un fichero temporal con el texto.
//   (ninguna)     El texto se manda por stdin (p. ej. Aider).
// Además:
//   {modo}         Se sustituye por los args de modo del CLI (ReadOnlyArgs /
//                  EditArgs / FullArgs). Varios tokens separados por espacio se
//                  pasan como argumentos independientes (no como un argumento con
//                  espacios): "--permission-mode auto".
// Su salida es texto libre, no eventos estructurados: se muestra tal cual, sin
// heurísticas sobre el texto del agente.
public sealed partial class GenericCliProvider : IAiProvider
{
    private const int MaxHistory = 6;      // tope de intercambios arrastrados
    private const int MaxChars = 1500;     // tope por mensaje, para no desbordar el argumento
    private Services.CliAgent agent;
    private string exe;
    private readonly List<(string User, string Assistant)> _history = new();
    public GenericCliProvider(Services.CliAgent agent, string exePath)
    {
        this.agent = agent;
        exe = exePath;
    }
    public string Name => agent.Name;
    public void ResetConversation() => _history.Clear();
    /// <summary>
    /// Stored as an array of [user, assistant] pairs, the shape LoadState expects.
    /// </summary>
    public string? SaveState() => _history.Count == 0 ? null
        : JsonSerializer.Serialize(_history.Select(h => new[] { h.User, h.Assistant }));
    public void LoadState(string? state)
    {
        _history.Clear();
        if (string.IsNullOrWhiteSpace(state)) return;
        try
        {
            // A JSON null gives no history. Pairs without exactly two elements are skipped.
            foreach (var pair in JsonSerializer.Deserialize<string[][]>(state) ?? Array.Empty<string[]>())
                if (pair.Length == 2) _history.Add((pair[0], pair[1]));
        }
        catch (JsonException) { } // estado guardado ilegible: se sigue sin él
    }
    /// <summary>Localiza un ejecutable por ruta completa o por nombre en el PATH.</summary>
    public static string? Resolve(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Surrounding spaces and quotes are removed, so a pasted "C:\x\tool.exe" still resolves.
        command = command.Trim().Trim('"');
        // A rooted path must exist as given. A bare name loses its extension before the PATH
        // lookup, so "aider.exe" is looked up as "aider".
        return Path.IsPathRooted(command)
            ? File.Exists(command) ? command : null
            : ProcessRunner.FindOnPath(Path.HasExtension(command)
                ? Path.GetFileNameWithoutExtension(command) : command);
    }
    public async Task RunTurnAsync(TurnRequest req, IProgress<AgentEvent> events, CancellationToken ct)
    {
        // These CLIs get no image arguments; the images only reach them through the note appended
        // to the prompt.
        string prompt = WithHistory(req.ImageList.Count > 0
            ? req.Prompt + Attachments.PromptNote(req.ImageList) : req.Prompt);
        string? promptFile = null;
        DateTime started = DateTime.Now;
        var output = new StringBuilder();  // intercambio completo, para el historial
        var pending = new StringBuilder(); // trozo de texto aún sin anunciar
        // El texto se anuncia por tramos: cada línea en blanco cierra uno, que se
        // emite en cuanto queda terminado, así el usuario lo lee mientras el CLI
        // sigue trabajando. Lo que quede pendiente sale al terminar el proceso.
        void FlushPending()
        {
            string text = pending.ToString().Trim();
            pending.Clear();
            if (text.Length > 0) events.Report(new TextEvent(text));
        }
        try
        {
            // With either placeholder, stdin gets an empty string and the prompt travels only
            // through the arguments.
            bool viaArgument = agent.Arguments.Contains("{prompt}") || agent.Arguments.Contains("{promptfile}");
            if (agent.Arguments.Contains("{promptfile}"))
            {
                // Written as UTF-8 without a byte order mark, so the file starts directly with the
                // prompt text.
                promptFile = Path.Combine(Path.GetTempPath(), $"boo-prompt-{Guid.NewGuid():N}.txt");
                await File.WriteAllTextAsync(promptFile, prompt, new UTF8Encoding(false), ct);
            }
            bool bat = exe.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || exe.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);
            string modeArgs = req.Mode switch
            {
                PermissionMode.ReadOnly => agent.ReadOnlyArgs,
                PermissionMode.Full => agent.FullArgs,
                _ => agent.EditArgs,
            };
            // Las plantillas se descomponen en argumentos separados antes de
            // lanzar el proceso: el prompt va como un único argumento (aplanado
            // con SafeForCmd si el CLI es un .cmd/.bat).
            var arguments = new List<string>();
            // Tokenising happens before substitution, so spaces and quotes inside the prompt never
            // split it into several arguments.
            foreach (var tok in Tokenize(agent.Arguments))
            {
                // {modo} is recognised only as a whole token. Inside a larger token it is left as
                // is.
                if (tok == "{modo}") { arguments.AddRange(Tokenize(modeArgs)); continue; }
                // {promptfile} is replaced first, so a literal "{promptfile}" typed in the prompt
                // survives unchanged. The file path is not passed through SafeForCmd.
                arguments.Add(tok.Replace("{promptfile}", promptFile)   // también dentro de un token: --prompt={prompt}
                    .Replace("{prompt}", bat ? SafeForCmd(prompt) : prompt));
            }
            var (code, stderr) = await ProcessRunner.RunAsync(exe, arguments, req.WorkingDirectory,
                viaArgument ? "" : prompt, line =>
                {
                    // Se quitan los códigos ANSI antes de guardar o mostrar la línea.
                    string clean = AnsiPattern().Replace(line, "").TrimEnd();
                    output.AppendLine(clean);
                    if (clean.Length == 0) FlushPending();
                    else pending.AppendLine(clean);
                    // Example: one 5000-character line with no blank lines after it is emitted at
                    // once instead of waiting for the process to end.
                    if (pending.Length > 4000) FlushPending(); // línea inmensa: no esperar más
                }, ct);
            FlushPending(); // lo que no llegó a emitirse durante la ejecución
            // The outer Trim removes the trailing space left when stderr is empty.
            if (code != 0)
                events.Report(new ErrorEvent($"{agent.Name} terminó con código {code}. {AnsiPattern().Replace(stderr, "").Trim()}".Trim()));
            else if (output.ToString().Trim().Length == 0 && stderr.Length > 0)
                events.Report(new TextEvent(AnsiPattern().Replace(stderr, "").Trim()));
            // Stores req.Prompt, not the expanded prompt, so earlier history never nests inside
            // new entries. Failed turns are stored too.
            _history.Add((Cap(req.Prompt), Cap(output.ToString().Trim())));
            // Only the six most recent exchanges are kept; the oldest is dropped first.
            if (_history.Count > MaxHistory) _history.RemoveAt(0);
            events.Report(new DoneEvent($"{agent.Name} · {(DateTime.Now - started).TotalSeconds:0} s"));
        }
        finally
        {
            // Best effort: a failed delete must not replace the turn's own exception.
            if (promptFile is not null) try { File.Delete(promptFile); } catch { }
        }
    }
    /// <summary>Prompt con el historial de la sesión arrastrado por delante: estos
    /// CLI no pueden reanudarse por id, así que el contexto se les manda en el
    /// propio mensaje.</summary>
    private string WithHistory(string prompt)
    {
        if (_history.Count == 0) return prompt;
        var b = new StringBuilder("Conversación anterior en esta sesión (para que tengas contexto):\n\n");
        foreach (var (user, assistant) in _history)
            b.Append("Usuario: ").AppendLine(user).Append("Tú: ").AppendLine(assistant).AppendLine();
        b.AppendLine("Mensaje nuevo del usuario:").Append(prompt);
        return b.ToString();
    }
    /// <summary>
    /// Example: a 1600-character message keeps its first 1500 characters followed by " …".
    /// </summary>
    private static string Cap(string s) => s.Length <= MaxChars ? s : s[..MaxChars] + " …";
    // Una plantilla pasa por cmd.exe cuando el CLI es un .cmd/.bat: cmd expande
    // %VAR% y ^x, y una comilla impar descuadra el parseo por completo. En ese
    // caso se aplanan los saltos de línea, las comillas dobles pasan a simples y
    // %, ^ y ! se cambian por caracteres parecidos que cmd no interpreta.
    private static string SafeForCmd(string s) => s
        .Replace("\r\n", " ⏎ ").Replace('\n', ' ').Replace('\r', ' ')
        .Replace('"', '\'')
        .Replace("%", "％").Replace("^", "ˆ").Replace("!", "ǃ");
    /// <summary>Divide los args en tokens respetando comillas dobles (quitándolas).
    /// Una comilla abierta queda cerrada al final de la cadena.</summary>
    public static List<string> Tokenize(string? s)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        // touched makes a pair of quotes count as a token even when empty. Example: `--a "" "b c"`
        // gives ["--a", "", "b c"].
        bool quoted = false, touched = false;
        string value = s ?? "";
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '"')
            {
                quoted = !quoted;
                touched = true;
                continue;
            }
            if (char.IsWhiteSpace(c) && !quoted)
            {
                // Runs of unquoted whitespace produce no empty tokens, because current is empty
                // and touched is false.
                if (current.Length > 0 || touched) tokens.Add(current.ToString());
                current.Clear();
                touched = false;
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0 || touched) tokens.Add(current.ToString());
        return tokens;
    }
    /// <summary>Códigos que pintan colores o mueven el cursor y que los CLI mandan
    /// también por un pipe.</summary>
    [GeneratedRegex(@"\x1B(?:\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|[@-Z\\-_])")]
    private static partial Regex AnsiPattern();
}
