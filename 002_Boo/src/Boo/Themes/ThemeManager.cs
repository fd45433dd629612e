/*
 * Switches the WPF application between three themes and keeps the theme-dependent colours in step
 * with it. Apply swaps the single theme dictionary among the application's merged dictionaries,
 * records the name in Current, recolours every cached data and tint brush in place, repaints each
 * window's title bar through DWM, then raises Changed. DataBrush and TintBrush hand out shared
 * brushes whose colour depends on IsLight, so they must stay cached for the recolouring to reach
 * elements already using them. Choose also writes the choice through the store given to Init.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using Boo.Models;
using Boo.Services;

namespace Boo.Themes;

/// <summary>Conmuta los temas y adapta a cada uno los colores de datos (categorías, capas, tints del explorador).</summary>
public static class ThemeManager
{
    public const string Tradicional = "tradicional";
    public const string Oscuro = "oscuro";
    public const string Claro = "claro";

    /// <summary>
    /// Starts as the traditional theme until Apply runs, and IsLight reads it, so Current must be
    /// set before any brush is recoloured.
    /// </summary>
    public static string Current { get; private set; } = Tradicional;
    public static bool IsLight => Current == Claro;

    /// <summary>
    /// The dictionary added by the last Apply, so the next call removes exactly that one.
    /// </summary>
    private static ResourceDictionary? _active;
    /// <summary>
    /// Keyed as "L" or "C", the canonical key and "bg" or "fg" (for example "L:backend:bg").
    /// Brushes are never replaced, only recoloured by UpdateDataBrushes.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> DataBrushes = new(
        StringComparer.OrdinalIgnoreCase);

    /// <summary>Categorías y capas en el tono del tema claro (las vívidas pierden contraste sobre blanco).</summary>
    private static readonly Dictionary<string, Color> LightLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["frontend"] = Color.FromRgb(0x06, 0x72, 0x8F),
        ["backend"] = Color.FromRgb(0xB3, 0x4A, 0x00),
        ["fullstack"] = Color.FromRgb(0x52, 0x72, 0x00),
        ["infraestructura"] = Color.FromRgb(0xB0, 0x1E, 0x5C),
        ["sin-indicar"] = Color.FromRgb(0x6B, 0x67, 0x5E),
    };

    private static readonly Dictionary<string, Color> LightCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        ["arquitectura"] = Color.FromRgb(0x2B, 0x5B, 0xC8),
        ["codigo"] = Color.FromRgb(0x18, 0x83, 0x48),
        ["datos"] = Color.FromRgb(0x07, 0x7E, 0x6C),
        ["dependencia"] = Color.FromRgb(0x9A, 0x6A, 0x00),
        ["seguridad"] = Color.FromRgb(0xC2, 0x35, 0x2F),
        ["rendimiento"] = Color.FromRgb(0x4A, 0x80, 0x10),
        ["refactor"] = Color.FromRgb(0xAE, 0x35, 0x7D),
        ["configuracion"] = Color.FromRgb(0x5B, 0x63, 0x70),
        ["otro"] = Color.FromRgb(0x6B, 0x67, 0x5E),
    };

    public static void Init(SettingsStore settings) => _settings = settings;
    private static SettingsStore? _settings;

    /// <summary>
    /// Only the exact lowercase names of the dark and light themes survive; null, an unknown name
    /// or a different casing fall back to the traditional theme.
    /// </summary>
    public static string Normalize(string? name) =>
        name is Oscuro or Claro ? name : Tradicional;

    public static Uri UriFor(string name) =>
        new($"pack://application:,,,/Themes/{FileName(Normalize(name))}.xaml");

    private static string FileName(string name) => name switch
    {
        Oscuro => "Oscuro",
        Claro => "Claro",
        _ => "Tradicional",
    };

    /// <summary>
    /// Each call builds a new dictionary, so two loads of one theme are distinct objects.
    /// </summary>
    public static ResourceDictionary Load(string name) => new() { Source = UriFor(name) };

    /// <summary>Cambia el tema de todas las ventanas.</summary>
    public static void Apply(string name)
    {
        name = Normalize(name);
        var merged = Application.Current.Resources.MergedDictionaries;

        var next = Load(name);
        // On the first Apply nothing is tracked yet, so the dictionary whose source path contains
        // "/Themes/" is taken as the one to replace.
        var previous = _active ?? merged.FirstOrDefault(d =>
            d.Source?.OriginalString.Contains("/Themes/", StringComparison.OrdinalIgnoreCase) == true);
        if (previous is not null)
        {
            merged.Remove(previous);
        }

        // The new dictionary must be merged before ApplyChrome, which looks up the title bar
        // colours in the application resources.
        merged.Add(next);
        _active = next;
        Current = name;

        UpdateDataBrushes();
        foreach (var w in Application.Current.Windows.OfType<Window>())
        {
            ApplyChrome(w);
        }

        Changed?.Invoke();
    }

    /// <summary>Cambia y guarda la elección.</summary>
    public static void Choose(string name)
    {
        // The theme is only reapplied when the normalized name differs, but the choice is saved
        // either way.
        if (Normalize(name) != Current)
        {
            Apply(name);
        }

        Persist();
    }

    public static void Persist()
    {
        // Without Init there is no store, and the choice is applied but not saved.
        if (_settings is null)
        {
            return;
        }

        // Only the theme changes on a copy of the current settings, and the copy is what gets
        // saved.
        var s = _settings.Current.Copy();
        s.Theme = Current;
        _settings.Save(s);
    }

    public static event Action? Changed;

    // ===================================================================== colores de datos

    /// <summary>El pincel de una categoría o capa: vivo en el oscuro, encajado en el tema claro.</summary>
    public static Brush DataBrush(bool isLayer, string key, bool background)
    {
        var info = isLayer ? Layers.Get(key) : Categories.Get(key);
        // The cache key uses info.Key rather than the key passed in, so two spellings that resolve
        // to the same entry share one brush.
        var cacheKey = $"{(isLayer ? "L" : "C")}:{info.Key}:{(background ? "bg" : "fg")}";

        if (DataBrushes.TryGetValue(cacheKey, out var brush))
        {
            return brush;
        }

        brush = new SolidColorBrush(DataColor(isLayer, info.Key, info.Color, background));
        DataBrushes[cacheKey] = brush;
        return brush;
    }

    private static Color DataColor(bool isLayer, string key, Color vivid, bool background)
    {
        // In the light theme a key with a softened entry uses it, and any other key keeps the
        // vivid colour. The other themes always use the vivid one.
        var color = IsLight && (isLayer ? LightLayers : LightCategories).TryGetValue(key, out var soft)
            ? soft
            : vivid;

        // Backgrounds are a translucent wash of the same colour, alpha 34 in the light theme and
        // 46 otherwise. For example "seguridad" in the light theme gives ARGB(34, 0xC2, 0x35,
        // 0x2F).
        return background ? Color.FromArgb(IsLight ? (byte)34 : (byte)46, color.R, color.G, color.B) : color;
    }

    private static Color Hex(string h) => (Color)ColorConverter.ConvertFromString(h);

    // ===================================================================== tints del explorador

    private static readonly Dictionary<string, (Color Dark, Color Light)> Tints = new()
    {
        ["p0"] = (Hex("#6EA8FE"), Hex("#1F5FCC")),
        ["p1"] = (Hex("#4CC38A"), Hex("#137A4A")),
        ["p2"] = (Hex("#B794F6"), Hex("#6B3FC4")),
        ["p3"] = (Hex("#F2A35E"), Hex("#B05A0E")),
        ["p4"] = (Hex("#F07EB4"), Hex("#B0306E")),
        ["p5"] = (Hex("#3DD1C1"), Hex("#0B7C70")),
        ["p6"] = (Hex("#E8C95A"), Hex("#8A6D00")),
        ["csharp"] = (Hex("#B48CF2"), Hex("#6E3FC0")),
        ["razor"] = (Hex("#8FA8F5"), Hex("#3550B8")),
        ["ts"] = (Hex("#5EA8F2"), Hex("#1A62B0")),
        ["js"] = (Hex("#E8CF5A"), Hex("#8C7300")),
        ["web"] = (Hex("#F0845C"), Hex("#B4441C")),
        ["style"] = (Hex("#5FB8F0"), Hex("#1C70A8")),
        ["py"] = (Hex("#6FA3D9"), Hex("#2D5F96")),
        ["data"] = (Hex("#E5B35C"), Hex("#94620A")),
        ["yaml"] = (Hex("#E0727F"), Hex("#A8303F")),
        ["md"] = (Hex("#7FB2E0"), Hex("#2F6699")),
        ["image"] = (Hex("#C08BE0"), Hex("#7C3FA8")),
        ["shell"] = (Hex("#7DC97D"), Hex("#2E7D32")),
        ["project"] = (Hex("#9E9AF0"), Hex("#4B47B8")),
        ["sql"] = (Hex("#E39A4F"), Hex("#9A5512")),
        ["docker"] = (Hex("#4FB3E8"), Hex("#11679A")),
        ["git"] = (Hex("#E8735A"), Hex("#B23A1E")),
    };

    private static readonly Dictionary<string, SolidColorBrush> TintBrushes = new();

    /// <summary>Pincel de un tint, filtrado por el tema actual (o null si el color va fijo en el dato).</summary>
    public static Brush? TintBrush(string? key)
    {
        // A null key or a key outside the table returns null.
        if (key is null || !Tints.TryGetValue(key, out var c))
        {
            return null;
        }

        if (!TintBrushes.TryGetValue(key, out var brush))
        {
            // The colour matches the theme active at creation, and later theme changes reach it
            // through UpdateDataBrushes.
            TintBrushes[key] = brush = new SolidColorBrush(IsLight ? c.Light : c.Dark);
        }

        return brush;
    }

    private static void UpdateDataBrushes()
    {
        foreach (var (key, brush) in TintBrushes)
        {
            brush.Color = IsLight ? Tints[key].Light : Tints[key].Dark;
        }

        foreach (var (cacheKey, brush) in DataBrushes)
        {
            // Rebuilds the inputs of DataColor from the cache key itself, whose second part is the
            // canonical key.
            var parts = cacheKey.Split(':');
            var isLayer = parts[0] == "L";
            var info = isLayer ? Layers.Get(parts[1]) : Categories.Get(parts[1]);
            brush.Color = DataColor(isLayer, info.Key, info.Color, parts[2] == "bg");
        }
    }

    // ===================================================================== color de la barra de título

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Packs the colour as 0x00BBGGRR. For example RGB(11, 18, 32) becomes 0x20120B.
    /// </summary>
    private static int ColorRef(Color c) => c.R | (c.G << 8) | (c.B << 16);

    /// <summary>
    /// Only a Color resource counts. A missing key or a resource of another type uses the fallback.
    /// </summary>
    private static Color ResColor(string key, Color fallback) =>
        Application.Current.TryFindResource(key) is Color c ? c : fallback;

    public static void ApplyChrome(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // A window with no native handle yet has no title bar to paint, so it is skipped.
        if (hwnd == nint.Zero)
        {
            return;
        }

        // Dark caption mode is requested for every theme except the light one.
        var dark = IsLight ? 0 : 1;
        var caption = ColorRef(ResColor("TitleBarColor", Color.FromRgb(11, 18, 32)));
        var text = ColorRef(ResColor("TitleTextColor", Color.FromRgb(157, 170, 194)));
        var border = ColorRef(ResColor("WindowBorderColor", Color.FromRgb(38, 52, 77)));

        DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));      // DWMWA_USE_IMMERSIVE_DARK_MODE
        DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int));   // DWMWA_CAPTION_COLOR
        DwmSetWindowAttribute(hwnd, 36, ref text, sizeof(int));      // DWMWA_TEXT_COLOR
        DwmSetWindowAttribute(hwnd, 34, ref border, sizeof(int));    // DWMWA_BORDER_COLOR
    }

    // ===================================================================== un tema dentro de una ventana

    /// <summary>
    /// En los diálogos de configuración: fuerza otro tema en una parte de la ventana (las pestañas).
    /// Lo que queda por fuera sigue el tema de la aplicación.
    /// </summary>
    public static readonly DependencyProperty ScopeProperty =
        DependencyProperty.RegisterAttached("Scope", typeof(string), typeof(ThemeManager),
            new PropertyMetadata(null, (d, e) =>
            {
                // Setting a string replaces the element's whole Resources with a fresh dictionary
                // holding only that theme, so resources it defined locally are dropped. A null
                // value leaves them as they are.
                if (d is FrameworkElement fe && e.NewValue is string name)
                {
                    fe.Resources = new ResourceDictionary();
                    // This dictionary is not tracked by Apply, so the scoped area keeps its theme
                    // when the application theme changes.
                    fe.Resources.MergedDictionaries.Add(Load(name));
                }
            }));

    public static void SetScope(DependencyObject d, string value) => d.SetValue(ScopeProperty, value);
    public static string GetScope(DependencyObject d) => (string)d.GetValue(ScopeProperty);
}
