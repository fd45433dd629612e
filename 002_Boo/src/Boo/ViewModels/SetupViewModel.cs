using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using Boo.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Boo.ViewModels;

/// <summary>
/// "Conectar proyecto": el usuario elige una carpeta y Boo deja el proyecto listo para una
/// IA, con una ventana en lugar de obligar a abrir una terminal.
/// </summary>
public static class ProjectConnectFlow
{
    public static void Run(SettingsStore settings)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Elige la carpeta raíz del proyecto que quieres conectar a Boo"
        };
        // Cancelling, or a null result, stops without touching anything.
        if (dialog.ShowDialog() != true) return;

        var root = dialog.FolderName;
        var confirm = System.Windows.MessageBox.Show(
            $"Se van a crear o actualizar en:\n{root}\n\n" +
            "  • CLAUDE.md, AGENTS.md y GEMINI.md  (instrucciones y normas para la IA)\n" +
            "  • .mcp.json  (registro del servidor MCP para Claude Code)\n" +
            "  • .claude/settings.local.json  (aprobar el servidor)\n" +
            "  • .gemini/settings.json  (servidor MCP para Gemini CLI)\n\n" +
            "Si ya existen, solo se añade/actualiza el bloque de Boo. ¿Continuar?",
            "Conectar proyecto", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        try
        {
            // Returns the list of files created or updated. Any failure ends in the error box
            // below rather than leaving the command.
            var done = ProjectConnector.Connect(root, settings.Current);
            System.Windows.MessageBox.Show(
                $"Proyecto conectado:\n\n  • {string.Join("\n  • ", done)}\n\n" +
                "Abre Claude Code (o tu IA) en esa carpeta y empieza a trabajar: leerá " +
                "CLAUDE.md/AGENTS.md y te irá explicando aquí sus decisiones.\n\n" +
                "Para Codex o Cursor mira la pestaña \"Conectar la IA\" del Setup.",
                "Conectar proyecto", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                $"No se pudo conectar el proyecto:\n{ex.Message}",
                "Conectar proyecto", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

/// <summary>
/// Configuración y ayuda. Los comandos de conexión se generan SIEMPRE con el puerto del
/// textbox (no con el guardado), para que lo que se copia funcione aunque aún no se haya
/// pulsado Guardar.
/// </summary>
public sealed partial class SetupViewModel : ObservableObject
{
    private readonly SettingsStore _settings;
    /// <summary>
    /// The port the running server was started with. It is the fallback for an invalid textbox
    /// value and the reference Save compares against. It is never updated, so after a port change
    /// every later save asks for a restart.
    /// </summary>
    private readonly int _originalPort;

    public SetupViewModel(SettingsStore settings, ExplanationStore? store = null)
    {
        _settings = settings;
        Levels = ExplanationDetail.Levels
            .Select(l => new DetailLevelOption(l))
            .ToList();
        // Levels must already be filled here: setting Detail runs OnDetailChanged, which walks
        // Levels and would throw on null.
        Detail = ExplanationDetail.For(settings.Current.Detail).Key;
        RealUsage = DescribeRealUsage(store);
        _originalPort = settings.Current.Port;
        Port = settings.Current.Port.ToString();
        WhatToExplain = settings.Current.WhatToExplain;
        Rules = settings.Current.Rules;
        StatusMessage = "";
    }

    /// <summary>
    /// Every generated command follows the textbox, so changing the port must refresh all of them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(McpUrl), nameof(ClaudeCodeCommand), nameof(CodexToml),
        nameof(CursorJson), nameof(CurlExample), nameof(Preview))]
    private string port;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))]
    private string whatToExplain;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview))]
    private string rules;

    [ObservableProperty]
    private string statusMessage;

    /// <summary>Niveles de detalles del combo «Personalización».</summary>
    public IReadOnlyList<DetailLevelOption> Levels { get; }

    /// <summary>Clave del nivel elegido, y tarjeta resaltada. Al cambiar se marca la
    /// tarjeta del nivel correspondiente.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Preview), nameof(FixedCost))]
    private string detail;

    [RelayCommand]
    private void SelectLevel(DetailLevelOption? option)
    {
        if (option == null) return;
        Detail = option.Level.Key;
        StatusMessage = $"Nivel «{option.Level.Name}» elegido. Pulsa Guardar para aplicarlo.";
    }

    /// <summary>Coste que acompaña a lo que escriben las explicaciones: las instrucciones y
    /// la descripción de las herramientas en cada mensaje.</summary>
    public string FixedCost =>
        $"Además, en cada mensaje la IA recibe las instrucciones de Boo " +
        $"(~{ToTokens(Preview.Length / 3.5):N0} tokens) y la descripción de sus herramientas " +
        "(~800). Van en la caché de la IA: después del " +
        "primer mensaje cuestan una décima parte, casi nada. Son iguales en los tres niveles.";

    /// <summary>Qué gastan de verdad tus explicaciones guardadas, en palabras y no en cifras
    /// de tooltip. Null si aún no hay ninguna.</summary>
    public string? RealUsage { get; }

    private static string? DescribeRealUsage(ExplanationStore? store)
    {
        var items = store?.Items.ToList();
        if (items == null || items.Count == 0) return null;

        // Estimates tokens as characters / 3.5 plus 40 per explanation. For example, 700
        // characters average 200 + 40 = 240 tokens.
        var avg = items.Average(CharsOf) / 3.5 + 40;
        // Levels is assumed non-empty; MinBy returns null only for an empty sequence. On a tie the
        // first level wins.
        var closest = ExplanationDetail.Levels.MinBy(l => Math.Abs(l.TokensPerExplanation - avg))!;
        return $"Tus {items.Count} explicaciones guardadas gastaron ~{ToTokens(avg):N0} tokens de " +
               $"media cada una: se parecen al nivel «{closest.Name}».";

        static double CharsOf(Models.Explanation e) =>
            Len(e.Title) + Len(e.Context) + Len(e.Decision) + Len(e.Reasoning) +
            Len(e.Alternatives) + Len(e.Tradeoffs) + Len(e.CodeSnippet) +
            (e.Files?.Sum(f => f.Length) ?? 0);

        static int Len(string? t) => t?.Length ?? 0;
    }

    /// <summary>
    /// Rounds to the nearest 10 with banker's rounding: 243.7 → 240, and 245 → 240.
    /// </summary>
    private static int ToTokens(double tokens) => (int)Math.Round(tokens / 10) * 10;

    [ObservableProperty]
    private bool statusIsError;

    /// <summary>
    /// Any new message clears the error flag, so callers must set StatusIsError after
    /// StatusMessage, never before.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => StatusIsError = false;

    // ------------------------------------------------- detalle de las explicaciones ---

    partial void OnDetailChanged(string value)
    {
        // Only cards whose key equals the chosen one stay highlighted. An unknown key leaves none
        // highlighted.
        foreach (var level in Levels)
            level.IsSelected = level.Level.Key == value;
    }

    // ------------------------------------------------------------ comandos generados ---

    private int PortNumber =>
        int.TryParse(Port, out var p) && p > 0 && p < 65536 ? p : _originalPort;

    public string McpUrl => AgentInstructions.McpUrl(PortNumber);
    public string ClaudeCodeCommand => AgentInstructions.ClaudeCodeCommand(PortNumber);
    public string CodexToml => AgentInstructions.CodexToml(PortNumber);
    public string CursorJson => AgentInstructions.CursorJson(PortNumber);
    public string CurlExample => AgentInstructions.CurlExample(PortNumber);

    /// <summary>Vista previa de las instrucciones para el agente, con el texto del textbox.</summary>
    public string Preview => AgentInstructions.ForProject(null, Build());

    private AppSettings Build()
    {
        // Works on a copy so the preview and unsaved edits never change the stored settings.
        var s = _settings.Current.Copy();
        s.Port = PortNumber;
        s.WhatToExplain = WhatToExplain;
        s.Rules = Rules;
        s.Detail = Detail;
        return s;
    }

    [RelayCommand]
    private void Save()
    {
        _settings.Save(Build());
        // A new port only takes effect after a restart, so connected projects are not rewritten
        // now.
        if (PortNumber != _originalPort)
        {
            StatusMessage = "Guardado. Reinicia Boo para que use el nuevo puerto.";
            return;
        }

        // El puerto no ha cambiado: lo que ya está conectado sigue bien con él. Solo hay
        // que reescribir las normas (el CLAUDE.md/AGENTS.md de cada proyecto conectado).
        var refreshed = ProjectConnector.RefreshKnownProjects(_settings.Current);
        // Separate texts so the count reads correctly for none, one or several projects.
        StatusMessage = refreshed switch
        {
            0 => "Guardado. Las IAs leen las normas nuevas al empezar la próxima tarea.",
            1 => "Guardado. Actualizado el CLAUDE.md/AGENTS.md de 1 proyecto conectado.",
            _ => $"Guardado. Actualizado el CLAUDE.md/AGENTS.md de {refreshed} proyectos conectados.",
        };
    }

    [RelayCommand]
    private void RestoreDefaults()
    {
        if (MessageBox.Show("¿Restaurar el texto por defecto de \"Qué explicar\" y \"Normas\"?",
            "Boo", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        // A fresh AppSettings supplies the default texts. Only these two fields change and nothing
        // is saved.
        var defaults = new AppSettings();
        WhatToExplain = defaults.WhatToExplain;
        Rules = defaults.Rules;
        StatusMessage = "Restaurado (sin guardar todavía).";
    }

    /// <summary>Guarda y lanza la conexión de un proyecto: carpeta, archivos y aviso.</summary>
    [RelayCommand]
    private void ConnectProject()
    {
        // Saves first so the project files are written with what is on screen, not the last saved
        // values.
        Save();
        ProjectConnectFlow.Run(_settings);
    }

    /// <summary>Guarda el fichero para la IA y lo señala en el Explorador.</summary>
    [RelayCommand]
    private void ExportGuide()
    {
        // The exporter reads _settings.Current, so it must hold the current textbox values. Unlike
        // Save, this does not refresh connected projects.
        _settings.Save(Build());
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar el fichero para la IA",
            FileName = "CONECTAR-BOO.html",
            Filter = "Página HTML (*.html)|*.html",
            DefaultExt = ".html",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            AiGuideExporter.Export(_settings.Current, dialog.FileName);
            StatusMessage = $"Fichero guardado: {dialog.FileName}";
            // /select opens Explorer with the file highlighted. The returned handle may be null
            // and is only disposed, never awaited.
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"/select,\"{dialog.FileName}\""))?.Dispose();
        }
        catch (Exception ex)
        {
            StatusMessage = $"No se pudo guardar el fichero: {ex.Message}";
            StatusIsError = true;
        }
    }

    [RelayCommand]
    private void Copy(string? text)
    {
        // Empty or null text does nothing and leaves the status untouched.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Can fail while another process holds the clipboard. The error goes to the status
            // line instead of escaping the command.
            Clipboard.SetText(text);
            StatusMessage = "Copiado al portapapeles.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"No se pudo copiar: {ex.Message}";
            StatusIsError = true;
        }
    }
}
