using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Boo.Server;
using Boo.Services;
using Boo.Themes;
using Boo.ViewModels;
using Boo.Workspace;

namespace Boo;

public partial class App
{
    private static Mutex? _singleInstance;
    private McpServerHost? _server;

    // Identidad PROPIA de la app para la taskbar de Windows. Hay que fijarla
    // ANTES de que se cree cualquier ventana y emparejarla con el AUMID del
    // acceso directo (StartMenuShortcut), que es lo que le da el icono y el
    // nombre correctos.
    private const string AppUserModelId = "Boo.Desktop";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    // Cambia el handle de entrada, salida o error estándar del proceso
    [DllImport("kernel32.dll")]
    private static extern bool SetStdHandle(int stdHandle, IntPtr handle);

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Sólo el proceso de la UI suelta los handles estándar (entrada, salida
        // y error: -10/-11/-12). --export y --connect siguen usando la consola
        // desde la que se lanzaron.
        if (!e.Args.Contains("--export") && !e.Args.Contains("--connect"))
        {
            int[] stdHandles = [-10, -11, -12];
            for (var i = 0; i < stdHandles.Length; i++)
            {
                // After this the UI process has no console streams. Anything written to standard
                // output or error has nowhere to go.
                SetStdHandle(stdHandles[i], IntPtr.Zero);
            }
        }

        SetCurrentProcessExplicitAppUserModelID(AppUserModelId);

        // Crear/actualizar el acceso directo en el menú Inicio para que el
        // botón de la taskbar muestre el ícono con el AUMID de arriba. Idempotente.
        if (!e.Args.Contains("--export") && !e.Args.Contains("--connect"))
        {
            StartMenuShortcut.Ensure(AppUserModelId);
        }

        base.OnStartup(e);

        // Título y barra de las ventanas en el negro de Boo
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(ApplyDarkChrome));
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Boo");
        Directory.CreateDirectory(folder);   // en una máquina donde Boo nunca corrió, --connect escribe aquí su log
        var settings = new SettingsStore(folder);
        // Read before Load. Settings are saved only at the end of startup, so a launch that fails
        // earlier still counts as a first run next time.
        var firstRun = settings.IsFirstRun;
        settings.Load();

        // Sólo el proceso de la UI refresca los proyectos conocidos, en segundo plano (no bloquea la UI)
        if (!e.Args.Contains("--export") && !e.Args.Contains("--connect"))
        {
            var seedSettings = settings.Current;
            // The settings object is captured in a local, so the background refresh keeps the one
            // read here.
            _ = Task.Run(() => ProjectConnector.RefreshKnownProjects(seedSettings));
        }

        ThemeManager.Init(settings);
        ThemeManager.Apply(settings.Current.Theme);

        // `boo.exe --export [archivo]` genera la guía y termina (sirve para armar un pack por proyecto)
        var exportIndex = Array.IndexOf(e.Args, "--export");
        if (exportIndex >= 0)
        {
            // With no file name given, the default is resolved against the current working
            // directory.
            var target = exportIndex + 1 < e.Args.Length ? e.Args[exportIndex + 1] : "CONECTAR-BOO.html";
            AiGuideExporter.Export(settings.Current, Path.GetFullPath(target));
            Shutdown();   // al llamarse antes de la ventana, se cierra solo
            return;
        }

        // `boo.exe --connect <ruta>`: cablea un proyecto al MCP sin abrir la ventana (sirve para probar)
        var connectIndex = Array.IndexOf(e.Args, "--connect");
        // "--connect" without a path falls through to a normal UI start. The standard handles are
        // kept, and no shortcut or refresh is done.
        if (connectIndex >= 0 && connectIndex + 1 < e.Args.Length)
        {
            var projectDir = Path.GetFullPath(e.Args[connectIndex + 1]);
            var report = ProjectConnector.Connect(projectDir, settings.Current);
            File.WriteAllLines(Path.Combine(folder, "ultima-conexion.log"), [projectDir, .. report]);
            Shutdown();
            return;
        }

        // Una sola instancia: dos procesos compitiendo por la misma ventanita era el fallo recurrente del desktop
        _singleInstance = new Mutex(true, @"Local\Boo.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            _singleInstance.Dispose();
            _singleInstance = null;
            MessageBox.Show("Boo ya está abierta.", "Boo", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Primera vez (ni el archivo de settings existía), sin tema: pedirlo antes de la ventana principal
        if (settings.Current.Theme is null)
        {
            // The picker is the only window at this point. Under the default mode, closing it
            // would end the app before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            new Views.ThemePickerWindow().ShowDialog();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        var store = new ExplanationStore(Dispatcher, folder);
        store.Load();
        var vm = new MainViewModel(store, settings);
        var window = new MainWindow { DataContext = vm };
        // Set explicitly so that OnMainWindowClose ends the app on this window and not on the
        // picker.
        MainWindow = window;
        window.Show();

        _server = new McpServerHost();
        try
        {
            // The window is already showing, so a slow or failing server start never keeps the UI
            // from appearing. The failure is shown through the view model.
            await _server.StartAsync(store, settings);
            vm.SetServerRunning();
        }
        catch (Exception ex)
        {
            vm.SetServerError(ex.GetBaseException().Message);
        }

        // CLI: `boo.exe --open "proyecto"` lanza directo el centro de operaciones
        var openIndex = Array.IndexOf(e.Args, "--open");
        // The directory must exist. "--file" is honoured only together with a valid "--open".
        if (openIndex >= 0 && openIndex + 1 < e.Args.Length && System.IO.Directory.Exists(e.Args[openIndex + 1]))
        {
            var ws = new WorkspaceViewModel(e.Args[openIndex + 1], settings, store);
            var fileIndex = Array.IndexOf(e.Args, "--file");
            if (fileIndex >= 0 && fileIndex + 1 < e.Args.Length && File.Exists(e.Args[fileIndex + 1]))
            {
                ws.OpenFileCommand.Execute(new FileNode(Path.GetFileName(e.Args[fileIndex + 1]), Path.GetFullPath(e.Args[fileIndex + 1]), isDirectory: false));
            }
            new WorkspaceWindow(ws).Show();
        }

        Services.Updater.Start(this);

        if (firstRun)
        {
            settings.Save(settings.Current);   // crear el archivo ya mismo, para que no vuelva a parecer primera vez
            new Views.SetupWindow(new SetupViewModel(settings, store)) { Owner = window }.ShowDialog();
        }
    }

    private static void ApplyDarkChrome(object sender, RoutedEventArgs e)
    {
        var window = (Window)sender;
        ThemeManager.ApplyChrome(window);

        // Reforzar tras las animaciones de apertura/intercalado
        window.Dispatcher.BeginInvoke(() => ThemeManager.ApplyChrome(window),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Ai.BackgroundProcesses.Stop(null);
        if (_server is not null)
        {
            // Disposal runs on the thread pool, so waiting here does not block its own
            // continuations on the UI thread. Exit goes ahead after 3 s regardless.
            Task.Run(async () => await _server.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(3));
        }

        // Null for --export, --connect and a second instance. The mutex was created on the UI
        // thread before the first await, and ReleaseMutex must run on that same thread.
        _singleInstance?.ReleaseMutex();
        Services.Updater.ApplyOnExit();   // si bajó una versión nueva, al salir queda puesta
        base.OnExit(e);
    }
}
