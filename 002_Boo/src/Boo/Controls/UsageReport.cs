/*
 * Turns the plain-text output of a usage report into WPF flow-document content. Parse walks the
 * text one line at a time and sorts each line into meter rows, period headers (with the
 * contributor percentages and top lists that follow them), or leftover notes. Build reads that
 * Parsed result and stacks cards in a fixed order: limits, period tiles, contributors, then the
 * unrecognised lines, all inside one StackPanel wrapped in a single BlockUIContainer. The small
 * helpers build cards, labels, bars and dividers whose brushes are resource keys looked up at
 * display time, and switch expressions turn known English labels, periods, tips and reset dates
 * into Spanish.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Boo.Controls;

/// <summary>
/// El bloque de Uso que escribe <c>/usage</c> en sí mismo: medidores de porcentaje y
/// desgloses en columnas. Se pinta como tarjetas, no como una tabla ASCII. Las líneas que
/// no reconoce se muestran como notas al final.
/// </summary>
public static partial class UsageReport
{
    // El nbsp junto a "%" evita que el % quede huérfano al partirse la frase.
    private const string Nbsp = "\u00A0";
    /// <summary>
    /// Used to group thousands in request counts (12345 becomes "12.345") and to lower-case period
    /// names in the top-list caption.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-ES");

    /// <summary>
    /// The ordinal Contains check runs before the regex, and both must pass. The regex is
    /// multiline, so any single line such as "Current session: 12% used" is enough.
    /// </summary>
    public static bool Looks(string text) =>
        text.Contains("% used", StringComparison.Ordinal) && Meter().IsMatch(text);

    // --- parseado: el texto viene "contaminado" (relleno de tabla, arte ASCII) y se ordena ---

    private sealed record MeterRow(string Label, int Percent, string? Reset);

    /// <summary>
    /// Each period is created by a "Last ..." line, and the contributor and Top lines after it
    /// attach to whichever period was seen most recently.
    /// </summary>
    private sealed class Period
    {
        public required string Key;
        public required int Requests;
        public required int Sessions;
        public string? TopSkills;
        public string? TopSubagents;
    }

    /// <summary>
    /// Accumulates everything Parse finds, in the order the lines appeared.
    /// </summary>
    private sealed class Parsed
    {
        public readonly List<MeterRow> Meters = new();
        public readonly List<Period> Periods = new();
        /// <summary>
        /// Each tip appears once, in first-seen order, and its dictionary maps a period key to that
        /// tip's percentage in that period.
        /// </summary>
        public readonly List<(string Tip, Dictionary<string, int> By)> Tips = new();
        public readonly List<string> Unknown = new();
        public bool Subscription;
    }

    /// <summary>
    /// The label is everything before the first colon on the line, and the optional "· resets" tail
    /// runs to the end of the line. For example, "Current week (all models): 40% used · resets Jul
    /// 30, 12pm" gives label "Current week (all models)", pct 40 and reset "Jul 30, 12pm".
    /// </summary>
    [GeneratedRegex(@"^(?<label>[^:\n]+):\s*(?<pct>\d+)%\s*used(?:\s*·\s*resets\s*(?<reset>.+))?$", RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex Meter();

    /// <summary>
    /// "Last 7d · 120 requests · 5 sessions" gives period "7d", req 120 and ses 5. The pattern has
    /// no end anchor, so anything after "sessions" is ignored.
    /// </summary>
    [GeneratedRegex(@"^Last\s+(?<period>\S+)\s*·\s*(?<req>\d+)\s+requests\s*·\s*(?<ses>\d+)\s+sessions")]
    private static partial System.Text.RegularExpressions.Regex PeriodLine();

    /// <summary>
    /// "35% Start fresh ..." gives pct 35, and text is the rest of the line.
    /// </summary>
    [GeneratedRegex(@"^(?<pct>\d+)%\s+(?<text>.+)$")]
    private static partial System.Text.RegularExpressions.Regex Contributor();

    [GeneratedRegex(@"^Top\s+(?<what>skills|subagents):\s*(?<list>.+)$")]
    private static partial System.Text.RegularExpressions.Regex Top();

    /// <summary>
    /// Only the first three letters of the month are captured, so "July" and "Jul" both give "Jul".
    /// Minutes are optional but am or pm is required. The pattern is not anchored, so it can match
    /// anywhere inside the reset text.
    /// </summary>
    [GeneratedRegex(@"(?<mon>[A-Za-z]{3})\w*\s+(?<d>\d{1,2}),\s*(?<h>\d{1,2})(?::(?<mm>\d{2}))?\s*(?<ampm>am|pm)",
        RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex ResetDate();

    /// <summary>Ordena las líneas del texto en medidores, periodos, consejos y notas sueltas.</summary>
    private static Parsed Parse(string text)
    {
        var data = new Parsed();
        Period? current = null;
        // Removing carriage returns first lets CRLF text split cleanly on '\n'.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // The notice only sets a flag, and its own text is never displayed.
            if (line.StartsWith("You are currently using your subscription", StringComparison.Ordinal))
            {
                data.Subscription = true;
                continue;
            }
            // These headings are dropped because the contributors card writes its own heading and
            // caption.
            if (line.StartsWith("What's contributing", StringComparison.Ordinal)
                || line.StartsWith("Approximate", StringComparison.Ordinal))
            {
                continue;
            }

            // Meters are tested first, so any line shaped like "label: N% used" becomes a meter,
            // even one that appears inside a period section.
            if (Meter().Match(line) is { Success: true } m)
            {
                data.Meters.Add(new MeterRow(
                    m.Groups["label"].Value,
                    int.Parse(m.Groups["pct"].Value),
                    m.Groups["reset"].Success ? m.Groups["reset"].Value : null));
                continue;
            }
            if (PeriodLine().Match(line) is { Success: true } p)
            {
                // From here on, contributor and Top lines belong to this period until the next
                // "Last ..." line.
                current = new Period
                {
                    Key = p.Groups["period"].Value,
                    Requests = int.Parse(p.Groups["req"].Value, CultureInfo.InvariantCulture),
                    Sessions = int.Parse(p.Groups["ses"].Value, CultureInfo.InvariantCulture),
                };
                data.Periods.Add(current);
                continue;
            }
            // A contributor line that comes before any period header falls through and becomes an
            // unknown note.
            if (current is not null && Contributor().Match(line) is { Success: true } c)
            {
                var tip = c.Groups["text"].Value;
                // When the tip is absent, FirstOrDefault on a value tuple returns default with a
                // null Tip, and that is why the next line checks Tip for null.
                var entry = data.Tips.FirstOrDefault(t => t.Tip == tip);
                if (entry.Tip is null)
                {
                    entry = (tip, new Dictionary<string, int>());
                    data.Tips.Add(entry);
                }
                // entry is a copy of the tuple, but its By field points to the same dictionary
                // stored in the list, so this write updates the list. For example, tip X at 10%
                // under 24h and 25% under 7d becomes one row with {24h: 10, 7d: 25}.
                entry.By[current.Key] = int.Parse(c.Groups["pct"].Value);
                continue;
            }
            // A later Top line of the same kind in the same period overwrites the earlier list.
            if (current is not null && Top().Match(line) is { Success: true } t)
            {
                if (t.Groups["what"].Value == "skills")
                {
                    current.TopSkills = t.Groups["list"].Value;
                }
                else
                {
                    current.TopSubagents = t.Groups["list"].Value;
                }
                continue;
            }

            // Whatever is left, such as table padding or ASCII art that survives trimming, is kept
            // verbatim as a note.
            data.Unknown.Add(line);
        }
        return data;
    }

    /// <summary>
    /// Devuelve los bloques ya montados: tarjeta de límites, periodos, consumo y, al final,
    /// las líneas que no se reconocieron.
    /// </summary>
    public static IEnumerable<Block> Build(string text, double fontSize)
    {
        // Build is an iterator, so Parse and all control creation run only when the caller
        // enumerates the result, and exactly one block is yielded.
        var data = Parse(text);
        var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };

        if (data.Meters.Count > 0)
        {
            stack.Children.Add(LimitsCard(data, fontSize));
        }

        if (data.Periods.Count > 0)
        {
            stack.Children.Add(PeriodTiles(data.Periods, fontSize));
        }

        // The contributors card also appears when there are no tip rows but some period has a top
        // list.
        if (data.Tips.Count > 0 || data.Periods.Any(x => x.TopSkills is not null || x.TopSubagents is not null))
        {
            stack.Children.Add(ContributorsCard(data, fontSize));
        }

        foreach (var note in data.Unknown)
        {
            stack.Children.Add(Label(note, fontSize * 0.9, "TextDim", wrap: true, margin: new Thickness(2, 6, 0, 0)));
        }

        yield return new BlockUIContainer(stack);
    }

    /// <summary>
    /// The first meter gets the emphasis: a number at 1.7× size, a bold name, a 10 px bar with the
    /// accent brush and no top margin. Every later meter is smaller, uses a 6 px faint bar and is
    /// preceded by a divider.
    /// </summary>
    private static Border LimitsCard(Parsed data, double fs)
    {
        var card = new StackPanel();
        card.Children.Add(Heading("Uso de tu suscripción", fs * 1.08));
        if (data.Subscription)
        {
            card.Children.Add(Label("Funciona con tu suscripción: no se cobra por petición, hay un límite semanal.",
                fs * 0.86, "TextDim", wrap: true, margin: new Thickness(0, 2, 0, 12)));
        }

        var first = true;
        foreach (var m in data.Meters)
        {
            if (!first)
            {
                card.Children.Add(Divider());
            }

            var (name, windowName) = MeterLabel(m.Label);

            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, first ? 0 : 10, 0, 6) };
            // The non-breaking space keeps the number and "%" on one line.
            var pct = Number($"{m.Percent}{Nbsp}%", first ? fs * 1.7 : fs * 1.05);
            pct.VerticalAlignment = VerticalAlignment.Center;
            // The percentage must be added before the text, because with LastChildFill the last
            // child, the text stack, takes the width that remains.
            DockPanel.SetDock(pct, Dock.Right);
            row.Children.Add(pct);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(Label(name, first ? fs : fs * 0.92, "Text", bold: first));
            if (windowName is not null)
            {
                text.Children.Add(Label(windowName, fs * 0.82, "TextDim"));
            }
            row.Children.Add(text);
            card.Children.Add(row);

            card.Children.Add(Bar(m.Percent, first ? 10 : 6, first ? "AccentLine" : "TextFaint"));
            if (m.Reset is not null)
            {
                card.Children.Add(Label(FormatReset(m.Reset), fs * 0.82, "TextDim",
                    margin: new Thickness(0, 6, 0, 0)));
            }
            first = false;
        }
        return Card(card);
    }

    /// <summary>
    /// Each period gets an equal star column. With three periods the tile margins are (0,…,5),
    /// (5,…,5) and (5,…,0), so the gap between tiles is 10 px while the outer edges stay flush.
    /// </summary>
    private static Grid PeriodTiles(List<Period> periods, double fs)
    {
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        for (var i = 0; i < periods.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var p = periods[i];
            var inner = new StackPanel();
            inner.Children.Add(Label(PeriodName(p.Key), fs * 0.84, "TextDim", bold: true));
            var number = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
            var count = new Run(p.Requests.ToString("N0", Es))
            {
                FontSize = fs * 1.5,
                FontWeight = FontWeights.ExtraBold,
            };
            // Tabular numerals give every digit the same width, so counts in neighbouring tiles
            // line up.
            Typography.SetNumeralAlignment(count, FontNumeralAlignment.Tabular);
            number.Inlines.Add(count);
            var unit = new Run("  peticiones") { FontSize = fs * 0.84 };
            unit.SetResourceReference(Run.ForegroundProperty, "TextDim");
            number.Inlines.Add(unit);
            inner.Children.Add(number);
            // Only exactly 1 takes the singular, so 0 shows "0 sesiones".
            inner.Children.Add(Label($"{p.Sessions} {(p.Sessions == 1 ? "sesión" : "sesiones")}",
                fs * 0.84, "TextDim"));
            var tile = Card(inner, new Thickness(14, 12, 14, 12));
            tile.Margin = new Thickness(i == 0 ? 0 : 5, 0, i == periods.Count - 1 ? 0 : 5, 0);
            Grid.SetColumn(tile, i);
            grid.Children.Add(tile);
        }
        return grid;
    }

    /// <summary>
    /// Row 0 holds the period headers. Each tip row has a star-width name column followed by one 58
    /// px column per period, in the order the periods appeared.
    /// </summary>
    private static Border ContributorsCard(Parsed data, double fs)
    {
        var card = new StackPanel();
        card.Children.Add(Heading("Qué consume más", fs * 1.05));
        card.Children.Add(Label("Aproximado, solo con las sesiones de este PC. Los porcentajes se solapan entre sí.",
            fs * 0.82, "TextDim", wrap: true, margin: new Thickness(0, 2, 0, 10)));

        // Columns follow Periods, not the tip dictionaries, so a period with no value for a tip
        // shows a dash.
        var keys = data.Periods.Select(p => p.Key).ToList();
        if (data.Tips.Count > 0)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var _ in keys)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            }
            grid.RowDefinitions.Add(new RowDefinition());
            for (var i = 0; i < keys.Count; i++)
            {
                var head = Label(ShortPeriod(keys[i]), fs * 0.78, "TextDim", bold: true);
                head.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(head, i + 1);
                grid.Children.Add(head);
            }

            var rowsIndex = 1;
            foreach (var (tip, by) in data.Tips)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                // The separator shares the tip's row. Its 6 px top margin, against the 12 px top
                // margin on the text, draws the line above the text.
                var sep = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Margin = new Thickness(0, 6, 0, 0) };
                sep.SetResourceReference(Border.BorderBrushProperty, "Line");
                Grid.SetRow(sep, rowsIndex);
                Grid.SetColumnSpan(sep, keys.Count + 1);
                grid.Children.Add(sep);

                var name = Label(TranslateTip(tip), fs * 0.92, "Text", wrap: true,
                    margin: new Thickness(0, 12, 12, 0));
                Grid.SetRow(name, rowsIndex);
                grid.Children.Add(name);
                for (var i = 0; i < keys.Count; i++)
                {
                    // A missing key shows "—" instead of a percentage.
                    TextBlock cell = Label(
                        by.TryGetValue(keys[i], out var v) ? $"{v}{Nbsp}%" : "—",
                        fs * 0.92, "Text", bold: true, margin: new Thickness(0, 12, 0, 0));
                    cell.HorizontalAlignment = HorizontalAlignment.Right;
                    Grid.SetRow(cell, rowsIndex);
                    Grid.SetColumn(cell, i + 1);
                    grid.Children.Add(cell);
                }
                rowsIndex++;
            }
            card.Children.Add(grid);
        }

        // Only the last period that has a top list is shown. If both 24h and 7d have one, only the
        // 7d list appears.
        var withTop = data.Periods.LastOrDefault(p => p.TopSkills is not null || p.TopSubagents is not null);
        if (withTop is not null)
        {
            card.Children.Add(Divider(14));
            // With the es-ES culture, "Últimos 7 días" becomes "últimos 7 días".
            card.Children.Add(Label("Lo más usado · " + PeriodName(withTop.Key).ToLower(Es), fs * 0.82, "TextDim",
                bold: true, margin: new Thickness(0, 10, 0, 6)));
            if (withTop.TopSkills is not null)
            {
                card.Children.Add(KeyValue("Skills", withTop.TopSkills, fs));
            }
            if (withTop.TopSubagents is not null)
            {
                card.Children.Add(KeyValue("Subagentes", withTop.TopSubagents, fs));
            }
        }
        var border = Card(card);
        border.Margin = new Thickness(0, 10, 0, 0);
        return border;
    }

    /// <summary>
    /// The background is a resource reference, so it follows the current "Panel2" resource rather
    /// than a fixed colour.
    /// </summary>
    private static Border Card(UIElement child, Thickness? padding = null)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = padding ?? new Thickness(16, 14, 16, 14),
            Child = child,
        };
        border.SetResourceReference(Border.BackgroundProperty, "Panel2");
        return border;
    }

    private static TextBlock Heading(string text, double size)
    {
        var heading = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = FontWeights.ExtraBold,
            TextWrapping = TextWrapping.Wrap,
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        return heading;
    }

    private static TextBlock Number(string text, double size)
    {
        var number = new TextBlock
        {
            Text = text, FontSize = size, FontWeight = FontWeights.ExtraBold,
            // Línea compacta: el nbsp lleva mucho de altura y, con el interlineado por defecto,
            // empujaba hacia abajo la franja en que la colocan.
            LineHeight = size * 1.05, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Typography = { NumeralAlignment = FontNumeralAlignment.Tabular },
        };
        number.SetResourceReference(TextBlock.ForegroundProperty, "Text");
        return number;
    }

    /// <summary>
    /// Labels that do not wrap are trimmed with an ellipsis, and wrapping labels are never trimmed.
    /// brush and font are resource keys, not colour or family names.
    /// </summary>
    private static TextBlock Label(string text, double size, string brush, bool bold = false,
        bool wrap = false, Thickness? margin = null, string? font = null)
    {
        var t = new TextBlock
        {
            Text = text, FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            Margin = margin ?? new Thickness(0),
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, brush);
        if (font is not null)
        {
            t.SetResourceReference(TextBlock.FontFamilyProperty, font);
        }
        return t;
    }

    private static Grid KeyValue(string key, string value, double fs)
    {
        var g = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(Label(key, fs * 0.9, "TextDim"));
        var v = Label(System.Text.RegularExpressions.Regex.Replace(value, @"\s*%", Nbsp + "%"),
            fs * 0.9, "Text", wrap: true);
        Grid.SetColumn(v, 1);
        g.Children.Add(v);
        return g;
    }

    private static Border Divider(double top = 12)
    {
        var divider = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, top, 0, 0),
        };
        divider.SetResourceReference(Border.BorderBrushProperty, "Line");
        return divider;
    }

    private static Grid Bar(int pct, double height, string fillBrush)
    {
        // The value is clamped to the range 0 to 100, and at 0 only the track is drawn.
        pct = Math.Clamp(pct, 0, 100);
        var grid = new Grid { Height = height };
        var track = new Border { CornerRadius = new CornerRadius(height / 2) };
        track.SetResourceReference(Border.BackgroundProperty, "LineStrong");
        grid.Children.Add(track);
        if (pct > 0)
        {
            var fill = new Border
            {
                CornerRadius = new CornerRadius(height / 2),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            fill.SetResourceReference(Border.BackgroundProperty, fillBrush);
            // The fill width is set only when the grid gets its layout size, and it has a floor of
            // 2.2× the height so the rounded ends still form a pill. At width 300, 1% with height
            // 10 gives max(22, 3) = 22.
            grid.SizeChanged += (_, e) =>
                fill.Width = Math.Max(height * 2.2, e.NewSize.Width * pct / 100.0);
            grid.Children.Add(fill);
        }
        return grid;
    }

    /// <summary>
    /// The exact "all models" case comes before the prefix rule. "Current week (X)" becomes
    /// ("Límite semanal", "X"), and any other label passes through unchanged with no window text.
    /// </summary>
    private static (string Name, string? Window) MeterLabel(string label) => label switch
    {
        "Current week (all models)" => ("Límite semanal", "todos los modelos"),
        _ when label.StartsWith("Current week (", StringComparison.Ordinal) =>
            ("Límite semanal", label["Current week (".Length..].TrimEnd(')')),
        "Current session" => ("Sesión actual", null),
        _ => (label, null),
    };

    /// <summary>
    /// An unknown key is appended as is, so "90d" gives "Últimos 90d".
    /// </summary>
    private static string PeriodName(string key) => key switch
    {
        "24h" => "Últimas 24 horas",
        "7d" => "Últimos 7 días",
        "30d" => "Últimos 30 días",
        _ => "Últimos " + key,
    };

    private static string ShortPeriod(string key) => key switch
    {
        "24h" => "24 h", "7d" => "7 días", "30d" => "30 días", _ => key,
    };

    /// <summary>"Jul 30, 12pm" → "Se reinicia el 30 jul a las 12:00".</summary>
    private static string FormatReset(string reset)
    {
        // If no date is found, the raw reset text is shown after a Spanish prefix.
        if (ResetDate().Match(reset) is not { Success: true } m)
        {
            return "Se reinicia: " + reset;
        }
        string[] months = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];
        string[] spanish = ["ene", "feb", "mar", "abr", "may", "jun", "jul", "ago", "sep", "oct", "nov", "dic"];
        var mi = Array.IndexOf(months, m.Groups["mon"].Value.ToLowerInvariant());
        var hour = int.Parse(m.Groups["h"].Value);
        // The hour is converted from 12-hour to 24-hour time: "3pm" becomes 15, "12pm" stays 12
        // and "12am" becomes 0.
        if (m.Groups["ampm"].Value.Equals("pm", StringComparison.OrdinalIgnoreCase) && hour < 12) hour += 12;
        if (m.Groups["ampm"].Value.Equals("am", StringComparison.OrdinalIgnoreCase) && hour == 12) hour = 0;
        var min = m.Groups["mm"].Success ? m.Groups["mm"].Value : "00";
        // The hour is padded to two digits and minutes default to "00", so "Jul 30, 9am" becomes
        // "Se reinicia el 30 jul a las 09:00". A month outside the table is kept as captured.
        return $"Se reinicia el {m.Groups["d"].Value} {(mi >= 0 ? spanish[mi] : m.Groups["mon"].Value)} a las {hour:00}:{min}";
    }

    /// <summary>
    /// For the model tip, the text between the first pair of double quotes is kept, and the
    /// StartsWith check guarantees that a quote exists. Tips that do not match stay in English.
    /// </summary>
    private static string TranslateTip(string tip) => tip switch
    {
        "Start fresh when you switch tasks · run /clear" => "Empieza un chat nuevo al cambiar de tarea",
        var t when t.StartsWith("Check which model \"", StringComparison.Ordinal) =>
            "Revisa qué modelo usan los subagentes «" + t.Split('"')[1] + "»",
        "Review sessions active over many hours · whole sessions with requests in 8 or more separate hours"
            => "Sesiones abiertas muchas horas seguidas",
        _ => tip,
    };
}
