/*
 * A WPF dialog that edits a working list of configured CLI agents and lets the user install known
 * agents, or log in to them, in an external terminal. The constructor fills the list with clones
 * of the saved agents, adds one preset button per entry in CliAgentPresets.All and builds the
 * known-agents table. Selecting a row copies its fields into the form under the _loading guard,
 * and edits in the form flow back into the selected row. Install and login both go through
 * RunAsync, which polls a success check on a timer while the terminal runs. Save checks every row
 * and writes clones of them into a copy of the settings.
 */
using System.Windows;
using System.Windows.Controls;
using Boo.Ai;
using Boo.Services;

namespace Boo.Views;

public partial class CliAgentsWindow : Window
{
    /// <summary>
    /// Status of a known-agent row. Warn marks an editor-extension copy of claude, or an installed
    /// agent whose IsLoggedIn returned false.
    /// </summary>
    public enum StatusKind { None, Ok, Warn }

    /// <summary>Una línea de la tabla "agentes conocidos" y lo que se puede hacer con ella.</summary>
    public sealed record KnownRow(
        KnownAgent Agent,
        string StatusText,
        StatusKind Kind,
        bool CanInstall,
        string InstallLabel,
        string? InstallTooltip,
        bool CanLogin)
    {
        /// <summary>
        /// La sesión ya está iniciada: iniciar otra pisaría las credenciales de las otras ventanas de la extensión.
        /// </summary>
        public bool CanRelogin => CanLogin && Kind == StatusKind.Ok && AgentInstaller.IsLoggedIn(Agent) == true;
        /// <summary>
        /// Se muestra el botón solo cuando falta iniciarla.
        /// </summary>
        public bool ShowLogin => CanLogin && !CanRelogin;
    }

    /// <summary>
    /// Read in the constructor and written only by Save_Click.
    /// </summary>
    private readonly SettingsStore _settings;
    /// <summary>
    /// Working list bound to the list control. Rows are clones, and Save writes clones of them into
    /// a settings copy, so the stored list changes only on Save.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<CliAgent> _rows;
    /// <summary>
    /// True while List_SelectionChanged fills the boxes. Without it, each TextChanged would write
    /// half-loaded text back into the selected row.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while RunAsync is watching a terminal. Install_Click and Login_Click return early, so
    /// only one install or login is tracked at a time.
    /// </summary>
    private bool _busy;

