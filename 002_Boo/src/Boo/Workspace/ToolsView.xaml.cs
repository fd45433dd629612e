using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Threading;
using Boo.Ai;

namespace Boo.Workspace;

/// <summary>
/// «Herramientas»: tarjetas que hacen cosas con el proyecto abierto. Cada tarjeta dice qué la hace:
/// <list type="bullet">
/// <item><b>IA</b> → la IA mira el proyecto sin cambiar nada y sale un documento markdown
///   en lateral (<see cref="ProjectReports"/>);</item>
/// <item><b>IA · chat</b> → abre el chat del proyecto con un mensaje preparado y la IA trabaja allí;</item>
/// <item><b>En tu PC</b> → se hace directamente, sin IA.</item>
/// </list>
/// No hay un espacio de proyectos aquí: el que está abierto basta.
/// </summary>
public partial class ToolsView
{
    /// <summary>
    /// Set by Attach; every handler assumes Attach has been called first.
    /// </summary>
    private WorkspaceViewModel _vm = null!;
    private WorkspaceWindow _workspace = null!;
    /// <summary>
    /// Ticks once a second only while a report runs, so the elapsed-seconds counter in the status
    /// text keeps moving between progress messages.
    /// </summary>
    private readonly DispatcherTimer _reportTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string? _reportTool;             // informe que está a la vista (null: ninguno)
    /// <summary>
    /// Title and prompt of the report on screen, kept so ReportRerun_Click can start it again
    /// without the card.
    /// </summary>
    private string? _reportTitle;
    private string? _reportPrompt;
    private string? _runningTool;            // en marcha ahora mismo (cualquiera)
    /// <summary>
    /// Shown to the user when another report is asked for while this one is still running.
    /// </summary>
    private string? _runningTitle;
    /// <summary>
    /// Exists only during a run; ReportCancel_Click cancels through it and RunReportAsync disposes
    /// it when the run ends.
    /// </summary>
    private CancellationTokenSource? _reportCts;
    /// <summary>
    /// The report currently rendered, or null; drives the Copy button and the text it copies.
    /// </summary>
    private ProjectReport? _shown;
    /// <summary>
    /// Start time and latest progress text of the running report, combined by RefreshReportState
    /// into the status line.
    /// </summary>
    private DateTime _runStarted;
    private string _progress = "";

