namespace Boo.Services;

/// <summary>
/// Avisos nativos de Windows, emitidos desde el MISMO proceso.
///
/// Los toasts clásicos llevan el <c>AppUserModelID</c> a mano.
/// </summary>
public static class SystemNotifier
{
    public const string AppId = "Boo.Desktop";

    /// <summary>
    /// Keeps shown toasts referenced until activated, dismissed or failed; every access locks on
    /// the list itself.
    /// </summary>
    private static readonly List<Windows.UI.Notifications.ToastNotification> Alive = new();

    /// <summary>Se dispara con el id de la explicación (arg del toast).</summary>
    public static event Action<string>? Activated;

    /// <summary>Muestra un aviso. Un fallo de Windows (toasts desactivados, faltan
    /// permisos) nunca tumba el puerto: queda en el log y fin.</summary>
    public static void ShowExplanation(Boo.Models.Explanation e)
    {
        try
        {
            var reason = e.Reasoning.ReplaceLineEndings(" ").Trim();
            // The result has at most 158 characters: a 200-character reason keeps its first 157,
            // trailing spaces trimmed, plus the ellipsis.
            if (reason.Length > 160) reason = reason[..157].TrimEnd() + "…";
            // A blank agent leaves the project alone as attribution.
            var attribution = string.IsNullOrWhiteSpace(e.Agent) ? e.Project : $"{e.Project} · {e.Agent}";
            var xml = $@"<toast launch=""explanation={EscapeXml(e.Id)}"">
  <visual>
    <binding template=""ToastGeneric"">
      <text>{EscapeXml("Nueva explicación · " + e.Project)}</text>
      <text>{EscapeXml(e.Title)}</text>
      <text>{EscapeXml(reason)}</text>
      <text placement=""attribution"">{EscapeXml(attribution)}</text>
    </binding>
  </visual>
</toast>";
            var doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(xml);
            var toast = new Windows.UI.Notifications.ToastNotification(doc)
            {
                Tag = e.Id,            // una por explicación
                Group = "explicaciones" // todas las explicaciones en el mismo grupo
            };
            // Cada handler libera la referencia que mantiene vivo el toast.
            toast.Activated += (_, _) => { Forget(toast); Activated?.Invoke(e.Id); };
            toast.Dismissed += (_, _) => Forget(toast);
            toast.Failed += (_, _) => Forget(toast);
            // The toast is listed before Show, so a Failed or Dismissed event raised at once still
            // finds it to remove.
            lock (Alive)
            {
                Alive.Add(toast);
                // Los que nadie recogió no se acumulan sin límite.
                if (Alive.Count > 20) Alive.RemoveAt(0);
            }
            Windows.UI.Notifications.ToastNotificationManager
                .CreateToastNotifier(AppId).Show(toast);
        }
        catch (Exception ex)
        {
            BooLog.Error("notificación del sistema", ex);
        }
    }

    /// <summary>Cuántas notificaciones de la app quedan en el centro de acciones.</summary>
    public static int HistoryCount()
        => Windows.UI.Notifications.ToastNotificationManager.History.GetHistory(AppId).Count;

    /// <summary>
    /// A toast already evicted by the 20 cap is simply not found; Remove leaves the list unchanged.
    /// </summary>
    private static void Forget(Windows.UI.Notifications.ToastNotification toast)
    { lock (Alive) Alive.Remove(toast); }

    // Escapa el texto para XML, válido tanto en atributos como en el contenido de los nodos.
    internal static string EscapeXml(string s) => System.Security.SecurityElement.Escape(s ?? "") ?? "";
}
