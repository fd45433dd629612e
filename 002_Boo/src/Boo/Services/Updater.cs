using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using Velopack;

namespace Boo.Services;

/// <summary>
/// Actualizaciones automáticas de Boo vía Velopack contra un feed estático por HTTP.
///
/// Se activa SOLO si hay URL configurada y la app está instalada por Velopack.
/// Eso convierte a todas las builds de desarrollo en una no-op total — una build
/// de dev nunca se "actualiza". Un fallo aquí nunca tumba el puerto: queda en el
/// log y la app sigue.
/// </summary>
public static class Updater
{
    /// <summary>Frecuencia de re-comprobación mientras la app está abierta. Al arrancar
    /// se comprueba siempre; esto cubre un Boo que lleva abierto días.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromHours(4);

    /// <summary>URL del feed embebida como metadato de ensamblado (BooUpdateUrl).
    /// Null => builds de desarrollo sin URL => jamás se busca nada.</summary>
    public static string? Url { get; } = ReadEmbeddedUrl();

    private static UpdateManager? _manager;
    private static UpdateInfo? _ready;   // ya descargada; se instala al cerrar o al avisar
    private static bool _asked;          // solo se pregunta una vez por sesión
    private static int _checking;

    public static void Start(Application app)
    {
        if (Url is null) return;
        try
        {
            var mgr = new UpdateManager(Url);
            if (!mgr.IsInstalled) return;   // build de desarrollo / ejecución directa
            _manager = mgr;
        }
        catch (Exception ex)
        {
            BooLog.Error("actualizaciones (inicio)", ex);
            return;
        }

        _ = CheckAsync(app);
        var timer = new DispatcherTimer { Interval = Every };
        timer.Tick += (_, _) => _ = CheckAsync(app);
        timer.Start();
    }

    private static async Task CheckAsync(Application app)
    {
        var mgr = _manager;
        if (mgr is null || _ready is not null || Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            var info = await mgr.CheckForUpdatesAsync();
            if (info is null) return;                       // al día
            await mgr.DownloadUpdatesAsync(info);
            _ready = info;
            BooLog.Info($"Actualización descargada: Boo {info.TargetFullRelease.Version}");
            app.Dispatcher.Invoke(() => Offer(app, info));
        }
        catch (Exception ex)
        {
            BooLog.Error("actualizaciones", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _checking, 0);
        }
    }

    private static void Offer(Application app, UpdateInfo info)
    {
        if (_asked || _manager is null) return;
        _asked = true;

        // La pregunta cuelga de la ventana principal si está visible.
        var owner = app.MainWindow is { IsVisible: true } w ? w : null;
        var text = $"Hay una versión nueva de Boo ({info.TargetFullRelease.Version}) y ya está descargada.\n\n"
                 + "¿Reiniciar Boo ahora para actualizar?\n"
                 + "Si no, se instalará sola cuando cierres Boo.";
        var answer = owner is null
            ? MessageBox.Show(text, "Boo", MessageBoxButton.YesNo, MessageBoxImage.Information)
            : MessageBox.Show(owner, text, "Boo", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            _manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: true, restart: true);
            _ready = null;          // la instalación ya la dispara el helper; no repetir al cerrar
            app.Shutdown();
        }
        catch (Exception ex)
        {
            BooLog.Error("actualizaciones (reiniciar)", ex);
            MessageBox.Show("No se pudo reiniciar para actualizar. Se instalará cuando cierres Boo.",
                "Boo", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Instala la actualización descargada al cerrar Boo, sin volver a
    /// arrancarlo.</summary>
    public static void ApplyOnExit()
    {
        if (_manager is null || _ready is null) return;
        try
        {
            _manager.WaitExitThenApplyUpdates(_ready.TargetFullRelease, silent: true, restart: false);
        }
        catch (Exception ex)
        {
            BooLog.Error("actualizaciones (al cerrar)", ex);
        }
    }

    private static string? ReadEmbeddedUrl()
    {
        var url = typeof(Updater).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BooUpdateUrl")?.Value;
        return string.IsNullOrEmpty(url) || url.Contains("TU-SERVIDOR") ? null : url;
    }
}
