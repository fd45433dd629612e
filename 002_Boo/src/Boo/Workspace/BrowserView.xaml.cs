using Boo.Services;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Boo.Workspace;

public partial class BrowserView : UserControl
{
   /// <summary>La carpeta del proyecto abierto (para los consejos y las rutas).</summary>
   public string Root => _vm.Root;

   /// <summary>La página integrada. Lo que la IA puede saber de la “ventana del navegador”.</summary>
   public bool HasPage => _webReady && Web.Visibility == Visibility.Visible && Web.Source is not null;

   /// <summary>Para whois y para los consejos: la dirección está en la barra de títulos del WPF y la IA no la ve.</summary>
   public string? CurrentUrl => HasPage ? Web.Source!.AbsoluteUri : null;

   /// <summary>A qué se parece el tamaño que está usando: “ajustada a mano · 1.320 × 820 px”, “iPad Air · 820 × 1.180 px”… Cuando no encaja uno de aparato concreto la IA, que pregunta por la pantalla, no puede sacárselo de la barra de herramientas.</summary>
   public string DeviceDescription
   {
      get
      {
         // Free size reports the frame's rendered size, not a preset.
         if (_device is null)
            return $"ajustada a mano · {Frame.ActualWidth:0} × {Frame.ActualHeight:0} px";
         // Landscape swaps the sides, so 820 × 1180 is reported as 1180 × 820.
         var (width, height) = _landscape ? (_device.Height, _device.Width) : (_device.Width, _device.Height);
         if (_device.Desktop) return $"{_device.Name} · {width} × {height} (pantalla de ordenador, encogida para caber)";
         return _emulate ? $"{_device.Name}{(_landscape ? " en horizontal" : "")} · {width} × {height} (simulado como el aparato)"
                         : $"{_device.Name} · solo el ancho ({width} px)";
      }
   }

   /// <summary>Lo último que la página (y el navegador) han sacado por consola. Es para que el agente “vea una página web” que no se puede leer: si aparece algún fallo de JavaScript o un error de petición que devolvió 500, es la pista que llevaría al arreglo.</summary>
   readonly List<string> _console = [];

   async Task HookAgentAsync()
   {
      var core = Web.CoreWebView2!;

      // Cuándo acaba una carga
      core.NavigationCompleted += (_, e) =>
      {
         // _navigation is null unless a NavigateAndWaitAsync or ReloadAndWaitAsync call is
         // waiting. TrySetResult lets later completions pass without throwing once the first has
         // set the result.
         _navigation?.TrySetResult(e.IsSuccess);
         if (!e.IsSuccess) AddConsole("error", $"No se pudo cargar la página ({e.WebErrorStatus}).");
      };
      core.NavigationStarting += (_, e) => AddConsole("nav", "→ " + e.Uri);

      // Encender Runtime y Log para que mande consoleAPICalled/exceptionThrown (errores de JS, fallos de red de la página).
      try
      {
         // The DevTools events below are only sent after these enable calls. If either call fails,
         // no receiver is hooked and the failure only goes to the log.
         await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
         await core.CallDevToolsProtocolMethodAsync("Log.enable", "{}");

         core.GetDevToolsProtocolEventReceiver("Runtime.consoleAPICalled").DevToolsProtocolEventReceived += (_, e) =>
         {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            // A message with no type is logged as "log".
            var type = doc.RootElement.TryGetProperty("type", out var t) ? t.GetString() ?? "log" : "log";
            // Each argument uses its primitive value, then an object's description, then its bare
            // type. A message with no args becomes an empty line.
            var args = doc.RootElement.TryGetProperty("args", out var a)
                     ? a.EnumerateArray().Select(x => x.TryGetProperty("value", out var val) ? val.ToString()
                                                    : x.TryGetProperty("description", out var d) ? d.GetString() : x.TryGetProperty("type", out var u) ? u.GetString() : "")
                     : [];
            AddConsole(type, string.Join(" ", args));
         };
         core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived += (_, e) =>
         {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var ex = doc.RootElement.GetProperty("exceptionDetails");
            // The exception's description carries the message and stack; the plain text field is
            // only the fallback.
            var text = ex.TryGetProperty("exception", out var exc) && exc.TryGetProperty("description", out var d) ? d.GetString()
                     : ex.TryGetProperty("text", out var txt) ? txt.GetString() : "Excepción";
            AddConsole("error", text ?? "Excepción");
         };
         core.GetDevToolsProtocolEventReceiver("Log.entryAdded").DevToolsProtocolEventReceived += (_, e) =>
         {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var entry = doc.RootElement.GetProperty("entry");
            var level = entry.TryGetProperty("level", out var l) ? l.GetString() ?? "info" : "info";
            var text = entry.TryGetProperty("text", out var txt) ? txt.GetString() : "";
            // The URL goes after a space, so failed requests name the resource.
            var url = entry.TryGetProperty("url", out var u) ? " " + u.GetString() : "";
            AddConsole(level, text + url);
         };
      }
      catch (Exception ex)
      {
         BooLog.Error("consola del navegador", ex);
      }
   }

   void AddConsole(string level, string text)
   {
      // ConsoleEntries reads under the same lock, because DevTools events and readers can overlap.
      lock (_console)
      {
         // ConsoleEntries filters on the "] level:" shape written here. Changing this format
         // breaks the errors-only view.
         _console.Add($"[{DateTime.Now:HH:mm:ss}] {level}: {text.Trim()}");
         // At most MaxConsole (300) lines are kept; the oldest goes first.
         if (_console.Count > MaxConsole) _console.RemoveAt(0);
      }
   }

   /// <summary>Lo último que la página ha sacado por consola, o sacando esto último solo los errores.</summary>
   public IReadOnlyList<string> ConsoleEntries(bool onlyErrors)
   { lock (_console) return [.. _console.Where(l => !onlyErrors || l.Contains("] error:") || l.Contains("] warning:") || l.Contains("] assert:")).TakeLast(80)]; }

   const int MaxConsole = 300;

   /// <summary>La carga en curso que esperan NavigateAndWaitAsync y ReloadAndWaitAsync.</summary>
   TaskCompletionSource<bool>? _navigation;

   WorkspaceViewModel _vm = null!;
   WorkspaceWindow _workspace = null!;
   bool _webReady;
   FileSystemWatcher? _watcher;
   /// <summary>
   /// Debounce: every file change restarts this 800 ms timer, so a burst of saves reloads once, 800
   /// ms after the last one.
   /// </summary>
   readonly DispatcherTimer _reloadSoon = new() { Interval = TimeSpan.FromMilliseconds(800) };

   /// <summary>Lo que ya se ha probado (una vez por servicio).</summary>
   readonly HashSet<BackgroundRow> _probed = [];
   static readonly HashSet<string> WebFiles = new(StringComparer.OrdinalIgnoreCase)
   { ".html", ".htm", ".css", ".scss", ".sass", ".less", ".js", ".mjs", ".cjs", ".ts", ".tsx", ".jsx",
     ".vue", ".svelte", ".astro", ".razor", ".cshtml", ".json", ".svg", ".png", ".jpg", ".jpeg", ".webp", ".gif", ".ico" };
   /// <summary>
   /// One client is shared by every probe. Certificate errors are tolerated only for local
   /// addresses, and each request gives up after 3 s.
   /// </summary>
   static readonly HttpClient Probe = new(new HttpClientHandler
   {   // Locales con certificado de desarrollo.
      ServerCertificateCustomValidationCallback = (request, _, _, errors) => errors == SslPolicyErrors.None || request.RequestUri is { } uri && IsLocal(uri),
      AllowAutoRedirect = true,
   })
   { Timeout = TimeSpan.FromSeconds(3) };

