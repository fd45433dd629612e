using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Boo.ViewModels;

/// <summary>
/// Un nivel del combo «Personalización», con lo que cuesta al elegirlo.
/// </summary>
public sealed partial class DetailLevelOption : ObservableObject
{
    /// <summary>
    /// PerTaskTokens multiplies before halving so integer division loses at most half a token. For
    /// example, 130 tokens per explanation and 1–2 per task give 130*3/2 = 195. PerTask rounds that
    /// to the nearest 50, giving "~200". Extra is 100*195/4000 = 4.875, shown as "+5 %". It never
    /// shows less than +1 %.
    /// </summary>
    public DetailLevelOption(Services.DetailLevel level) => Level = level;

    /// <summary>El nivel, con su nombre y su límite de extensión.</summary>
    public Services.DetailLevel Level { get; }

    /// <summary>Marca que resalta la tarjeta del nivel elegido.</summary>
    [ObservableProperty] private bool isSelected;

    /// <summary>Título del ejemplo que se muestra con cada nivel.</summary>
    public string ExampleTitle => Services.ExplanationDetail.ExampleTitle;

    /// <summary>Coste de una explicación si la IA la manda entera.</summary>
    public string PerExplanation => $"~{Level.TokensPerExplanation:N0}";

    /// <summary>Número de explicaciones por tarea: uno, o un rango.</summary>
    public string PerTaskCount => Level.MinPerTask == Level.MaxPerTask
        ? $"{Level.MaxPerTask}"
        : $"{Level.MinPerTask}–{Level.MaxPerTask}";

    /// <summary>Tokens que añade una tarea por término medio.</summary>
    private int PerTaskTokens =>
        Level.TokensPerExplanation * (Level.MinPerTask + Level.MaxPerTask) / 2;

    /// <summary>Coste de una tarea, solo por lo que añade Boo, en cifras redondas.</summary>
    public string PerTask => $"~{(int)Math.Round(PerTaskTokens / 50d) * 50:N0}";

    /// <summary>Extensión de una tarea sencilla de referencia, en tokens.</summary>
    private const int TaskTokens = 4000;

    /// <summary>Porcentaje que suma a una tarea sencilla; se lee más que el número de tokens.</summary>
    public string Extra =>
        $"+{Math.Max(1, (int)Math.Round(100d * PerTaskTokens / TaskTokens))} %";
}