    public ToolsView()
    {
        InitializeComponent();
        // Picks the card column count from the new width, for example 900 px gives 3, 600 px gives
        // 2 and 400 px gives 1.
        SizeChanged += (_, e) => Columns = e.NewSize.Width >= 860 ? 3 : e.NewSize.Width >= 540 ? 2 : 1;
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                // Deferred to Loaded priority so the scroll happens after layout, each time the
                // view becomes visible again.
                Dispatcher.BeginInvoke(Scroller.ScrollToTop, DispatcherPriority.Loaded);
            }
        };
        Loaded += (_, _) => Dispatcher.BeginInvoke(Scroller.ScrollToTop, DispatcherPriority.ContextIdle);
    }

    /// <summary>Cuántas columnas caben, según el ancho (3/2/1).</summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(ToolsView), new PropertyMetadata(3));
    /// <summary>
    /// Set from the SizeChanged handler; defaults to 3 until the first resize.
    /// </summary>
    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>
    /// Returns to the workspace; the view keeps its state, so a running report continues in the
    /// background.
    /// </summary>
    private void Back_Click(object sender, RoutedEventArgs e) => _workspace.HideTools();

    /// <summary>Carga las tarjetas. No hay un espacio de proyectos aquí: el que está abierto basta.</summary>
    public void Attach(WorkspaceViewModel vm, WorkspaceWindow workspace)
    {
        _vm = vm;
        _workspace = workspace;

        Heading.Text = "Herramientas de " + vm.ProjectName;

        // Each card gives a title, a description, a tag ("IA", "IA · chat", "En Boo" or "En tu
        // PC"), a geometry string for its icon and a callback returning a Task. Report cards pass
        // a fixed key such as "explicar", which ProjectReports uses to store and load that card's
        // saved document.
        var tools = new List<ToolItem>
        {
            new("Esquema de la arquitectura",
                "La IA analiza el proyecto (solo lectura) y Boo dibuja sus piezas y cómo se comunican: aplicaciones, capas, bases de datos y servicios.",
                "IA",
                "M16,16 L22,16 L22,22 L16,22 Z M2,16 L8,16 L8,22 L2,22 Z M9,2 L15,2 L15,8 L9,8 Z M5,16 L5,13 A1,1 0 0 1 6,12 L18,12 A1,1 0 0 1 19,13 L19,16 M12,12 L12,8",
                OpenArchitecture),
            new("Explicar el proyecto", "Qué hace, cómo está organizado y por dónde empezar a leer, como para alguien que llega nuevo.",
                "IA", "M12,7 L12,21 M3,18 A1,1 0 0 1 2,17 L2,4 A1,1 0 0 1 3,3 L8,3 A4,4 0 0 1 12,7 A4,4 0 0 1 16,3 L21,3 A1,1 0 0 1 22,4 L22,17 A1,1 0 0 1 21,18 L15,18 A3,3 0 0 0 12,21 A3,3 0 0 0 9,18 Z",
                () => Report("explicar", "Explicar el proyecto",
                    """
                    Explícame este proyecto como a alguien que llega nuevo: qué hace, cómo está organizado (carpetas, proyectos, capas),
                    cuáles son las piezas principales y cómo se comunican, y por dónde empezar a leer el código. No cambies nada.
                    """)),
            new("Revisar el código", "Busca errores, código frágil y mejoras, ordenados por importancia y con el archivo y la línea.",
                "IA", "M13.25,8.75 L15.5,11 L13.25,13.25 M8.75,8.75 L6.5,11 L8.75,13.25 M11,3 A8,8 0 1 1 11,19 A8,8 0 1 1 11,3 Z M21,21 L16.7,16.7",
                () => Report("revisar", "Revisar el código",
                    """
                    Revisa el código de este proyecto buscando errores, casos que no se controlan, código frágil o duplicado y mejoras claras.
                    Ordénalos de más a menos importante, con el archivo y la línea, por qué es un problema y cómo lo arreglarías. No cambies nada todavía.
                    """)),
            new("Revisión de seguridad", "Secretos en el código, entradas sin validar, inyección, autenticación y permisos, dependencias con fallos conocidos.",
                "IA", "M20,13 C20,18 16.5,20.5 12.34,21.95 A1,1 0 0 1 11.67,21.94 C7.5,20.5 4,18 4,13 L4,6 A1,1 0 0 1 5,5 C7,5 9.5,3.8 11.24,2.28 A1.17,1.17 0 0 1 12.76,2.28 C14.51,3.81 17,5 19,5 A1,1 0 0 1 20,6 Z",
                () => Report("seguridad", "Revisión de seguridad",
                    """
                    Haz una revisión de seguridad de este proyecto: secretos o contraseñas en el código o la configuración, entradas sin validar,
                    inyección (SQL, comandos, XSS), autenticación y permisos, CORS y cabeceras, y dependencias con vulnerabilidades conocidas.
                    Para cada hallazgo: gravedad, archivo y línea, cómo se explotaría y cómo arreglarlo. No cambies nada todavía.
                    """)),
            new("Escribir tests",
                "Tests para lo más importante que aún no está probado, con el framework que ya use el proyecto. Se hace en el chat, donde ves y puedes deshacer cada cambio.",
                "IA · chat", "M10,2 L10,9.5 L4.5,20 A1,1 0 0 0 5.4,21.5 L18.6,21.5 A1,1 0 0 0 19.5,20 L14,9.5 L14,2 M8.5,2 L15.5,2 M7,15 L17,15",
                () => Chat("Escribir tests", readOnly: false,
                    """
                    Mira qué partes importantes del proyecto no tienen tests y escribe tests para ellas, usando el framework de tests que ya use
                    el proyecto (o el habitual del lenguaje si no hay ninguno). Empieza por la lógica de negocio. Ejecuta los tests al terminar.
                    """)),
            new("Documentar el proyecto",
                "Un README claro: qué es, cómo se instala, se configura, se ejecuta y se despliega. Se hace en el chat, donde ves y puedes deshacer cada cambio.",
                "IA · chat", "M15,2 L6,2 A2,2 0 0 0 4,4 L4,20 A2,2 0 0 0 6,22 L18,22 A2,2 0 0 0 20,20 L20,7 Z M14,2 L14,6 A2,2 0 0 0 16,8 L20,8 M10,9 L8,9 M16,13 L8,13 M16,17 L8,17",
                () => Chat("Documentar el proyecto", readOnly: false,
                    """
                    Escribe o mejora el README.md del proyecto: qué es, requisitos, cómo se instala y configura (sin poner secretos),
                    cómo se ejecuta en local, cómo se ejecutan los tests y cómo se despliega. Claro y breve, en español.
                    """)),
            new("Dependencias al día", "Qué paquetes están desactualizados o tienen fallos de seguridad, y qué costaría actualizarlos.",
                "IA", "M11,21.73 A2,2 0 0 0 13,21.73 L20,17.73 A2,2 0 0 0 21,16 L21,8 A2,2 0 0 0 20,6.27 L13,2.27 A2,2 0 0 0 11,2.27 L4,6.27 A2,2 0 0 0 3,8 L3,16 A2,2 0 0 0 4,17.73 Z M12,22 L12,12 M3.29,7 L12,12 L20.71,7",
                () => Report("dependencias", "Dependencias al día",
                    """
                    Revisa las dependencias del proyecto (NuGet, npm, pip, cargo, maven… lo que use): cuáles están desactualizadas,
                    cuáles tienen vulnerabilidades conocidas y qué cambios rompedores tendría actualizarlas. Propón un orden para hacerlo. No cambies nada todavía.
                    """)),
            new("Navegador", "Abre tu aplicación aquí dentro y pruébala mientras la IA trabaja: se recarga sola cuando cambia un archivo, y se puede ver a tamaño de móvil.",
                "En Boo", "M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,2 A14.5,14.5 0 0 0 12,22 A14.5,14.5 0 0 0 12,2 M2,12 L22,12",
                () => { _workspace.OpenBrowser(null); return Task.CompletedTask; }),
            new("Estadísticas del proyecto", "Cuántos archivos y líneas hay de cada lenguaje.", "En tu PC", "M3,3 L3,19 A2,2 0 0 0 5,21 L21,21 M18,17 L18,9 M13,17 L13,5 M8,17 L8,14", Stats),
            new("Tareas pendientes", "Los TODO, FIXME y HACK que hay en el código, con su archivo y línea.", "En tu PC", "M13,5 L21,5 M13,12 L21,12 M13,19 L21,19 M3,17 L5,19 L9,15 M4,4 L8,4 A1,1 0 0 1 9,5 L9,9 A1,1 0 0 1 8,10 L4,10 A1,1 0 0 1 3,9 L3,5 A1,1 0 0 1 4,4 Z", Todos),
        };
        // For a space, the system map card goes in at index 0 so it appears before all the other
        // cards.
        if (vm.IsSpace)
        {
            tools.Insert(0, new("Mapa del sistema",
                "La IA mira todos los proyectos del espacio y escribe en CLAUDE.md y AGENTS.md qué hace cada uno y cómo se comunican: así sabe a cuál ir. Se hace en el chat.",
                "IA · chat",
                "M14.11,5.55 L8.89,2.94 A2,2 0 0 0 7.1,2.94 L3.55,4.72 A1,1 0 0 0 3,5.62 L3,19.38 A1,1 0 0 0 4.45,20.28 L7.1,18.95 A2,2 0 0 1 8.89,18.95 L14.11,21.56 A2,2 0 0 0 15.9,21.56 L20.45,19.28 A1,1 0 0 0 21,18.38 L21,4.62 A1,1 0 0 0 19.55,3.72 L16.9,5.05 A2,2 0 0 1 15.11,5.05 Z M15,5.76 L15,21.76 M9,3.24 L9,19.24",
                () => Chat("Mapa del sistema", readOnly: false,
                    """
                    Completa el mapa del sistema de este espacio. Mira todos sus proyectos (Program.cs, appsettings, docker/k8s,
                    clientes HTTP, colas, GraphQL, bases de datos) y escribe en CLAUDE.md y en AGENTS.md, justo después de la marca
                    <!-- espacio:end --> (no toques lo que hay entre las marcas: Boo lo pone al día), una sección «## Cómo se comunican»:
                    qué hace cada proyecto en una línea, sus puntos de entrada (APIs y puertos, colas, eventos) y quién llama a quién.
                    Máximo unas 40 líneas: lo justo para saber a qué proyecto ir. No cambies nada del código.
                    """)));
        }

        Tools.ItemsSource = tools;
    }

    /// <summary>
    /// async void because it is a WPF click handler; the card's DataContext is the ToolItem the
    /// template was bound to.
    /// </summary>
    private async void Tool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ToolItem item)
        {
            await item.Run();
        }
    }

    /// <summary>
    /// Looks among the application's open windows for an architecture window owned by this
    /// workspace, so each workspace has at most one.
    /// </summary>
    private Task OpenArchitecture()
    {
        // Si ya hay una ventana de esta misma pantalla, se trae al frente en vez de abrir otra.
        ArchitectureWindow? abierta = Application.Current.Windows.OfType<ArchitectureWindow>().FirstOrDefault(w => w.Owner == _workspace);
        if (abierta is not null)
        {
            abierta.Activate();
        }
        else
        {
            var w = new ArchitectureWindow(_vm) { Owner = _workspace };
            w.Show();
        }
        return Task.CompletedTask;
    }

    // =================================================================== chat / contadores

    /// <summary>La tarjeta que le pasa su mensaje al mismo chat del proyecto, y no hace falta más.</summary>
    private Task Chat(string title, bool readOnly, string prompt)
    {
        // The raw-string prompt spans several lines; they are joined with spaces into one line
        // before being passed to the workspace chat, together with the readOnly flag.
        _workspace.RunTool(title, prompt.ReplaceLineEndings(" ").Replace("  ", " ").Trim(), readOnly);
        return Task.CompletedTask;
    }

    /// <summary>Cuenta las líneas de cada lenguaje, por extensión, en la carpeta abierta y en la que se haya apuntado.</summary>
    private async Task Stats()
    {
        // Clears any earlier result or report panel first, and shows a placeholder while the count
        // runs off the UI thread.
        ShowResult("Estadísticas del proyecto", "Contando…");
        // Copies AllRoots into a list on the UI thread, so the background task reads its own list
        // rather than the view model.
        List<string> roots = [.. _vm.AllRoots];

        var (rows, totals) = await Task.Run(() =>
        {
            var tally = new Dictionary<string, (int Files, long Lines)>();
            var files = 0;

            // Each file is kept with its root because InHiddenFolder takes both.
            foreach (var (root, file) in roots.SelectMany(r => ProjectFiles.Enumerate(r).Select(f => (r, f))))
            {
                // Files with an extension missing from CodeTodoScanner.Languages are skipped; the
                // language name found there becomes the grouping key.
                if (CodeTodoScanner.InHiddenFolder(root, file) || !CodeTodoScanner.Languages.TryGetValue(Path.GetExtension(file), out var lang))
                {
                    continue;
                }

                try
                {
                    // Size is in bytes, so anything over about 3 MB is left out of both the file
                    // and the line counts.
                    if (new FileInfo(file).Length > 3_000_000)
                    {
                        continue;                        // generados y volcados gigantes no cuentan
                    }

                    // ReadLines streams the file, so lines are counted without loading it whole.
                    var lines = File.ReadLines(file).LongCount();
                    // GetValueOrDefault gives (0, 0) the first time a language is seen.
                    var (n, total) = tally.GetValueOrDefault(lang);
                    tally[lang] = (n + 1, total + lines);
                    files++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    /* ilegible: fuera */
                }
            }

            // Two different bases are used: bar length is relative to the largest language and the
            // percentage to the total. For example, with 3,000 C# lines and 1,000 XAML lines, the
            // bars are 100 and 33.3 and the shares are "75 %" and "25 %".
            var allLines = tally.Values.Sum(v => v.Lines);
            // Max throws on an empty sequence, hence the explicit zero when no language was found.
            var maxLines = tally.Count == 0 ? 0 : tally.Values.Max(v => v.Lines);
            var rows = tally
                .OrderByDescending(kv => kv.Value.Lines)
                .Select(kv => new LangStat(kv.Key, kv.Value.Files, kv.Value.Lines,
                    maxLines == 0 ? 0 : 100.0 * kv.Value.Lines / maxLines,
                    allLines == 0 ? "" : PercentText(100.0 * kv.Value.Lines / allLines)))
                .ToList();

            // Rows are already sorted by lines, so the first one is the main language, shown with
            // its share.
            var main = rows.FirstOrDefault();
            return (rows, new StatsTotals(allLines.ToString("N0"), files.ToString("N0"), rows.Count.ToString(),
                main is null ? "—" : main.Name + " · " + main.Share));
        });

        // Covers roots with no countable files and roots where every file was skipped or
        // unreadable.
        if (rows.Count == 0)
        {
            ShowResult("Estadísticas del proyecto", "No hay archivos de código que contar.");
            return;
        }

        // ShowResult resets the panel, and then the plain text is swapped for the stats panel.
        ShowResult("Estadísticas del proyecto", "");
        ResultText.Visibility = Visibility.Collapsed;
        StatsPanel.DataContext = totals;
        StatsList.ItemsSource = rows;
        StatsPanel.Visibility = Visibility.Visible;
    }

    // =================================================================== tareas pendientes

    private async Task Todos()
    {
        ShowResult("Tareas pendientes", "Buscando…");
        // The scan is done by the view model; the hit list and the total are read only after it
        // finishes.
        await _vm.RefreshCodeTodosAsync();
        var hits = _vm.CodeTodos.ToList();
        // The total can exceed the number of hits kept, which is capped at
        // CodeTodoScanner.MaxTodos, so the title reports both numbers.
        var total = _vm.CodeTodoTotal;

        if (total == 0)
        {
            ShowResult("Tareas pendientes: ninguna", "No hay ningún TODO, FIXME, HACK ni XXX en los comentarios del código.");
            return;
        }

        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = total > CodeTodoScanner.MaxTodos
            ? "Tareas pendientes: " + total + " (se muestran " + CodeTodoScanner.MaxTodos + ")"
            : "Tareas pendientes: " + total;
        ResultText.Visibility = Visibility.Collapsed;
        TodoHint.Visibility = Visibility.Visible;
        TodoList.Visibility = Visibility.Visible;
        TodoList.ItemsSource = hits;
        ResultPanel.BringIntoView();
    }

    private void Todo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TodoHit hit)
        {
            return;
        }
        // Opens the file at the hit's line in the workspace editor.
        _workspace.OpenFileAt(hit.FullPath, hit.Line);
    }

    // =================================================================== informes

    /// <summary>
    /// Un informe: la IA mira el proyecto y el documento aparece en lateral
    /// (<see cref="ProjectReports"/>). Si ya hay uno guardado, se muestra ese sin
    /// volver a pedirlo (cuesta tiempo y tokens); «Otra vez» lo rehace.
    /// </summary>
    private Task Report(string tool, string title, string prompt)
    {
        // ShowResult clears _reportTool, so the report fields must be set after it, not before.
        ShowResult(title, "");
        ResultText.Visibility = Visibility.Collapsed;
        ReportPanel.Visibility = Visibility.Visible;
        _reportTool = tool;
        _reportTitle = title;
        _reportPrompt = prompt;

        // The card for a report that is already running just shows the live progress;
        // ShowReport(null) leads into RefreshReportState, which shows Cancel and the ticking
        // status.
        if (_runningTool == tool)                 // ya lo está rehaciendo
        {
            ShowReport(null);
            return Task.CompletedTask;
        }

        // A saved report for this project root and key is preferred over a new AI run; «Otra vez»
        // forces a new one through ReportRerun_Click.
        var saved = ProjectReports.Load(_vm.Root, tool);
        if (saved is not null)
        {
            ShowReport(saved);
            return Task.CompletedTask;
        }

        // Only one report runs at a time: with another report busy and nothing saved for this one,
        // the panel stays empty and the status names the busy report.
        if (_runningTool is not null)
        {
            ShowReport(null);
            ReportStatus.Text = "La IA está con «" + _runningTitle + "». Cuando termine podrás pedir este.";
            return Task.CompletedTask;
        }

        // Returning the task lets Tool_Click await the whole run.
        return RunReportAsync();
    }

    private async Task RunReportAsync()
    {
        // Guards against a second start, for example a rerun click while a report is already
        // running.
        if (_reportTool is not { } tool || _reportPrompt is not { } prompt || _runningTool is not null)
        {
            return;
        }

        _runningTool = tool;
        _runningTitle = _reportTitle;
        _reportCts = new CancellationTokenSource();
        _progress = "Empezando…";
        _runStarted = DateTime.Now;
        // Removing the handler before adding it keeps exactly one subscription, however many runs
        // there have been.
        _reportTimer.Tick -= ReportTick;
        _reportTimer.Tick += ReportTick;
        _reportTimer.Start();
        ShowReport(null);
        RefreshReportState();

        // El modelo y el esfuerzo son los del menú de arriba (los del chat no: este informe no es de ninguna conversación).
        var root = _vm.Root;
        // Model and effort are passed only when IsClaudeCode is true; otherwise both are null.
        var model = _vm.IsClaudeCode ? _vm.SelectedModel?.Key : null;
        var effort = _vm.IsClaudeCode ? _vm.SelectedEffort?.Key : null;
        var ct = _reportCts.Token;
        ProjectReport? result = null;
        string? error = null;
        try
        {
            // Extra folders are copied on the UI thread before the work moves to the thread pool.
            var extras = _vm.ExtraFolders.ToList();
            result = await Task.Run(() => ProjectReports.RunAsync(root, tool, prompt, model, effort,
                p => Dispatcher.BeginInvoke(() => { _progress = p; RefreshReportState(); }), ct, extras));
        }
        catch (OperationCanceledException)
        {
            error = "Cancelado.";
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }
        finally
        {
            _reportTimer.Stop();
            // The running state is cleared before any UI update below, so RefreshReportState sees
            // no run in progress and enables «Otra vez».
            _runningTool = _runningTitle = null;
            _reportCts.Dispose();
            _reportCts = null;
        }

        if (_reportTool != tool)                  // se cambió de informe a mitad
        {
            // With no report rendered, the status would still hold the old progress text, so it is
            // cleared.
            if (_shown is null) ReportStatus.Text = "";   // ya no espera a la IA: «Otra vez» lo pide
            RefreshReportState();
            return;
        }
        if (result is not null)
        {
            ShowReport(result);
        }
        else
        {
            // On failure or cancel, the previously saved report for this key is shown again if
            // there is one, and the error replaces the "Generado" status that ShowReport just
            // wrote.
            ShowReport(ProjectReports.Load(root, tool));
            ReportStatus.Text = error ?? "";
        }
    }

    private void ReportTick(object? sender, EventArgs e) => RefreshReportState();

    private void RefreshReportState()
    {
        // "mine" means the running report is the one on screen; only then are Cancel and live
        // status shown instead of «Otra vez».
        var mine = _runningTool is not null && _runningTool == _reportTool;
        ReportCancel.Visibility = mine ? Visibility.Visible : Visibility.Collapsed;
        ReportRerun.Visibility = mine ? Visibility.Collapsed : Visibility.Visible;
        // «Otra vez» stays visible but disabled while any report runs, because RunReportAsync
        // would refuse the start anyway.
        ReportRerun.IsEnabled = _runningTool is null;
        // Copy only makes sense for a finished, rendered report.
        ReportCopy.Visibility = !mine && _shown is not null ? Visibility.Visible : Visibility.Collapsed;
        if (mine)
        {
            var sec = (int)(DateTime.Now - _runStarted).TotalSeconds;
            ReportStatus.Text = $"La IA está mirando el proyecto (solo lectura) · {sec} s · {_progress}";
        }
    }

    /// <summary>
    /// Passing null hides the rendered markdown but leaves the status text alone, so callers set it
    /// when needed.
    /// </summary>
    private void ShowReport(ProjectReport? r)
    {
        _shown = r;
        ReportView.Markdown = r?.Markdown ?? "";
        ReportView.Visibility = r is null ? Visibility.Collapsed : Visibility.Visible;
        if (r is not null)
        {
            // A report from today shows only its time, for example "hoy 14:05"; older ones show
            // the full date and time.
            var cuando = r.CreatedAt.Date == DateTime.Today ? $"hoy {r.CreatedAt:HH:mm}" : r.CreatedAt.ToString("dd/MM/yyyy HH:mm");
            ReportStatus.Text = "Generado " + cuando + " con Claude Code" + (r.Model?.Length > 0 ? " (" + r.Model + ")" : "") + " · solo lectura";
        }
        RefreshReportState();
    }

    /// <summary>
    /// async void as a click handler; it starts the report on screen using the stored title and
    /// prompt.
    /// </summary>
    private async void ReportRerun_Click(object sender, RoutedEventArgs e) => await RunReportAsync();

    /// <summary>
    /// Does nothing when no run is in progress; a cancelled run ends in RunReportAsync's
    /// OperationCanceledException branch with "Cancelado.".
    /// </summary>
    private void ReportCancel_Click(object sender, RoutedEventArgs e) => _reportCts?.Cancel();

    private void ReportCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_shown is not null)
        {
            // Copies the markdown source, not the rendered view.
            Clipboard.SetText(_shown.Markdown);
        }
    }

    /// <summary>Muestra un resultado (título + texto) en el lienzo, en vez de pedir nada a la IA.</summary>
    private void ShowResult(string title, string text)
    {
        ReportPanel.Visibility = Visibility.Collapsed;
        // Detaches the report on screen, so a report still running will not take over the panel
        // when it finishes.
        _reportTool = null;
        ResultPanel.Visibility = Visibility.Visible;
        ResultTitle.Text = title;
        ResultText.Text = text;
        ResultText.Visibility = Visibility.Visible;
        TodoHint.Visibility = Visibility.Collapsed;
        TodoList.Visibility = Visibility.Collapsed;
        TodoList.ItemsSource = null;
        StatsPanel.Visibility = Visibility.Collapsed;
        // Scrolls the result area into view, since it can sit below the cards.
        ResultPanel.BringIntoView();
    }

    /// <summary>Un porcentaje legible: «72 %», «4 %» y por debajo de uno «<1 %».</summary>
    internal static string PercentText(double p) => p >= 10 ? $"{p:0} %" : p >= 1 ? $"{p:0.#} %" : "<1 %";
}