   public BrowserView()
   {
      InitializeComponent();
      _reloadSoon.Tick += (_, _) =>
      {
         _reloadSoon.Stop();
         // Only local pages (file, localhost or loopback) are reloaded, and only with auto-reload
         // checked.
         if (AutoReload.IsChecked == true && _webReady && Web.Source is { } source && IsLocal(source)) Web.Reload();
      };
      Loaded += async (_, _) => await ApplyDeviceAsync(reload: false);
      Stage.SizeChanged += async (_, _) =>
      {
         // The frame only needs recomputing when it is fitted to the stage. Free size and
         // width-only follow the layout by themselves.
         if (_device is not null && (_emulate || _device.Desktop)) await ApplyDeviceAsync(reload: false);
      };
      // Las esquinas del teléfono son de la pantalla, no del borde: así el chasis se ve negro y la página con bordes redondeados encima.
      Screen.SizeChanged += (_, _) => UpdateScreenClip();
      PreviewKeyDown += (_, e) =>
      {
         // F5 reloads even while the start panel covers the page.
         if (e.Key == Key.F5 && _webReady) { Web.Reload(); e.Handled = true; }
      };
   }

   #region Servicios web y log de proyecto

   /// <summary>La consola del agente por dentro. La carpeta del proyecto: el panel
   /// solo existe en las ventanas de proyecto.</summary>
   public void Attach(WorkspaceViewModel vm, WorkspaceWindow workspace)
   {
      _vm = vm;
      _workspace = workspace;
      BooBrowsers.Register(this);
      vm.BackgroundItems.CollectionChanged += (_, _) =>
      {
         NoServers.Visibility = vm.BackgroundItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
         // Probing here only runs while the start panel shows. Otherwise new rows wait for the
         // next RefreshSuggestions.
         if (Start.Visibility == Visibility.Visible) ProbeServicesAsync();   // sin esperar a la primera carga de la página
      };
      var (size, emulate) = vm.BrowserView;
      // _syncingUi mutes Size_Checked and Mode_Checked while the radios are set from the saved
      // choice, so restoring it neither writes it back nor reloads.
      _syncingUi = true;
      try
      {
         foreach (var radio in LogicalChildrenOf<RadioButton>(this))
            if (radio.GroupName == "size" && radio.Tag is string tag)
               radio.IsChecked = tag == size;
         ModeDevice.IsChecked = emulate;
         ModeWidth.IsChecked = !emulate;
      }
      finally { _syncingUi = false; }
      // Set directly because the muted handlers above did not set these fields.
      _device = DeviceFor(size);
      _emulate = emulate;
   }

   /// <summary>La primera vez que se muestra hay que ponerle la vista y llamar a WebView2; las siguientes basta con colocar el foco.</summary>
   public async Task ShownAsync()
   {
      // Marking this view as last used makes BooBrowsers.Find pick it when no project is named.
      BooBrowsers.MarkUsed(this);
      RefreshSuggestions();
      StartWatching();
      await Task.CompletedTask;
      // Sin página a la vista, el foco va a la barra de direcciones.
      if (Web.Visibility != Visibility.Visible) Dispatcher.BeginInvoke(() => Address.Focus(), DispatcherPriority.Input);
   }

   public void Hidden()
   {
      // Watching only runs while the view is shown; ShownAsync starts a new watcher.
      _watcher?.Dispose();
      _watcher = null;
   }

   /// <summary>Vigila la carpeta del proyecto para recargar la página local al guardar.</summary>
   void StartWatching()
   {
      // Already watching: one watcher per shown period.
      if (_watcher is not null) return;
      try
      {
         // Only names and writes are watched. A root that does not exist throws here and leaves
         // _watcher null, so the next ShownAsync tries again.
         _watcher = new FileSystemWatcher(_vm.Root) { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite };
         FileSystemEventHandler changed = (_, e) => OnFileChanged(e.FullPath);
         _watcher.Changed += changed;
         _watcher.Created += changed;
         _watcher.Renamed += (_, e) => OnFileChanged(e.FullPath);
         _watcher.EnableRaisingEvents = true;
      }
      catch (Exception ex) when (ex is ArgumentException or IOException)
      {
         _watcher = null;
      }
   }

   void OnFileChanged(string path)
   {
      // Only web-related extensions trigger a reload, e.g. .css or .tsx but not .cs.
      if (!WebFiles.Contains(Path.GetExtension(path))) return;
      // The separators on both sides make these whole folder names: "\node_modules\" skips
      // dependency files but not a folder named "my_node_modules".
      foreach (var skip in new[] { @"\bin\", @"\obj\", @"\node_modules\", @"\.git\", @"\.vs\", @"\dist\", @"\.next\" })
         if (path.Contains(skip, StringComparison.OrdinalIgnoreCase)) return;
      // FileSystemWatcher raises events on a thread-pool thread; the timer belongs to the UI
      // thread.
      Dispatcher.BeginInvoke(() =>
      {
         _reloadSoon.Stop();
         _reloadSoon.Start();
      });
   }

   /// <summary>
   /// Uri.Host keeps the brackets for IPv6, hence "[::1]" rather than "::1".
   /// </summary>
   static bool IsLocal(Uri u) => u.IsFile || u.Host is "localhost" or "127.0.0.1" or "[::1]";
   #endregion

   #region Qué página es y a dónde va

   /// <summary>Pone en marcha el WebView2 la primera vez y engancha la consola, el historial y las ventanas nuevas.</summary>
   async Task EnsureWebAsync()
   {
      // _webReady is set only once the core exists. After a failed start it stays false, and the
      // next Navigate tries again.
      if (_webReady) return;
      try
      {
         await Web.EnsureCoreWebView2Async(await ArchitectureWindow.WebEnvironmentAsync());
         _webReady = true;
         Web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
         Web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
         // The console hooks go in before any navigation, so messages from the first page are
         // kept.
         await HookAgentAsync();

         var core = Web.CoreWebView2;
         core.SourceChanged += (_, _) =>
         {
            // The address is not overwritten while the user is typing in it.
            if (!Address.IsKeyboardFocused) Address.Text = Pretty(Web.Source);
         };
         core.NavigationCompleted += (_, _) => { _ = TintStatusBarAsync(); };
         core.HistoryChanged += (_, _) =>
         {
            BackButton.IsEnabled = core.CanGoBack;
            ForwardButton.IsEnabled = core.CanGoForward;
         };
         // Las ventanas nuevas se abren en la misma vista.
         core.NewWindowRequested += (_, e) =>
         {
            // Marking the request handled and navigating here keeps popups and target=_blank links
            // in this view.
            e.Handled = true;
            core.Navigate(e.Uri);
         };
         // Los certificados de desarrollo solo se aceptan en direcciones locales.
         core.ServerCertificateErrorDetected += (_, e) =>
         {
            // Only local addresses are allowed through; any other certificate error keeps
            // WebView2's default handling.
            if (Uri.TryCreate(e.RequestUri, UriKind.Absolute, out var uri) && IsLocal(uri))
               e.Action = CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
         };
         // Emulation chosen before the core existed could only lay out the frame, so it is applied
         // to the page now.
         if (_device is not null) await ApplyDeviceAsync(reload: false);
      }
      catch (Exception ex)
      {
         MessageBox.Show(Window.GetWindow(this), "No se pudo abrir el navegador integrado (WebView2): " + ex.Message, "Boo");
      }
   }

   /// <summary>Abre una dirección, un archivo del proyecto o una búsqueda.</summary>
   public async void Navigate(string input)
   {
      input = input.Trim();
      if (input.Length == 0) return;
      // The scheme is settled first. For local http this can wait up to ProbeTimeoutMs on the TLS
      // check.
      var url = await WithRightSchemeAsync(ToUrl(input));
      Start.Visibility = Visibility.Collapsed;
      Web.Visibility = Visibility.Visible;
      await EnsureWebAsync();
      // WebView2 did not start, so the start panel comes back instead of an empty page.
      if (!_webReady)
      {
         Start.Visibility = Visibility.Visible;
         Web.Visibility = Visibility.Collapsed;
         return;
      }
      Address.Text = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Pretty(uri) : url;
      try
      {
         Web.CoreWebView2!.Navigate(url);
      }
      catch (ArgumentException)
      {
         MessageBox.Show(Window.GetWindow(this), "Esa dirección no es válida.", "Boo");
      }
   }

   /// <summary>Lo escrito en la barra, como dirección: tal cual si lleva esquema, un archivo si existe, localhost por http, un dominio por https y lo demás se busca.</summary>
   string ToUrl(string input)
   {
      // Anything with "://" is taken as written, whatever its scheme.
      if (input.Contains("://")) return input;
      try
      {
         // Relative input resolves against the project root: "index.html" becomes the file URI of
         // Root\index.html. Illegal path characters throw ArgumentException, which only means the
         // input is not a file.
         var path = Path.IsPathRooted(input) ? input : Path.Combine(_vm.Root, input);
         if (File.Exists(path)) return new Uri(Path.GetFullPath(path)).AbsoluteUri;
      }
      catch (ArgumentException) { }
      if (input.StartsWith("localhost", StringComparison.OrdinalIgnoreCase) || input.StartsWith("127.0.0.1") || input.StartsWith(":"))
         return "http://" + (input.StartsWith(":") ? "localhost" + input : input);
      if (!input.Contains(' ') && input.Contains('.')) return "https://" + input;
      return "https://duckduckgo.com/?q=" + Uri.EscapeDataString(input);
   }

   /// <summary>Un http local cuyo puerto habla TLS pasa a https.</summary>
   static async Task<string> WithRightSchemeAsync(string url)
   {
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "http" || !IsLocal(uri)) return url;
      return await SpeaksTlsAsync(uri.Port) ? "https" + url[4..] : url;
   }

   /// <summary>¿El puerto local acepta un saludo TLS? Solo se prueba el saludo; no se manda nada.</summary>
   static async Task<bool> SpeaksTlsAsync(int port)
   {
      try
      {
         // Connect and handshake share one 1.5 s budget. A timeout, a refused port or a plain-HTTP
         // reply all count as no TLS.
         using var cts = new CancellationTokenSource(ProbeTimeoutMs);
         using var tcp = new TcpClient();
         await tcp.ConnectAsync("localhost", port, cts.Token);
         using var ssl = new SslStream(tcp.GetStream(), false);
         // Any certificate passes, because the only question is whether the port speaks TLS at
         // all.
         await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
         {
            TargetHost = "localhost",
            RemoteCertificateValidationCallback = (_, _, _, _) => true,
         }, cts.Token);
         return true;
      }
      catch { return false; }
   }

