using Boo.Services;

namespace Boo.Ai;

/// <summary>
/// Default wiring for the CLI coding agents Boo can use as its AI backend (the provider
/// "CLI del sistema"). Each preset is a command pair: one non-interactive invocation per chat
/// completion, where «{prompt}» (the full prompt text, quoted/escaped automatically) or
/// «{promptfile}» (a UTF-8 file holding the prompt — use this for agents that require a real path,
/// like Aider's --message-file) is replaced, «{systemfile}» (a file holding the system text) is
/// substituted for tools that accept a separate system-instructions input, and «{modo}» (the edit
/// or full hint) marks where the tool goes read-only, edit or unattended. The agent's stdout is the
/// reply. «{prompt}»/«{promptfile}» are optional: when neither appears, Boo feeds the prompt through
/// stdin (used for the tools wired directly on stdin). All of these are editable from Configuración
/// → IA; a custom command just has to honour the same contract.
///
/// Codex's `exec`, Gemini's one-shot mode, Copilot's `-p`, Aider's `--message-file` and OpenCode's
/// `run` accept a non-interactive prompt and exit with the last message on stdout. The auto-approve
/// hints are each tool's own switch or settings-schema wording, empty for the ones with no such
/// thing (Aider/OpenCode — their edits and shell commands already run without a prompt).
/// </summary>
public static class CliAgentPresets
{
    /// <summary>
    /// Entries are shared, mutable instances, so edit a copy made with Clone; changing one in place
    /// changes the default for every later reader. Codex, Gemini and Qwen carry neither «{prompt}»
    /// nor «{promptfile}», so they get the prompt on stdin. OpenCode and «Otro» never set EditArgs,
    /// ReadOnlyArgs or FullArgs, so they keep whatever CliAgent defaults to. They also lack
    /// «{modo}», so no mode hint is ever substituted for them. «Otro» stays last with an empty
    /// Command as the starting point for a custom command.
    /// </summary>
    public static readonly IReadOnlyList<CliAgent> All =
    [
        new()
        {
            // «{modo}» sits before the trailing «-», so the chosen sandbox or approval switch is
            // inserted ahead of the stdin marker. A hint may hold several tokens, like «--sandbox
            // read-only».
            Name = "Codex (OpenAI · ChatGPT)",
            Command = "codex",
            Arguments = "exec --skip-git-repo-check {modo} -",
            EditArgs = "--full-auto",
            ReadOnlyArgs = "--sandbox read-only",
            FullArgs = "--dangerously-bypass-approvals-and-sandbox"
        },
        new()
        {
            Name = "Gemini CLI",
            Command = "gemini",
            Arguments = "{modo}",
            EditArgs = "--approval-mode auto_edit",
            FullArgs = "--yolo",
            ReadOnlyArgs = ""
        },
        new()
        {
            Name = "GitHub Copilot CLI",
            Command = "copilot",
            Arguments = "-p {prompt} {modo}",
            EditArgs = "--allow-tool write",
            FullArgs = "--allow-all-tools",
            ReadOnlyArgs = ""
        },
        new()
        {
            Name = "Aider",
            Command = "aider",
            Arguments = "--message-file {promptfile} --yes-always --no-auto-commits --no-pretty {modo}",
            EditArgs = "",
            FullArgs = "",
            ReadOnlyArgs = "--dry-run"
        },
        // OpenCode's `run [message..]` takes the prompt as positional arguments and writes the
        // assistant's text to stdout. It has no headless approve-all switch — edits and shell
        // commands already run without prompting — so its permissions stay with the user.
        new()
        {
            Name = "OpenCode",
            Command = "opencode",
            Arguments = "run {prompt}"
        },
        // `cursor-agent -p <prompt> --output-format text` returns the reply on stdout; --force
        // (aliased as --yolo) approves its file writes and shell commands on its own.
        new()
        {
            Name = "Cursor CLI",
            Command = "cursor-agent",
            Arguments = "-p {prompt} --output-format text {modo}",
            EditArgs = "--force",
            FullArgs = "--force",
            ReadOnlyArgs = ""
        },
        new()
        {
            Name = "Qwen Code",
            Command = "qwen",
            Arguments = "{modo}",
            EditArgs = "--approval-mode auto_edit",
            FullArgs = "--yolo",
            ReadOnlyArgs = ""
        },
        new()
        {
            Name = "Otro",
            Command = "",
            Arguments = "{prompt}"
        }
    ];

    /// <summary>
    /// How to install and authenticate the agent behind <paramref name="command"/>, or null when
    /// even the presets don't know that executable.
    /// </summary>
    public static string? InstallHint(string command) =>
        command.Trim().ToLowerInvariant() switch
        {
            "codex" => "Instálalo con «npm install -g @openai/codex» y ejecuta «codex» una vez en la terminal para iniciar sesión con tu cuenta de ChatGPT.",
            "gemini" => "Instálalo con «npm install -g @google/gemini-cli» y ejecuta «gemini» una vez para iniciar sesión con tu cuenta de Google.",
            "copilot" => "Instálalo con «npm install -g @github/copilot» y ejecuta «copilot» una vez para iniciar sesión con GitHub.",
            "opencode" => "Instálalo con «npm install -g opencode-ai».",
            "qwen" => "Instálalo con «npm install -g @qwen-code/qwen-code».",
            "aider" => "Instálalo con «python -m pip install aider-install» y después «aider-install».",
            "cursor-agent" => "Sigue las instrucciones de cursor.com/cli.",
            _ => null
        };

    /// <summary>
    /// Clone of <paramref name="agent"/> — profiles are edited in a scratch copy.
    /// </summary>
    public static CliAgent Clone(CliAgent agent) => new()
    {
        Name = agent.Name,
        Command = agent.Command,
        Arguments = agent.Arguments,
        EditArgs = agent.EditArgs,
        ReadOnlyArgs = agent.ReadOnlyArgs,
        FullArgs = agent.FullArgs
    };
}
