namespace Boo.Services;

/// <summary>Un nivel de detalle de las explicaciones: cuánto escribe la IA y cuántas manda por tarea.</summary>
public sealed record DetailLevel(
    string Key, string Name, int TokensPerExplanation, int MinPerTask, int MaxPerTask, string Rules);

/// <summary>Los niveles de detalle entre los que elige el usuario en el Setup.</summary>
public static class ExplanationDetail
{
    public const string DefaultKey = "normal";

    /// <summary>El título del ejemplo que acompaña a cada nivel.</summary>
    public const string ExampleTitle = "Uso IDbContextFactory en vez de inyectar el DbContext";

    public static readonly IReadOnlyList<DetailLevel> Levels =
    [
        new("breve", "Breve", 150, 1, 2,
            "Nivel de detalle: BREVE. Explica solo las 1 o 2 decisiones más importantes de cada tarea.\n" +
            "Cada campo en una o dos frases. Sin fragmento de código salvo que sin él no se entienda."),
        new("normal", "Normal", 350, 2, 4,
            "Nivel de detalle: NORMAL. Explica entre 2 y 4 decisiones por tarea, las que un compañero querría entender.\n" +
            "Contexto, decisión y razonamiento en un párrafo corto cada uno; alternativas y consecuencias en una frase; el código clave si ayuda."),
        new("detallado", "Detallado", 700, 3, 6,
            "Nivel de detalle: DETALLADO. Explica entre 3 y 6 decisiones por tarea, también las de código no trivial.\n" +
            "Razonamiento completo, cada alternativa con por qué se descartó, las consecuencias y el fragmento de código clave."),
    ];

    /// <summary>El nivel con esa clave; el de por defecto si no hay o no existe.</summary>
    public static DetailLevel For(string? key) =>
        Levels.FirstOrDefault(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? Levels.First(l => l.Key == DefaultKey);
}