   /// <summary>La dirección para la barra: la ruta de un archivo, o sin http:// en local.</summary>
   static string Pretty(Uri? u) => u is null ? ""
      : u.IsFile ? u.LocalPath
      : u.Host is "localhost" or "127.0.0.1" ? u.AbsoluteUri.Replace("http://", "") : u.AbsoluteUri;

   /// <summary>Escribe la página que ya está abierta en el navegador del principal (que al volver arranca sus servicios). ¿Todavía no hay navegador integrado? Entonces aquí, que es el que la conoce.</summary>
   public async Task<(bool ok, string url)> NavigateAndWaitAsync(string input)
   {
      EnsureVisible();
      // RunContinuationsAsynchronously keeps the waiting code from running inline inside
      // WebView2's NavigationCompleted handler.
      _navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

      // Navigate is async void, so this returns at its first await. If it bails out (empty input
      // or no WebView2), nothing completes _navigation and the wait below runs to its 30 s limit.
      Navigate(input);

      // After 30 s the result is ok = false.
      var done = await Task.WhenAny(_navigation.Task, Task.Delay(TimeSpan.FromSeconds(30)));
      await Task.Delay(400);   // las medidas del DOM tardan un tic en cambiar tras la carga
      // With no page showing, the input is returned as the URL.
      return (done == _navigation.Task && _navigation.Task.Result, CurrentUrl ?? input);
   }
   #endregion

   #region Capturas (“lo que ves” del canal de arriba)

   /// <summary>Vuelve a cargar la página en la que estás (el canal de arriba, que es el único que sabe si hay alguna). Falso si no hay ninguna o no se terminó de cargar.</summary>
   public async Task<bool> ReloadAndWaitAsync()
   {
      // With no page there is nothing to reload, so this returns false at once.
      if (!HasPage) return false;
      _navigation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      Web.Reload();
      var done = await Task.WhenAny(_navigation.Task, Task.Delay(TimeSpan.FromSeconds(30)));
      await Task.Delay(400);
      return done == _navigation.Task && _navigation.Task.Result;
   }

