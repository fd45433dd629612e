/*
 * Shows a project's architecture diagram and its explanation. On load it reopens the last stored
 * result. Analyze_Click runs ArchitectureAnalyzer.AnalyzeAsync on a worker thread, then
 * ShowResultAsync fills the side panel, writes an HTML page next to the cached Mermaid script and
 * points WebView2 at it. _cts serves as the "analysis running" flag, shared by Analyze, Cancel and
 * window closing. The Mermaid library is downloaded once: the in-window page references it by
 * relative file name, while the saved standalone page inlines it. The zoom buttons call JavaScript
 * functions defined in that generated page.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Boo.Ai;
using Boo.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;

namespace Boo.Workspace;

/// <summary>Vista de la arquitectura de un proyecto: un esquema (Mermaid) y la explicación, generados a mano bajo demanda.
/// El diagrama se dibuja con WebView2 (Chromium) cargando la librería oficial de Mermaid.</summary>
public partial class ArchitectureWindow
{
    /// <summary>La librería se descarga una sola vez y se comparte entre proyectos.</summary>
    private static string AssetsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Boo.AppInfo.Name, "mermaid");

    /// <summary>
    /// The version is part of both the download URL and the cached file name, so changing it
    /// triggers a fresh download into a new file on the next render.
    /// </summary>
    private const string MermaidVersion = "11.4.1";

    private readonly WorkspaceViewModel _vm;
    /// <summary>
    /// Set by ShowResultAsync and read by Copy and Save, which do nothing while it is still null.
    /// </summary>
    private ArchitectureResult? _result;
    /// <summary>
    /// Non-null exactly while an analysis is running; Analyze_Click clears it in its finally block.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ArchitectureWindow(WorkspaceViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        Title = "Boo · Arquitectura · " + vm.ProjectName;
        TitleText.Text = "Arquitectura de " + vm.ProjectName;

        // La última consulta se abre sola, así no se pierde la respuesta al cerrar.
        Loaded += async (_, _) =>
        {
            // A null result means nothing was stored, so the empty state stays visible.
            var previous = ArchitectureAnalyzer.Load(vm.Root);
            if (previous != null) { await ShowResultAsync(previous); }
        };
        // Cancels a running analysis through the token handed to AnalyzeAsync, so it does not keep
        // working after the window is gone.
        Closed += (_, _) => _cts?.Cancel();
    }

    // ----- acciones -----

    private async void Analyze_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Guards against re-entry: a second click while an analysis runs is ignored, because _cts
        // is only cleared in the finally block below.
        if (_cts != null) { return; }
        _cts = new CancellationTokenSource();
        BusyOverlay.Visibility = System.Windows.Visibility.Visible;
        ProgressText.Text = "Claude Code está leyendo el proyecto…";
        AnalyzeButton.IsEnabled = false;

        try
        {
            // Model and effort are only forwarded when Claude Code is the selected backend;
            // otherwise both go as null.
            var model = _vm.IsClaudeCode ? _vm.SelectedModel?.Key : null;
            var effort = _vm.IsClaudeCode ? _vm.SelectedEffort?.Key : null;
            // Las carpetas adjuntadas con ⋯ también se le pasan a Claude.
            var extras = _vm.ExtraFolders.ToList();
            // Task.Run keeps the analysis off the UI thread. The progress callback goes through
            // Dispatcher.InvokeAsync because ProgressText may only be touched on the UI thread.
            // extras is a list snapshot taken beforehand, on the UI thread.
            var result = await Task.Run(() => ArchitectureAnalyzer.AnalyzeAsync(
                _vm.Root, model, effort, text => Dispatcher.InvokeAsync(() => ProgressText.Text = text), _cts.Token, extras));
            // After the await, execution resumes on the UI thread, so ShowResultAsync can update
            // controls directly.
            await ShowResultAsync(result);
        }
        catch (OperationCanceledException) { /* cancelado por el usuario */ }
        catch (Exception ex)
        {
            // Any other failure becomes a warning dialog, and the finally block still restores the
            // buttons.
            System.Windows.MessageBox.Show(this, ex.Message, "No se pudo analizar el proyecto",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            BusyOverlay.Visibility = System.Windows.Visibility.Collapsed;
            AnalyzeButton.IsEnabled = true;
            // Disposing and nulling re-arms the guard above; Cancel_Click then becomes a no-op
            // through the null-conditional call.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// This only signals the token. The overlay and button are reset in Analyze_Click's finally
    /// once AnalyzeAsync throws OperationCanceledException.
    /// </summary>
    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>Pinta el resultado: esconde el estado vacío y el botón de analizar pasa a ser «Regenerar».</summary>
    private async Task ShowResultAsync(ArchitectureResult result)
    {
        // Stored before drawing, so Copy and Save still work if the diagram fails to render below.
        _result = result;
        EmptyState.Visibility = System.Windows.Visibility.Collapsed;
        SidePanel.Visibility = CopyButton.Visibility = SaveButton.Visibility = ZoomBar.Visibility = System.Windows.Visibility.Visible;
        AnalyzeButton.Content = "Regenerar";
        // The month abbreviation and time come from the current culture.
        WhenText.Text = $"Generado el {result.CreatedAt:d MMM yyyy, HH:mm} · Claude Code (solo lectura)";
        SummaryText.Text = result.Summary.Length > 0 ? result.Summary : "(sin resumen)";
        ComponentList.ItemsSource = result.Components;

        try
        {
            // On first use this may download Mermaid; a network failure lands in the catch below,
            // with the side panel already filled.
            var script = await MermaidScriptAsync();
            // El diagrama se sirve desde disco, no con NavigateToString: un string se carga sin URL base
            // y la ruta relativa del script no se resolvería.
            var page = Path.Combine(AssetsDir, Path.GetFileNameWithoutExtension(ArchitectureAnalyzer.CacheFile(_vm.Root)) + ".html");   // una por proyecto
            // The page name comes from the project's cache file name, so each project gets its own
            // page in the shared folder. Because the page sits beside the script, a bare file name
            // is enough for the src to resolve.
            await File.WriteAllTextAsync(page, Html(result, "<script src=\"" + Path.GetFileName(script) + "\"></script>"));
            // Every window shares one environment and user-data folder through
            // WebEnvironmentAsync.
            await Web.EnsureCoreWebView2Async(await WebEnvironmentAsync());
            Web.Visibility = System.Windows.Visibility.Visible;
            Web.CoreWebView2.Navigate(new Uri(page).AbsoluteUri);
        }
        catch (Exception ex)
        {
            // The error is logged and the user is told how to view the Mermaid text elsewhere,
            // since the text itself is still copyable.
            BooLog.Error("dibujar la arquitectura", ex);
            System.Windows.MessageBox.Show(this, "No se pudo dibujar el diagrama: " + ex.Message +
                "\n\nPuedes copiar el diagrama (Copiar Mermaid) y pegarlo en mermaid.live.", Boo.AppInfo.Name,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>El entorno de WebView2, con su carpeta de datos compartida entre proyectos igual que la librería de Mermaid.</summary>
    internal static Task<CoreWebView2Environment> WebEnvironmentAsync() => _environment is { IsFaulted: false } e ? e : _environment = CoreWebView2Environment.CreateAsync(
        browserExecutableFolder: null,
        userDataFolder: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Boo.AppInfo.Name, "webview2"),
        options: null);
    /// <summary>
    /// Cached creation task. WebEnvironmentAsync returns it unless it faulted, so concurrent
    /// callers share one pending creation and a failed one is retried on the next call.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>Descarga Mermaid la primera vez y la guarda; después funciona sin red.</summary>
    private static async Task<string> MermaidScriptAsync()
    {
        var file = Path.Combine(AssetsDir, "mermaid-" + MermaidVersion + ".min.js");
        // A cache hit means no network access at all.
        if (File.Exists(file)) { return file; }

        Directory.CreateDirectory(AssetsDir);
        // The client only exists on a cache miss, with a 30-second limit on the download.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var script = await http.GetStringAsync("https://cdn.jsdelivr.net/npm/mermaid@" + MermaidVersion + "/dist/mermaid.min.js");
        // The file is written only after the whole script has arrived, so a failed download caches
        // nothing and the next call tries again.
        await File.WriteAllTextAsync(file, script);
        return file;
    }

    // ----- HTML del diagrama -----

    /// <summary>La página con el diagrama. El tema va pintado a fuego (mismos colores que el tema de Boo), así no parpadea
    /// de blanco al cargar; <paramref name="scriptTag"/> es la etiqueta que trae la librería (ruta o inline).</summary>
    private string Html(ArchitectureResult r, string scriptTag, bool standalone = false)
    {
        // En un archivo suelto, el título, la fecha, el resumen y los componentes van en la propia página.
        var aside = standalone
            ? "<section class=\"side\">\n" +
              "  <h1>" + H(TitleText.Text) + "</h1>\n" +
              "  <p class=\"when\">" + H(WhenText.Text) + "</p>\n" +
              "  <p>" + H(r.Summary) + "</p>\n" +
              "  <h2>Componentes</h2>\n" +
              "  <ul>" + string.Concat(r.Components.Select(c => $"<li><b>{H(c.Name)}</b> {H(c.Description)}</li>")) + "</ul>\n" +
              "</section>"
            : "";

        // Colors are read from the active theme on every call, so both the window page and the
        // saved file match the current light or dark theme. The hex fallbacks are used when a key
        // is missing.
        string bg = Color("Bg", "#111317"), panel = Color("Panel", "#1B1E24"), panel2 = Color("Panel2", "#23272F");
        string text = Color("Text", "#ECECEC"), muted = Color("TextDim", "#A0A4AD");
        string line = Color("LineStrong", "#3A3F49"), accent = Color("Accent", "#F2D541");

        // With $$, single braces in the CSS and JavaScript stay literal and only double braces
        // interpolate. The Mermaid code goes in through JsonSerializer.Serialize, which yields a
        // quoted JS string literal. zoomAt keeps the point under the cursor fixed: with scale 1, x
        // 0, cursor at 100 and factor 2, x becomes 100 - 100*2 = -100, and that content point is
        // drawn at -100 + 100*2 = 100 again. Scale is clamped to 0.1–4. A wheel deltaY of 100
        // gives exp(-0.15) ≈ 0.86, a slight zoom out.
        return $$"""
<!doctype html>
<html lang="es"><head><meta charset="utf-8"><title>{{H(TitleText.Text)}}</title>
<style>
  html,body{margin:0;height:100%;background:{{bg}};color:{{text}};font-family:Nunito,"Segoe UI",sans-serif}
  #wrap{height:100%;overflow:hidden;position:relative;cursor:grab;user-select:none;touch-action:none}
  #diagram{position:absolute;left:0;top:0;transform-origin:0 0;padding:28px}
  #error{display:none;padding:24px;color:#ff8a8a;white-space:pre-wrap;font-family:Consolas,monospace}
  .side{max-width:900px;margin:0 auto;padding:24px 28px}
  .side h1{margin:0 0 4px}.side .when{color:{{muted}};margin-top:0}.side h2{margin-top:24px}
  .side li{margin:6px 0;color:{{muted}}}.side li b{color:{{text}}}
</style></head>
<body>
{{aside}}
<div id="wrap"><div id="diagram"></div></div><div id="error"></div>
{{scriptTag}}
<script>
  const code = {{JsonSerializer.Serialize(r.Mermaid)}};
  mermaid.initialize({ startOnLoad:false, securityLevel:'strict', theme:'base',
    flowchart:{ curve:'basis', padding:14, nodeSpacing:46, rankSpacing:56, htmlLabels:true },
    themeVariables:{ fontFamily:'Nunito, Segoe UI, sans-serif', fontSize:'15px', background:'{{bg}}',
      primaryColor:'{{panel2}}', primaryTextColor:'{{text}}', primaryBorderColor:'{{line}}',
      secondaryColor:'{{panel}}', tertiaryColor:'{{panel}}', lineColor:'{{muted}}', textColor:'{{text}}',
      clusterBkg:'{{panel}}', clusterBorder:'{{line}}', titleColor:'{{accent}}',
      edgeLabelBackground:'{{bg}}', nodeTextColor:'{{text}}' } });
  // Lienzo libre, como un mapa: arrastrar mueve; la rueda acerca o aleja hacia donde apunta el ratón;
  // doble clic acerca ese punto. Todo con translate + scale (sin barras de scroll que no cuadran).
  let scale = 1, x = 0, y = 0;
  const d = document.getElementById('diagram'), wrap = document.getElementById('wrap');
  const apply = () => { d.style.transform = 'translate('+x+'px,'+y+'px) scale('+scale+')'; };
  function zoomAt(f, cx, cy){ const s2 = Math.min(4, Math.max(0.1, scale*f)); f = s2/scale;
    x = cx - (cx - x)*f; y = cy - (cy - y)*f; scale = s2; apply(); }
  function zoom(f){ zoomAt(f, wrap.clientWidth/2, wrap.clientHeight/2); }
  function size(){ return { w: d.offsetWidth, h: d.offsetHeight }; }
  // Ajustar: que quepa entero (sin pasar de 1,4×), centrado.
  // minScale: al abrir, nunca tan pequeño que no se lea (el resto se ve moviéndose); «Ajustar» = todo entero.
  function fit(minScale){ const s = size(); if(!s.w) return;
    scale = Math.max(Math.min(wrap.clientWidth / s.w, wrap.clientHeight / s.h, 1.4), minScale || 0);
    x = (wrap.clientWidth - s.w*scale)/2;
    y = s.h*scale > wrap.clientHeight ? 0 : (wrap.clientHeight - s.h*scale)/2; apply(); }
  mermaid.render('arquitectura', code).then(({svg}) => { d.innerHTML = svg;
      // Tamaño real del dibujo (Mermaid pone width=100%, que aquí no significa nada)
      const s = d.querySelector('svg'), vb = s.viewBox && s.viewBox.baseVal;
      s.style.maxWidth = 'none';
      if (vb && vb.width) { s.setAttribute('width', vb.width); s.setAttribute('height', vb.height); }
      fit(0.8); })
    .catch(e => { const el = document.getElementById('error'); el.style.display='block';
      el.textContent = 'El diagrama tiene un error de formato (prueba a regenerarlo):\n\n' + e.message + '\n\n' + code;
      wrap.style.display = 'none'; /* si no, el aviso queda debajo, fuera de la vista */ });
  let drag = null;
  wrap.addEventListener('pointerdown', e => { drag = {px:e.clientX, py:e.clientY, x, y}; wrap.setPointerCapture(e.pointerId); wrap.style.cursor='grabbing'; });
  wrap.addEventListener('pointermove', e => { if(!drag) return; x = drag.x + e.clientX - drag.px; y = drag.y + e.clientY - drag.py; apply(); });
  const stop = () => { drag = null; wrap.style.cursor='grab'; };
  wrap.addEventListener('pointerup', stop); wrap.addEventListener('pointercancel', stop);
  wrap.addEventListener('wheel', e => { e.preventDefault();
    const r = wrap.getBoundingClientRect();
    zoomAt(Math.exp(-e.deltaY * 0.0015), e.clientX - r.left, e.clientY - r.top);
  }, {passive:false});
  wrap.addEventListener('dblclick', e => { const r = wrap.getBoundingClientRect(); zoomAt(1.8, e.clientX - r.left, e.clientY - r.top); });
</script>
</body></html>
""";
    }

    /// <summary>
    /// 1.25 and 0.8 cancel each other out. fit() without an argument uses minScale 0, so the whole
    /// diagram fits. For example, an 800×600 view and a 1600×400 diagram give min(0.5, 1.5, 1.4) =
    /// 0.5, whereas the opening fit(0.8) raises that to 0.8.
    /// </summary>
    private async void ZoomIn_Click(object sender, System.Windows.RoutedEventArgs e) => await Script("zoom(1.25)");
    private async void ZoomOut_Click(object sender, System.Windows.RoutedEventArgs e) => await Script("zoom(0.8)");
    private async void ZoomFit_Click(object sender, System.Windows.RoutedEventArgs e) => await Script("fit()");

    private async Task Script(string js)
    {
        // CoreWebView2 stays null until EnsureCoreWebView2Async finishes in ShowResultAsync, so
        // zoom clicks before any diagram is shown do nothing.
        if (Web.CoreWebView2 != null) { await Web.CoreWebView2.ExecuteScriptAsync(js); }
    }

    private void Copy_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_result == null) { return; }
        try
        {
            // Copies the raw Mermaid source, not the rendered picture.
            System.Windows.Clipboard.SetText(_result.Mermaid);
        }
        catch (System.Runtime.InteropServices.COMException) { }
    }

    /// <summary>El mismo dibujo, vivo y en un archivo suelto para llevarselo, imprimirlo o mandarlo por correo.</summary>
    private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_result == null) { return; }
        var dialog = new SaveFileDialog
        {
            Title = "Guardar el esquema de la arquitectura",
            FileName = "arquitectura-" + _vm.ProjectName + ".html",
            Filter = "Página HTML (*.html)|*.html",
            InitialDirectory = _vm.Root,
        };
        // ShowDialog returns null or false when the user cancels.
        if (dialog.ShowDialog(this) != true) { return; }

        try
        {
            // Incrustada entera, con su </script> escapado, para que el archivo vaya solo y no dependa de ningún otro.
            var script = (await File.ReadAllTextAsync(await MermaidScriptAsync()))
                .Replace("</script", "<\\/script", StringComparison.OrdinalIgnoreCase);
            // standalone adds the title, date, summary and components to the page.
            // UTF8Encoding(false) writes the file without a byte-order mark.
            await File.WriteAllTextAsync(dialog.FileName, Html(_result, $"<script>{script}</script>",
                standalone: true), new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "No se pudo guardar", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    // Lee los colores del tema activo (claro y oscuro).
    private string Color(string key, string fallback)
    {
        // A theme key may hold either a brush or a bare Color, so both are tried. Alpha is
        // dropped, keeping #RRGGBB.
        if (TryFindResource(key) is System.Windows.Media.SolidColorBrush b) { return $"#{b.Color.R:X2}{b.Color.G:X2}{b.Color.B:X2}"; }
        if (TryFindResource(key) is System.Windows.Media.Color c)          { return $"#{c.R:X2}{c.G:X2}{c.B:X2}"; }
        return fallback;
    }

    /// <summary>
    /// Encodes &lt;, &gt;, &amp;, and quotes so titles, summaries and component text are inserted
    /// into the page as text rather than markup.
    /// </summary>
    internal static string H(string s) => WebUtility.HtmlEncode(s);
}