    public CliAgentsWindow(SettingsStore settings)
    {
        InitializeComponent();
        _settings = settings;
        _rows = new System.Collections.ObjectModel.ObservableCollection<CliAgent>(
            settings.Current.CliAgents.Select(CliAgentPresets.Clone));
        List.ItemsSource = _rows;

        foreach (var preset in CliAgentPresets.All)
        {
            var p = preset;
            // ¿Está ya este agente en el PC? (si no, avisamos al editarlo, en vez de dejar que falle al abrir Boo).
            var installed = p.Command.Length > 0 && GenericCliProvider.Resolve(p.Command) != null;

            var button = new Button
            {
                Content = installed ? p.Name + " ✓" : p.Name,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 6, 6),
                ToolTip = p.Command.Length == 0
                    ? "Un agente que no está en la lista"
                    : installed
                        ? "Instalado: " + p.Command
                        : "Todavía no está en tu PC. " + (CliAgentPresets.InstallHint(p.Command) ?? "Instálalo antes de usarlo."),
            };
            // Each click adds a fresh clone, so the same preset can be added several times as
            // separate rows. Selecting the clone loads it into the form.
            button.Click += (_, _) =>
            {
                var row = CliAgentPresets.Clone(p);
                _rows.Add(row);
                List.SelectedItem = row;
                // Sin comando elegido (agente no listado): enfocamos el nombre para que lo escriba.
                var target = p.Command.Length == 0 ? NameBox : ArgsBox;
                // Focus is deferred at Input priority so it runs after the selection change has
                // made the form visible and filled its boxes.
                Dispatcher.BeginInvoke(new Func<bool>(() => target.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            };
            Presets.Children.Add(button);
        }

        RefreshKnown();
    }

    private CliAgent? Current => List.SelectedItem as CliAgent;

    private void RefreshKnown()
    {
        // The table is rebuilt from scratch on each call, so it shows what is on disk now. An
        // agent that is not found gets Install. A claude that resolves to an editor copy gets
        // Warn, with both install and login. Any other agent is installed and offers login only.
        Known.ItemsSource = AgentInstaller.All.Select(a =>
        {
            var path = AgentInstaller.Locate(a);
            var auth = AgentInstaller.IsLoggedIn(a);
            // Only the "claude" command is checked for a copy inside an editor extension.
            var editorCopy = a.Command == "claude" && AgentInstaller.IsEditorCopy(path);

            if (path is null)
                return new KnownRow(a,
                    a.NpmPackage is not null && !AgentInstaller.HasNpm ? "No instalado. Se instalará también Node.js, que lo necesita." : "No instalado.",
                    StatusKind.None, true,
                    "Instalar",
                    "Ejecuta: " + AgentInstaller.InstallScript(a),
                    false);

            if (editorCopy)
                return new KnownRow(a,
                    "Funciona con la copia de una extensión de editor. Instálalo aparte para no depender de él.",
                    StatusKind.Warn, true,
                    "Instalar aparte",
                    "Ejecuta: " + AgentInstaller.InstallScript(a),
                    true);

            // auth is a nullable bool. True gives Ok with "logged in", false gives Warn, and null
            // (unknown) gives Ok with a hint to log in if needed.
            return new KnownRow(a, auth == true
                    ? "Instalado y con sesión iniciada. Ya aparece en el selector de IA."
                    : auth == false
                        ? "Instalado. Falta iniciar sesión."
                        : "Instalado. Si no has iniciado sesión, hazlo aquí.",
                auth == false ? StatusKind.Warn : StatusKind.Ok,
                false, "", null,
                true);
        }).ToList();
    }

    private void ShowKnown_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection makes List_SelectionChanged collapse the form and show FormEmpty.
        List.SelectedItem = null;
        RefreshKnown();
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag carries its KnownRow. A click is ignored while busy or when the
        // Tag is not a KnownRow.
        if (_busy || (sender as FrameworkElement)?.Tag is not KnownRow row) return;
        var a = row.Agent;
        // Install counts as done once Locate finds the agent. For claude the found copy must also
        // not be an editor copy, which is what "install separately" needs.
        await RunAsync("Instalar " + a.Name, AgentInstaller.InstallScript(a),
            "Instalando " + a.Name + " en la ventana que se ha abierto…",
            () => { var p = AgentInstaller.Locate(a); return p != null && !(a.Command == "claude" && AgentInstaller.IsEditorCopy(p)); },
            "¡" + a.Name + " instalado! Ya puedes cerrar la ventana de la terminal (Enter).");
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || (sender as FrameworkElement)?.Tag is not KnownRow row) return;
        var a = row.Agent;
        // Cuándo se escribieron sus credenciales antes: el login de esta ventana es el primero que cuenta *después*.
        var before = AgentInstaller.CredentialsWrittenAt(a);
        // If credentials had timestamp T before, only a write later than T counts. If there were
        // none before, any timestamp counts.
        await RunAsync("Iniciar sesión en " + a.Name, AgentInstaller.LoginScript(a),
            "Inicia sesión en " + a.Name + " en la ventana que se ha abierto (y en el navegador si se abre)…",
            () => AgentInstaller.CredentialsWrittenAt(a) is { } at && (before is null || at > before),
            "¡Sesión iniciada en " + a.Name + "! Ya puedes cerrar la ventana de la terminal (Enter).");
    }

    /// <summary>
    /// Abre la terminal y vigila el resultado. No se puede esperar a que ella se cierre: aquí no la abrimos
    /// nosotros, y hay ventanas (las de lanzar Boo) que no se pueden seguir y no anuncian cuándo acaban.
    /// </summary>
    private async Task RunAsync(string title, string script, string waitingText, Func<bool> succeeded, string successText)
    {
        _busy = true;
        SetStatus(waitingText, "AccentText");

        // Nos vamos enterando mientras la ventana sigue abierta (o al cerrarse), no solo cuando se cierre.
        var done = false;
        // A DispatcherTimer ticks on the UI thread, so the tick can touch Status and the table
        // directly. It checks the success test every 1.5 s.
        var poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        poll.Tick += (_, _) =>
        {
            // done makes the success message appear only once, whether a tick or the check after
            // the await sees success first.
            if (done || !succeeded()) return;
            done = true;
            SetStatus(successText, "Ok");
            RefreshKnown();
        };
        poll.Start();
        try
        {
            // When this await returns, the check is run once more below, in case success came
            // between two ticks.
            await AgentInstaller.RunInTerminalAsync(title, script);
            if (!done && succeeded())
            {
                done = true;
                // The "close the terminal" sentence is removed here because the await has already
                // returned. The Replace only matches because both callers end successText with
                // that exact phrase.
                SetStatus(successText.Replace(" Ya puedes cerrar la ventana de la terminal (Enter).", ""), "Ok");
            }
            else if (!done)
            {
                // La ventana se ha cerrado pero no vemos las credenciales. No decimos "¡sesión iniciada!"
                // porque no lo sabemos: pedimos mirarlo.
                SetStatus("Se ha cerrado la ventana. Si ha ido bien, ya aparece en el selector de IA; si no, mira el estado de abajo.", "TextDim");
            }
        }
        catch (Exception ex)
        {
            SetStatus("No se pudo abrir la terminal: " + ex.Message, "Err");
        }
        finally
        {
            // Stopping the timer in finally keeps it from polling after an exception. RefreshKnown
            // runs on every exit path.
            poll.Stop();
            _busy = false;
            RefreshKnown();
        }
    }

    private void SetStatus(string text, string brushKey)
    {
        Status.Text = text;
        // The brush is looked up by resource key, so the colour follows whatever that key resolves
        // to.
        Status.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _loading = true;
        var r = Current;
        FormScroll.Visibility = r is null ? Visibility.Collapsed : Visibility.Visible;
        FormEmpty.Visibility = r is null ? Visibility.Visible : Visibility.Collapsed;
        NameBox.Text = r?.Name ?? "";
        CommandBox.Text = r?.Command ?? "";
        ArgsBox.Text = r?.Arguments ?? "";
        EditBox.Text = r?.EditArgs ?? "";
        ReadOnlyBox.Text = r?.ReadOnlyArgs ?? "";
        FullBox.Text = r?.FullArgs ?? "";
        // Hides any test result left over from the previously selected row.
        TestOutput.Visibility = Visibility.Collapsed;
        UpdateCommandHint();
        _loading = false;
    }

    private void Field_Changed(object sender, TextChangedEventArgs e)
    {
        // Any box change rewrites all six fields, trimmed, into the selected row.
        if (_loading || Current is not { } r) return;
        r.Name = NameBox.Text.Trim();
        r.Command = CommandBox.Text.Trim();
        r.Arguments = ArgsBox.Text.Trim();
        r.EditArgs = EditBox.Text.Trim();
        r.ReadOnlyArgs = ReadOnlyBox.Text.Trim();
        r.FullArgs = FullBox.Text.Trim();
        // Only changes to CommandBox re-resolve the executable for the hint.
        if (sender == CommandBox) UpdateCommandHint();
        // Redraws the list so an edited name shows up in it at once.
        List.Items.Refresh();
    }

    private void UpdateCommandHint()
    {
        var command = CommandBox.Text.Trim();
        CommandHint.Text = command.Length == 0
            ? "El ejecutable del agente: su nombre si está en el PATH, o la ruta completa."
            : GenericCliProvider.Resolve(command) is { } p
                ? "Encontrado: " + p
                : "No encuentro «" + command + "» en tu PC. " + (CliAgentPresets.InstallHint(command) ?? "Instálalo o escribe la ruta completa al ejecutable.");
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        var path = GenericCliProvider.Resolve(CommandBox.Text);
        if (path is null)
        {
            ShowTest("No encuentro «" + CommandBox.Text.Trim() + "».", error: true);
            return;
        }
        ShowTest("Probando…", error: false);

        System.Diagnostics.Process? process = null;
        try
        {
            process = new System.Diagnostics.Process
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo(path, "--version")
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                },
            };
            process.Start();
            // Both streams are read before waiting, so a child that fills one pipe cannot stall
            // the wait.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // After 15 s, WaitForExitAsync is cancelled and throws OperationCanceledException.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await process.WaitForExitAsync(timeout.Token);
            // stdout and stderr are joined and only the first line is shown. For example, empty
            // output with exit code 0 shows "Responde (código 0)." in the Ok colour. Any nonzero
            // exit code uses the Err colour.
            var output = (await stdoutTask + await stderrTask).Trim();
            ShowTest(
                output.Length == 0 ? $"Responde (código {process.ExitCode})." : output.Split('\n')[0].Trim(),
                error: process.ExitCode != 0);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole process tree. Errors are ignored because the process may already
            // have exited.
            try { process?.Kill(entireProcessTree: true); } catch { }
            ShowTest("No ha respondido en 15 s (quizá no admite --version).", error: true);
        }
        catch (Exception ex)
        {
            ShowTest(ex.Message, error: true);
        }
        finally { process?.Dispose(); }   // tras los catch: si no respondió, antes hay que matarlo
    }

    private void ShowTest(string text, bool error)
    {
        TestOutput.Text = text;
        TestOutput.SetResourceReference(TextBlock.ForegroundProperty, error ? "Err" : "Ok");
        TestOutput.Visibility = Visibility.Visible;
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        // Removing the row clears the selection. If rows remain, the first is selected; if none
        // remain, the form stays collapsed.
        if (Current is { } row) _rows.Remove(row);
        if (_rows.Count > 0) List.SelectedIndex = 0;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Field_Changed stores Name and Command already trimmed, so whitespace-only input counts
        // as empty. The first such row is selected and the save stops.
        var bad = _rows.FirstOrDefault(r => r.Name.Length == 0 || r.Command.Length == 0);
        if (bad is not null)
        {
            List.SelectedItem = bad;
            Status.Text = "Falta el nombre o el comando de este agente. Complétalo y vuelve a guardar.";
            Status.SetResourceReference(TextBlock.ForegroundProperty, "Err");
            return;
        }

        // Only CliAgents is replaced in a copy of the current settings, so the other settings are
        // written back as they were.
        var settings = _settings.Current.Copy();
        settings.CliAgents = _rows.Select(CliAgentPresets.Clone).ToList();
        _settings.Save(settings);
        DialogResult = true;
    }

    /// <summary>
    /// Closes without saving. The working list is dropped along with the window.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