   /// <summary>Saca la página, o la página entera aunque no quepa. Pide Base64 y lo decodifica aquí, para no estar pasando la información por otro lado.</summary>
   public async Task<(byte[] bytes, string mime)> CaptureAsync(bool fullPage)
   {
      EnsureVisible();   // una página tapada no se pinta y saldría en blanco
      // Gives the view time to paint after EnsureVisible brings it forward.
      await Task.Delay(150);

      var core = Web.CoreWebView2!;
      if (!fullPage)
      {
         // Solo la parte que se está viendo.
         using var ms = new MemoryStream();
         // Only the visible viewport, as PNG, at the view's own size.
         await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
         return (ms.ToArray(), "image/png");
      }

      // La página entera, hasta un alto máximo.
      using var metrics = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}"));
      var size = metrics.RootElement.GetProperty("cssContentSize");
      var width = size.GetProperty("width").GetDouble();
      // Full content width, but the height is capped at MaxPageHeight (6000 CSS px).
      var height = Math.Min(MaxPageHeight, size.GetProperty("height").GetDouble());
      // Under device emulation the capture comes at the device pixel ratio. Scale 1/Dpr brings it
      // back to CSS pixels: with Dpr 3 the scale is 0.333, so a 393 px wide page gives about 393
      // px of image.
      var scale = _device is not null && _emulate ? _device.Dpr : 1;   // la imagen viene a la escala del aparato simulado
      var json = JsonSerializer.Serialize(new { format = "jpeg", quality = 80, captureBeyondViewport = true, clip = new { x = 0, y = 0, width, height, scale = 1 / scale } });
      using var shot = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", json));
      // The protocol returns the JPEG (quality 80) as base64.
      return (Convert.FromBase64String(shot.RootElement.GetProperty("data").GetString()!), "image/jpeg");
   }

   void EnsureVisible()
   {
      if (IsVisible) return;
      // OpenBrowser brings this view forward so it gets painted.
      _workspace.OpenBrowser();
   }
   #endregion

   #region Usarla desde las pistas

   /// <summary>Ejecuta una pista en la página y devuelve el resultado.</summary>
   public Task<string> EvalAsync(string script) => Web.CoreWebView2!.ExecuteScriptAsync(script);

   /// <summary>Cambia de aparato. Las pistas click/selector la llaman así, y la IA puede hacer lo mismo igual que cuando ve una página con dificultades.</summary>
   public async Task SetDeviceAsync(string device, bool landscape)
   {
      // Spanish and English names both map to one tag; anything unknown falls back to "monitor".
      var tag = device.ToLowerInvariant() switch
      {
         "ipad" or "tablet" => "tablet", "iphone" or "movil" or "móvil" or "phone" => "phone",
         "monitor" => "monitor", "panel" or "ajustada" => "desktop", "screen" or "pantalla" or "tu pantalla" => "screen",
         "laptop" or "portatil" or "portátil" => "laptop", _ => "monitor"
      };
      _syncingUi = true;
      try
      {
         foreach (var radio in LogicalChildrenOf<RadioButton>(this))
            if (radio.GroupName == "size" && radio.Tag is string t) radio.IsChecked = t == tag;
         // Only "desktop" (the free panel) shows width mode; every other tag shows device mode.
         ModeDevice.IsChecked = tag != "desktop";
         ModeWidth.IsChecked = tag == "desktop";
      }
      finally { _syncingUi = false; }

      _device = DeviceFor(tag);
      // _emulate is also true for the laptop, monitor and screen presets. ApplyDeviceAsync still
      // only resizes those, because they are marked Desktop.
      _emulate = _device is not null;   // sin aparato concreto, nada que simular
      // Landscape only applies with a concrete device.
      _landscape = landscape && _device is not null;
      await ApplyDeviceAsync(reload: false);   // las pistas hacen su propia espera
      // Reloading lets the page rebuild under the new user agent and metrics; without a page there
      // is nothing to reload.
      if (HasPage) await ReloadAndWaitAsync();
   }

   /// <summary>Todos los hijos de un árbol lógico, a cualquier profundidad. No es que me resistiera a usar VisualTreeHelper: es que los grupos de botones son controles de <em>estos mismos</em> radios —el esqueleto de cada uno de ellos es un RadioButton anidado— y recorriendo el árbol visual los encontraba dentro de cada uno, con GroupName en blanco y que me descargaban en los dos grupos igual.</summary>
   static IEnumerable<T> LogicalChildrenOf<T>(DependencyObject root) where T : DependencyObject
   {
      // The logical tree leaves out template parts, so nested RadioButtons inside templates are
      // not returned.
      foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
      {
         if (child is T match) yield return match;
         foreach (var nested in LogicalChildrenOf<T>(child)) yield return nested;
      }
   }
   #endregion

   #region Las sugerencias

   void RefreshSuggestions()
   {
      // Not awaited: the list updates itself when it arrives.
      _ = _vm.RefreshBackgroundAsync();   // la lista se pone al día sola al llegar (CollectionChanged)
      ServiceList.ItemsSource = _vm.BackgroundItems;
      NoServers.Visibility = _vm.BackgroundItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      AutoOpenCheck.IsChecked = _vm.Settings.Current.BrowserAutoOpen;
      // Not awaited; rows already probed are skipped inside.
      ProbeServicesAsync();

      var root = _vm.Root;
      // At most MaxSuggestedPages (12) .html/.htm files, skipping hidden folders. Each
      // suggestion's Url is a file path, which ToUrl turns into a file URI.
      var pages = ProjectFiles.Enumerate(root)
         .Where(f => Path.GetExtension(f) is ".html" or ".htm" && !CodeTodoScanner.InHiddenFolder(root, f)).Take(MaxSuggestedPages)
         .Select(f => new BrowserSuggestion(f, Path.GetFileName(f), Path.GetRelativePath(root, f))).ToList();
      Pages.ItemsSource = pages;
      NoPages.Visibility = pages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
   }

   /// <summary>Comprueba (en segundo plano, una vez por servicio) cuáles responden por HTTP y cuál es Swagger: en la tableta se decide por el puerto a secas y esto se queda lo más cerca posible. Por orden: lo primero es lo primero.</summary>
   async Task ProbeServicesAsync()
   {
      // ToList takes a snapshot because the awaits below let the collection change.
      foreach (var row in _vm.BackgroundItems.Where(r => r.HasUrls && !_probed.Contains(r)).ToList())
      {
         // The row is marked before any await, so an overlapping call does not probe it again.
         _probed.Add(row);
         foreach (var url in row.Urls)
         {
            // Row URLs carry no scheme; each port is upgraded to https if it speaks TLS.
            var baseUrl = await WithRightSchemeAsync("http://" + url);
            // The first port serving HTML becomes the row's WebUrl; later ports do not replace it.
            if (row.WebUrl is null && await IsHtmlAsync(baseUrl)) row.WebUrl = baseUrl;
            if (row.SwaggerUrl is null && await IsSwaggerAsync(baseUrl.TrimEnd('/') + "/swagger/index.html")) row.SwaggerUrl = baseUrl.TrimEnd('/') + "/swagger";
         }
      }
   }

   /// <summary>¿Se ve Swagger UI en esta dirección? Una página cualquiera está muy lejos de mencionarlo en el html.</summary>
   static async Task<bool> IsSwaggerAsync(string url)
   {
      // The whole body is read to look for "swagger-ui".
      try { using var r = await Probe.GetAsync(url); return r.IsSuccessStatusCode && (await r.Content.ReadAsStringAsync()).Contains("swagger-ui", StringComparison.OrdinalIgnoreCase); }
      catch { return false; }
   }

   /// <summary>¿La dirección tiene pinta de servir páginas? Nada de /api ni de /health: ese pasa por la API y no responde html.</summary>
   static async Task<bool> IsHtmlAsync(string url)
   {
      // Only headers are needed. MediaType ignores parameters, so "text/html; charset=utf-8"
      // counts.
      try { using var r = await Probe.GetAsync(url, HttpCompletionOption.ResponseHeadersRead); return r.IsSuccessStatusCode && r.Content.Headers.ContentType?.MediaType == "text/html"; }
      catch { return false; }
   }

   /// <summary>Abre la vista por su cuenta al encender los servicios en segundo plano. Hay que llamarlo justo tras pedir el arranque: el puerto tarda un poco en pillarse y antes de eso no puede saberse qué página es.</summary>
   public async Task OpenStartedAsync()
   {
      // 1.5 s lets the newly started service take its port before anything is probed.
      await Task.Delay(1500);   // lo mismo de antes: el puerto aún puede no estar cogido
      await _vm.RefreshBackgroundAsync();
      // Rows are tracked by reference, and a refresh can bring new row objects, so every row is
      // probed again.
      _probed.Clear();          // servicios nuevos que hay que mirar
      await ProbeServicesAsync();
      var order = _vm.AllRoots.ToList();
      // Rows sort by their project's position in AllRoots. Rows with no matching root get 99 and
      // go last, and ties keep list order.
      var first = _vm.BackgroundItems.Where(r => r.WebUrl is not null)
                    .OrderBy(r => r.ProjectRoot is not null && order.FindIndex(o => string.Equals(o.TrimEnd('\\'), r.ProjectRoot, StringComparison.OrdinalIgnoreCase)) is >= 0 and var i ? i : 99).FirstOrDefault();
      // With no service serving HTML, the panel is shown instead.
      if (first is not null) Navigate(first.WebUrl!);
      else ShowPanel();
   }
   #endregion

   #region La salida de los servicios arrancados por la IA

   string? _logFile;
   readonly DispatcherTimer _logTimer = new() { Interval = TimeSpan.FromSeconds(2) };
   /// <summary>
   /// -1 means "not read yet" and forces the next tick to read.
   /// </summary>
   long _logLength = -1;

   /// <summary>Muestra el log del servicio de esa fila, si escribe alguno en el proyecto.</summary>
   async void Log_Click(object sender, RoutedEventArgs e)
   {
      if (RowOf(sender) is not { } row) return;
      PanelBody.Visibility = Visibility.Collapsed;
      LogView.Visibility = Visibility.Visible;
      LogTitle.Text = "Log de " + row.Title;
      LogPath.Text = "Buscando su archivo de log…";
      LogText.Text = "";
      LogOpenFile.Visibility = Visibility.Collapsed;
      var root = row.ProjectRoot ?? _vm.Root;
      // The folder scan runs off the UI thread.
      _logFile = await Task.Run(() => FindLog(root, row));
      if (_logFile is null)
      {
         LogPath.Text = "";
         LogText.Text = "Este servicio no escribe su salida en ningún archivo .log del proyecto (lo normal es que solo la saque por la consola).\n\n"
                      + (row.ByAgent ? "Lo arrancó la IA: pídele en el chat «enséñame la salida de " + row.Name + "», o que lo arranque guardando la salida en un archivo."
                                     : "Mira la consola o Visual Studio donde lo arrancaste.")
                      + "\n\nSi el proyecto usa Serilog o NLog con un archivo (p. ej. Logs/app-.log), saldrá aquí en cuanto escriba algo.";
         return;
      }
      LogPath.Text = _logFile;
      LogOpenFile.Visibility = Visibility.Visible;
      _logLength = -1;
      // Removing before adding keeps repeated clicks from stacking handlers on the timer.
      _logTimer.Tick -= LogTick;
      _logTimer.Tick += LogTick;
      _logTimer.Start();
      // The first read happens now instead of 2 s later.
      LogTick(null, EventArgs.Empty);
   }

   /// <summary>Busca su salida: un .log de las carpetas del proyecto que tenga la fecha de cuando arrancó (y mejor aún si lo nombra). Hay proyectos con Console.WriteLine y se quedan sin él: para esos está lo del chat.</summary>
   static string? FindLog(string root, BackgroundRow row)
   {
      // Folders skipped at every depth; "bin" is not among them, so logs written next to the
      // binaries still count.
      var skipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".git", "node_modules", "obj", ".vs", "packages", ".angular", ".next", "dist" };
      var files = new List<FileInfo>();
      var stack = new Stack<(string path, int depth)>(); stack.Push((root, 0));
      int dirs = 0;
      // MaxLogDirs (4000) caps the folders visited. LogDepth (9) stops descent nine levels below
      // root.
      while (stack.Count > 0 && dirs++ < MaxLogDirs)
      {
         var (path, depth) = stack.Pop();
         try
         {
            foreach (var f in Directory.EnumerateFiles(path, "*.log")) files.Add(new FileInfo(f));
            // En las carpetas «logs» también cuentan los .txt.
            if (Path.GetFileName(path).Equals("logs", StringComparison.OrdinalIgnoreCase))
               foreach (var f in Directory.EnumerateFiles(path, "*.txt")) files.Add(new FileInfo(f));
            if (depth < LogDepth) foreach (var d in Directory.EnumerateDirectories(path))
                  if (!skipped.Contains(Path.GetFileName(d))) stack.Push((d, depth + 1));
         }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // una ruta suelta no tumba el log
      }
      var service = Path.GetFileNameWithoutExtension(row.ExeName);
      // Files last written more than 5 minutes before the start are ignored.
      var since = row.Started.AddMinutes(-5);   // holgura por diferencias de reloj
      // A file whose path names the executable comes first; among equals, the newest wins.
      return files.Where(f => f.LastWriteTime >= since)
                  .OrderByDescending(f => f.FullName.Contains(service, StringComparison.OrdinalIgnoreCase)).ThenByDescending(f => f.LastWriteTime)
                  .FirstOrDefault()?.FullName;
   }

   /// <summary>Síguelo desde aquí: el último trozo, con scroll pegado al final.</summary>
   void LogTick(object? sender, EventArgs e)
   {
      // Sin sitio donde pintarlo, a otra cosa.
      if (_logFile is null || LogView.Visibility != Visibility.Visible || Start.Visibility != Visibility.Visible)
      { _logTimer.Stop(); return; }
      try
      {
         var info = new FileInfo(_logFile);
         // The file is only reread when its length changes.
         if (info.Length == _logLength) return;
         _logLength = info.Length;

         const int MaxBytes = 96 * 1024;   // unos miles de líneas; nada de cargarse el log entero
         // ReadWrite and Delete sharing let the server keep writing, rotating or deleting the file
         // while it is read.
         using var fs = new FileStream(_logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
         // Only the last 96 KB is read.
         if (fs.Length > MaxBytes) fs.Seek(-MaxBytes, SeekOrigin.End);
         using var reader = new StreamReader(fs);
         var lines = reader.ReadToEnd().Split('\n');
         // Whether the view is at the bottom is measured before the text is replaced, with 4 px of
         // slack. An empty box counts as at the bottom.
         var atBottom = LogText.VerticalOffset + LogText.ViewportHeight >= LogText.ExtentHeight - 4 || LogText.Text.Length == 0;
         // After seeking mid-file the first line is usually cut, so it is dropped; at most
         // MaxLogLines (400) are shown.
         LogText.Text = string.Join('\n', lines.Skip(fs.Length > MaxBytes ? 1 : 0).TakeLast(MaxLogLines)).TrimEnd();
         // Scrolling waits for layout (Loaded priority), because the extent has not grown yet.
         if (atBottom) Dispatcher.BeginInvoke(LogText.ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
      }
      catch (IOException) { _logLength = -1; }   // justo a la vez que escribe el servidor: el siguiente tick lo pilla
   }

   void LogBack_Click(object sender, RoutedEventArgs e)
   {
      _logTimer.Stop();
      _logLength = -1;
      LogView.Visibility = Visibility.Collapsed;
      PanelBody.Visibility = Visibility.Visible;
   }

   void LogOpenFile_Click(object sender, RoutedEventArgs e)
   {
      if (_logFile is not null) _workspace.OpenFileAt(_logFile, int.MaxValue);
   }
   #endregion

   #region Barra del panel y retrocesos

   void Back_Click(object sender, RoutedEventArgs e)
   {
      if (_webReady && Web.CanGoBack) Web.GoBack();
   }

   void Forward_Click(object sender, RoutedEventArgs e)
   {
      if (_webReady && Web.CanGoForward) Web.GoForward();
   }

   /// <summary>Con página, la recarga; en el panel, vuelve a mirar servicios y páginas.</summary>
   void Reload_Click(object sender, RoutedEventArgs e)
   {
      // With the page showing, only the page reloads; otherwise the panel's lists refresh.
      if (_webReady && Web.Visibility == Visibility.Visible)
      {
         Web.Reload();
         return;
      }
      RefreshSuggestions();
   }

   /// <summary>Abre la página actual en el navegador del sistema.</summary>
   void OpenOutside_Click(object sender, RoutedEventArgs e)
   {
      var url = _webReady && Web.Visibility == Visibility.Visible ? Web.Source?.AbsoluteUri : null;
      if (url is null) return;
      // Failures to launch the system browser are ignored.
      try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
      catch { }
   }

   void BackToFile_Click(object sender, RoutedEventArgs e) => _workspace.HideBrowser();

   void Home_Click(object sender, RoutedEventArgs e) => ShowPanel();

   /// <summary>Si el panel de inicio está tapado por la página.</summary>
   public bool PanelHidden => Start.Visibility != Visibility.Visible;

   /// <summary>Muestra la vista del panel y los servicios. El agente llama a esto cuando la IA abre esta pestaña en mitad de una conversación (sube listen y el navegador se va al fondo): sin este aviso se quedaba de espaldas y pasaban unos segundos antes de que el vigía se enterara por su cuenta.</summary>
   public void ShowPanel()
   {
      RefreshSuggestions();
      LogView.Visibility = Visibility.Collapsed;
      PanelBody.Visibility = Visibility.Visible;
      _logTimer.Stop();
      BackToPage.Visibility = HasPage ? Visibility.Visible : Visibility.Collapsed;
      if (HasPage) BackToPage.Content = "← Volver a la página · " + Short(Web.Source!);
      Start.Visibility = Visibility.Visible;
      Start.ScrollToTop();
   }

   static string Short(Uri u)
   {
      var s = (u.IsFile ? Path.GetFileName(u.LocalPath) : u.Authority + u.AbsolutePath).TrimEnd('/');
      // Over 60 characters the label keeps 57 and adds an ellipsis, 58 in all.
      return s.Length <= 60 ? s : s[..57] + "…";
   }

   void BackToPage_Click(object sender, RoutedEventArgs e)
   {
      _logTimer.Stop();
      // Hiding the panel reveals the page underneath; LogTick stops itself once Start is hidden.
      Start.Visibility = Visibility.Collapsed;
   }

   /// <summary>Que el navegador se abra solo en cuanto el proyecto levante algo. Va en ajustes (así vale en todos los proyectos y se mira una vez): con el vigía de fondo no hace falta prenderlo a cada apertura.</summary>
   void AutoOpen_Click(object sender, RoutedEventArgs e)
   {
      var s = _vm.Settings.Current;
      s.BrowserAutoOpen = AutoOpenCheck.IsChecked == true;
      _vm.Settings.Save(s);
   }

   /// <summary>La fila asociada a la pulsación: el DataTemplate la pone como contexto del botón.</summary>
   static BackgroundRow? RowOf(object sender) => (sender as FrameworkElement)?.DataContext as BackgroundRow;

   /// <summary>Abrir lo que responde en ese puerto: la sugerencia «probar en el navegador», pero pulsable (también desde Swagger, donde el usuario sí puede salir).</summary>
   void OpenUrl_Click(object sender, RoutedEventArgs e)
   {
      // The Tag has no scheme; Navigate switches it to https if the port speaks TLS.
      if ((sender as FrameworkElement)?.Tag is string url) Navigate("http://" + url);
   }

   /// <summary>Swagger suele ganar a lo que haya en ese mismo puerto: es a donde la IA va a mirar los endpoints.</summary>
   void Swagger_Click(object sender, RoutedEventArgs e)
   {
      if (RowOf(sender)?.SwaggerUrl is string url) Navigate(url);
   }

   void Stop_Click(object sender, RoutedEventArgs e)
   {
      if (RowOf(sender) is { } row) _vm.StopBackgroundItemCommand.Execute(row);
   }

   void Suggestion_Click(object sender, RoutedEventArgs e)
   {
      if ((sender as FrameworkElement)?.Tag is string path) Navigate(path);
   }
   #endregion

   #region El tamaño de detrás

   const double DesktopMargin = 2;   // un pelo, para no fundirse con el borde de la ventana
   const int MarginH = 40, MarginV = 50;
   const int ResizeHandle = 14;
   const int MaxSuggestedPages = 12;
   const int MaxPageHeight = 6000;   // CapturePreview no llega a más
   const int MaxLogDirs = 4000;      // vigilancia de una búsqueda infinita por symlinks
   const int MaxLogLines = 400;
   const int LogDepth = 9;           // las «logs» suelen colgar de wwwroot
   const int ProbeTimeoutMs = 1500;

   /// <summary>
   /// "desktop" and any unknown tag give null, meaning the free panel size.
   /// </summary>
   static Device? DeviceFor(string tag) => tag switch
   {
      "tablet" => Tablet, "phone" => Phone, "laptop" => Laptop, "monitor" => Monitor, "screen" => MyScreen, _ => null
   };

   static readonly Device Tablet = new("iPad Air", 820, 1180, 2, "Mozilla/5.0 (iPad; CPU OS 17_5 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.5 Mobile/15E148 Safari/604.1", 34, 20, 14, 24, 20, Island: false);
   static readonly Device Phone = new("iPhone 15", 393, 852, 3, "Mozilla/5.0 (iPhone; CPU iPhone OS 17_5 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.5 Mobile/15E148 Safari/604.1", 62, 52, 10, 54, 30, Island: true);
   // En la pantalla del ordenador no hay isla de Dynamic Island ni botón de inicio: eso
   // era del bisel del iPhone, y el agujero negro en medio de una página de escritorio
   // se comía las alertas dentro de la zona central y se veía la página del revés.
    static readonly Device Laptop = new("Portátil", 1440, 900, 1, "", 12, 4, 10, 0, 0, Island: false, Desktop: true);
   static readonly Device Monitor = new("Monitor", 1920, 1080, 1, "", 10, 2, 12, 0, 0, Island: false, Desktop: true);
   /// <summary>
   /// Width of the primary screen; height of the work area minus 130, never below 600.
   /// </summary>
   static readonly Device MyScreen = new("Tu pantalla", (int)SystemParameters.PrimaryScreenWidth, Math.Max(600, (int)SystemParameters.WorkArea.Height - 130), 1, "", 10, 2, 12, 0, 0, Island: false, Desktop: true);

   /// <param name="Status">Hueco de arriba donde pintar la hora (la isla); 0 en la calculadora. Se mide del tamaño real de la página: el navegador de arriba de la tableta encoge el área y la gráfica tenía medido de más.</param>
   sealed record Device(string Name, int Width, int Height, double Dpr, string UserAgent, double OuterRadius, double ScreenRadius, double Border, double Status, double Home, bool Island, bool Desktop = false);

   /// <summary>
   /// Monitor until Attach restores the saved choice.
   /// </summary>
   Device? _device = Monitor;
   bool _emulate;
   bool _syncingUi;
   bool _landscape;
   /// <summary>
   /// Only the desktop presets fitted to the stage leave this below 1.
   /// </summary>
   double _zoom = 1;
   string? _desktopUserAgent;

   /// <summary>El tamaño que el usuario eligió arrastrando un borde (null = todo el panel, al que va como un guante).</summary>
   Size? _freeSize;

   /// <summary>Lo que ocurre cuando lo que se elige cambia: un aparato concreto pone su tamaño y simula su navegador; los otros tres llenan el panel y se ajustan solos a ancho (ANCHO), dejando al usuario arrastrar el alto. Sin job no hace falta conocer las medidas de antemano.</summary>
   async void Size_Checked(object sender, RoutedEventArgs e)
   {
      // Checked can fire during InitializeComponent, before Frame exists, hence the null check.
      if (_syncingUi || Frame is null || sender is not RadioButton { Tag: string size }) return;
      _device = DeviceFor(size);
      _vm.BrowserView = (size, _emulate);
      // A new size always starts in portrait.
      _landscape = false;
      await ApplyDeviceAsync(reload: true);
   }

   void Address_PreviewKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { Navigate(Address.Text); e.Handled = true; } }

   /// <summary>
   /// Deferred to Input priority so focus handling runs first and does not undo the selection.
   /// </summary>
   void Address_GotFocus(object sender, KeyboardFocusChangedEventArgs e) => Dispatcher.BeginInvoke(Address.SelectAll, DispatcherPriority.Input);

   /// <summary>Escritorio ↔ aparato. Cambiar de uno a otro simula el navegador y _recarga_, que es lo que toca: las cabeceras de emulación no bastan para que una página de movil monte su versión de movil, así que hay que pedirla de cero.</summary>
   async void Mode_Checked(object sender, RoutedEventArgs e)
   {
      if (_syncingUi || Frame is null) return;
      _emulate = ModeDevice.IsChecked == true;
      // Keeps the saved size and stores only the mode.
      _vm.BrowserView = (_vm.BrowserView.size, _emulate);
      await ApplyDeviceAsync(reload: true);
   }

   async void Rotate_Click(object sender, RoutedEventArgs e)
   {
      _landscape = !_landscape;
      await ApplyDeviceAsync(reload: false);
   }

   /// <summary>Marco, barra de estado y esquinas en su sitio, el tamaño de la página y el ZoomFactor que lo encoge para que entre.
   /// Orden: primero el SITIO (marco y página a lo suyo, medido sin la página encogida) y SOLO después la página cabe en ese sitio.</summary>
   /// <param name="reload">Cambiar la simulación de sitio en caliente no sale fino: CheckBrowserCapabilities se llama solo al terminar cada navegación, así que a veces la página coge lo de escritorio y otras lo de movil. Una recarga deja el navegador igualito de base siempre.</param>
   async Task ApplyDeviceAsync(bool reload)
   {
      // La calculadora es la pantalla del ordenador encogida para que quepa: el mismo sitio, el mismo cálculo. Sin aparato hay panel libre que llenar y un alto arrastrable.
      var justFit = _device is not null && (_emulate || _device.Desktop);
      // True for any device that is not Desktop, tablet included.
      var phone = _device is { Desktop: false };

      ModeBar.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
      // Rotation is only offered while a device is emulated.
      RotateButton.Visibility = justFit && phone ? Visibility.Visible : Visibility.Collapsed;

      // Marco y página a su tamaño.
      var width = 0;
      var height = 0;
      if (_device is not null)
      {
         var (dw, dh) = _landscape ? (_device.Height, _device.Width) : (_device.Width, _device.Height);
         height = dh; width = dw;
      }
      // Starts at the full height; the emulation branch subtracts the status and home bars.
      var contentHeight = height; // la página mide CSS, no píxeles reales del aparato
      // Everything is reset first, so each branch below starts from the free-panel state.
      Bezel.LayoutTransform = Transform.Identity;
      Bezel.Padding = new Thickness(0); Bezel.CornerRadius = new CornerRadius(0);
      Bezel.Background = null; Bezel.BorderThickness = new Thickness(0);
      Bezel.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch; Bezel.VerticalAlignment = VerticalAlignment.Stretch;
      StatusBar.Visibility = HomeBar.Visibility = Visibility.Collapsed;
      Frame.Width = Frame.Height = double.NaN;
      Frame.BorderThickness = new Thickness(0);
      Screen.Clip = null;
      var free = _device is null;
      GripRight.Visibility = GripBottom.Visibility = GripCorner.Visibility = free ? Visibility.Visible : Visibility.Collapsed;
      // Grip space is only reserved in free mode, where the grips show.
      GripCol.Width = new GridLength(free ? ResizeHandle : 0);   // sin agarradera no hay espacio que reservarle
      GripRow.Height = new GridLength(free ? ResizeHandle : 0);

      if (_device is null)
      {
         // Sitio libre: rellena el panel, o el tamaño que se dejó arrastrando las asas.
         if (_freeSize is { } f)
         {
            Bezel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; Bezel.VerticalAlignment = VerticalAlignment.Top;
            Frame.Width = f.Width; Frame.Height = f.Height;
            Frame.BorderThickness = new Thickness(1);
         }
         DeviceLabel.Margin = new Thickness(0, 3, 0, 4);
         DeviceLabel.Text = _freeSize is { } fs
            ? $"Ajustada · {fs.Width:0} × {fs.Height:0} · arrastra las asas (doble clic: todo el panel)"
            : "Ajustada · todo el panel · arrastra las asas de la derecha o de abajo para darle otro tamaño";
         DeviceLabel.Visibility = Visibility.Visible;
      }
      else if (!justFit)
      {
         // Solo el ancho del aparato: ratón y navegador de escritorio.
         Bezel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
         Frame.Width = width;
         Frame.BorderThickness = new Thickness(1, 0, 1, 0);
         DeviceLabel.Text = $"{_device.Name} · {width} px de ancho (solo el ancho: ratón y navegador de escritorio)";
         DeviceLabel.Visibility = Visibility.Visible;
      }
      else
      {
         // Aparato simulado o pantalla de ordenador: a su tamaño, encogido si no cabe.
         var d = _device;
         // In landscape a device with an island gets no status bar.
         var status = _landscape && d.Island ? 0 : d.Status;   // en horizontal la isla va a un lado
         var home = d.Home;
         // E.g. portrait phone: 852 − 54 − 30 = 768 CSS px of page.
         contentHeight = (int)(height - status - home);
         StatusBar.Height = status;
         StatusBar.Visibility = status > 0 ? Visibility.Visible : Visibility.Collapsed;
         Island.Visibility = d.Island ? Visibility.Visible : Visibility.Collapsed;
         StatusTime.Margin = new Thickness(d.Island ? 34 : 18, 0, 0, 0);   // la hora esquiva el agujero de la cámara
         HomeBar.Height = home;
         HomeBar.Visibility = home > 0 ? Visibility.Visible : Visibility.Collapsed;
         HomePill.Width = d.Island ? 134 : 180;
         Frame.Width = width; Frame.Height = contentHeight;   // la página visible, sin la barra de estado ni la de inicio
         Bezel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
         Bezel.VerticalAlignment = VerticalAlignment.Top;
         if (d.Desktop)
         {
            // Tu pantalla no es un bisel: solo un filo alrededor de la página.
            Bezel.Padding = new Thickness(0); Bezel.CornerRadius = new CornerRadius(0);
            Bezel.Background = null;
            Bezel.SetResourceReference(Border.BorderBrushProperty, "Line");
            Bezel.BorderThickness = new Thickness(1);
         }
         else
         {
            Bezel.Padding = new Thickness(d.Border);
            Bezel.CornerRadius = new CornerRadius(d.OuterRadius);
            Bezel.Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1C));   // el chasis
            Bezel.BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3E));  // y un filo que la despegue del fondo del workspace
            Bezel.BorderThickness = new Thickness(1.5);
         }
         DeviceLabel.Margin = d.Desktop ? new Thickness(0, 3, 0, 4) : new Thickness(0, 10, 0, 8);

         // El margen lo deja el panel, que es lo que sobra de verdad.
         var chrome = d.Desktop ? DesktopMargin : d.Border * 2 + 3;
         var frameW = width + chrome;
         var frameH = height + chrome;
         // Never below 200, so a tiny stage does not drive the fit to zero or below.
         var availW = Math.Max(200, Stage.ActualWidth - (d.Desktop ? 4 : MarginH));
         var availH = Math.Max(200, Stage.ActualHeight - (d.Desktop ? 26 : MarginV));
         // Capped at 1, so nothing is ever enlarged. E.g. monitor 1922 wide in a 1200 px stage:
         // 1196 / 1922 ≈ 0.622.
         var fit = Math.Min(1, Math.Min(availW / frameW, availH / frameH));
         if (d.Desktop)
         {
            // La pantalla de ordenador se encoge con el ZoomFactor de la página, no con una transformación.
            Bezel.LayoutTransform = Transform.Identity;
            // The frame is in screen pixels and the zoom makes the page lay out at full CSS width.
            // For 0.622: ceil(1194.8) = 1195, zoom 1195 / 1920 ≈ 0.6224, height ceil(1080 ×
            // 0.6224) = 673.
            Frame.Width = Math.Ceiling(width * fit);
            _zoom = Frame.Width / width;
            Frame.Height = Math.Ceiling(contentHeight * _zoom);
         }
         else
         {
            // Los aparatos se encogen enteros, con su chasis.
            Bezel.LayoutTransform = fit < 1 ? new ScaleTransform(fit, fit) : Transform.Identity;
            _zoom = 1;
         }
         UpdateScreenClip();
         DeviceLabel.Text = d.Desktop ? $"{d.Name} · {width} × {height}" + (fit < 1 ? $" · al {fit:P0} para que quepa entero" : "")
            : $"{d.Name}{(_landscape ? " (horizontal)" : "")} · {width} × {height} · {d.Dpr:0}× · táctil · Safari de iOS" + (fit < 1 ? $" · al {fit:P0}" : "");
         DeviceLabel.Visibility = Visibility.Visible;
      }
      // Free and width-only layouts never zoom the page.
      if (!justFit) _zoom = 1;
      // Without WebView2 only the layout changes; EnsureWebAsync applies the emulation once the
      // core exists.
      if (!_webReady) return;

      var core = Web.CoreWebView2!;
      // The first user agent seen is kept as the desktop one to restore. It is read before this
      // method ever sets a device agent.
      _desktopUserAgent ??= core.Settings.UserAgent;
      try
      {
         // Zoom goes first, so size and emulation change together.
         if (Math.Abs(Web.ZoomFactor - _zoom) > 0.001) Web.ZoomFactor = _zoom;   // antes de medir: tamaño y simulación a la vez
         // Un aparato concreto simula NAVEGADOR y TAMAÑO; pantalla y portátil solo el tamaño.
         if (justFit && !_device!.Desktop)
         {
            // Metrics antes que Touch: así la página se mide con el navegador del aparato y se pinta en las medidas buenas de una vez.
            await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", JsonSerializer.Serialize(new
            {
               width, height = contentHeight, deviceScaleFactor = _device.Dpr, mobile = true,
               deviceWidth = width, deviceHeight = height,
               screenOrientation = _landscape ? new { type = "landscapePrimary", angle = 90 } : new { type = "portraitPrimary", angle = 0 }
            }));
            await core.CallDevToolsProtocolMethodAsync("Emulation.setTouchEmulationEnabled", "{\"enabled\":true,\"maxTouchPoints\":5}");
            await core.CallDevToolsProtocolMethodAsync("Emulation.setEmitTouchEventsForMouse", "{\"enabled\":true,\"configuration\":\"mobile\"}");
            // The user agent is set last, after metrics and touch.
            core.Settings.UserAgent = _device.UserAgent;
         }
         else
         {
            // Desktop presets, width-only and free size all clear every override.
            await core.CallDevToolsProtocolMethodAsync("Emulation.clearDeviceMetricsOverride", "{}");
            await core.CallDevToolsProtocolMethodAsync("Emulation.setTouchEmulationEnabled", "{\"enabled\":false}");
            await core.CallDevToolsProtocolMethodAsync("Emulation.setEmitTouchEventsForMouse", "{\"enabled\":false}");
            core.Settings.UserAgent = _desktopUserAgent;
         }
      }
      catch (Exception ex) { BooLog.Error("emular el dispositivo", ex); }

      // La barra de estado del móvil con el color de la página (o blanca cuando el navegador no cuenta nada y se queda transparente).
      if (reload && Web.Visibility == Visibility.Visible) Web.Reload();
      else _ = TintStatusBarAsync();
   }

   // Inicio + suelta: la agarradera arranca el tamaño libre (o sigue donde iba); mover, el tamaño crece o se encoge; doble clic, vuelta a rellenarlo todo.
   void Resize_DragStarted(object? sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
      => _freeSize ??= new Size(Frame.ActualWidth, Frame.ActualHeight);

   void Resize_DragDelta(object? sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
   {
      // Only after a drag has started, which fills _freeSize.
      if (_freeSize is not { } f) return;
      var maxW = Math.Max(320, Stage.ActualWidth - 20);
      var maxH = Math.Max(240, Stage.ActualHeight - 40);
      // The bottom grip changes only the height, the right grip only the width, the corner both.
      // Width stays within 240..maxW and height within 200..maxH, with maxima of at least 320 and
      // 240.
      var w = sender == GripBottom ? f.Width : Math.Clamp(f.Width + e.HorizontalChange, 240, maxW);
      var h = sender == GripRight ? f.Height : Math.Clamp(f.Height + e.VerticalChange, 200, maxH);
      // Rounded to whole pixels.
      _freeSize = new Size(Math.Round(w), Math.Round(h));
      Bezel.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; Bezel.VerticalAlignment = VerticalAlignment.Top;
      Frame.Width = _freeSize.Value.Width; Frame.Height = _freeSize.Value.Height;
      Frame.BorderThickness = new Thickness(1);
      DeviceLabel.Text = $"Ajustada · {_freeSize.Value.Width:0} × {_freeSize.Value.Height:0} · arrastra las asas (doble clic: todo el panel)";
   }

   void Resize_DoubleClick(object? sender, MouseButtonEventArgs e)
   {
      // Null means filling the whole panel again.
      _freeSize = null;
      _ = ApplyDeviceAsync(reload: false);
   }

   /// <summary>Las esquinas del teléfono son de la pantalla, no del borde: así el chasis se ve negro y la página con bordes redondeados encima. El clip va en coordenadas del elemento, que es donde está la geometría.</summary>
   void UpdateScreenClip()
   {
      // Rounded corners only apply to an emulated device; they are also skipped until Screen has a
      // size.
      if (_device is null || _device.Desktop || !_emulate || Screen.ActualWidth <= 0) { Screen.Clip = null; return; }
      Screen.Clip = new RectangleGeometry(new Rect(0, 0, Screen.ActualWidth, Screen.ActualHeight), _device.ScreenRadius, _device.ScreenRadius);
   }
   #endregion

   #region El color de la barra de estado

   /// <summary>El teléfono (y la tableta) sacan su propio margen superior con el color de lo que haya debajo. El marco sacaba #FFFFFF si no veía ninguno; redibujamos la barra con el de verdad de la página.</summary>
   async Task TintStatusBarAsync()
   {
      if (!_webReady || _device is null || !_emulate) return;
      try
      {
         // ExecuteScriptAsync returns the script's result JSON-encoded, and the script itself
         // returns a JSON string, so it is decoded twice.
         var json = await Web.CoreWebView2!.ExecuteScriptAsync("""
(() => {
  const bg = el => { while (el) { const c = getComputedStyle(el).backgroundColor;
      if (c && c !== 'rgba(0, 0, 0, 0)' && c !== 'transparent') return c; el = el.parentElement; } return 'rgb(255, 255, 255)'; };
  const meta = document.querySelector('meta[name="theme-color"]');
  const top = meta && meta.content ? meta.content : bg(document.elementFromPoint(innerWidth / 2, 2) || document.body);
  const bottom = bg(document.elementFromPoint(innerWidth / 2, innerHeight - 2) || document.body);
  return JSON.stringify({ top, bottom });
})()
""");
         // An empty or non-string result leaves the bars as they were.
         if (JsonSerializer.Deserialize<string>(json) is not { Length: > 0 } raw) return;
         using var doc = JsonDocument.Parse(raw);
         // A colour that cannot be read falls back to white.
         var top = ParseCss(doc.RootElement.GetProperty("top").GetString()) ?? Colors.White;
         var bottom = ParseCss(doc.RootElement.GetProperty("bottom").GetString()) ?? Colors.White;

         StatusBar.Background = new SolidColorBrush(top);
         HomeBar.Background = new SolidColorBrush(bottom);
         // La hora, la antena, la batería y la pastilla pintados en blanco sobre una página clara se funden con ella. Si el color de fondo es claro, se pasan a oscuro.
         var ink = new SolidColorBrush(IsDark(top) ? Colors.White : Colors.Black);
         StatusTime.Foreground = ink;
         Sig1.Fill = Sig2.Fill = Sig3.Fill = Sig4.Fill = Wifi.Fill = ink;
         // The battery outline is the same ink at alpha 0x88 (136 of 255).
         Battery.BorderBrush = new SolidColorBrush(Color.FromArgb(0x88, ink.Color.R, ink.Color.G, ink.Color.B));
         BatteryFill.Background = ink;
         // The pill is chosen from the bottom colour, which can differ from the top.
         HomePill.Background = new SolidColorBrush(IsDark(bottom) ? Colors.White : Colors.Black);
      }
      catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException) { }
   }

   /// <summary>
   /// Weighted brightness below 140 of 255 counts as dark: pure red gives 76 (dark), mid grey 128
   /// is dark, white 255 is light.
   /// </summary>
   static bool IsDark(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 140;

   /// <summary>Lo de verdad de lo que pinta el navegador: casi siempre rgb()/rgba(), pero un agente puede devolver cualquier color reconocible por WPF (#RRGGBBAA viene al revés).</summary>
   static Color? ParseCss(string? css)
   {
      if (string.IsNullOrWhiteSpace(css)) return null;
      css = css.Trim();
      // Reads the first three numbers of rgb()/rgba(); alpha is ignored.
      var match = Regex.Match(css, @"rgba?\(\s*(\d+)[,\s]+(\d+)[,\s]+(\d+)");
      if (match.Success)
         return Color.FromRgb(byte.Parse(match.Groups[1].Value), byte.Parse(match.Groups[2].Value), byte.Parse(match.Groups[3].Value));
      // Names and hex go through WPF's converter; anything it rejects gives null.
      try { return (Color)ColorConverter.ConvertFromString(css); } catch { return null; }
   }
   #endregion
}
