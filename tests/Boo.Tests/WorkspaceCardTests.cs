/*
 * Tests three workspace models. TurnSummary covers the context meter, the duration text and a JSON
 * round trip. ActivityGroup folds activity lines into a counted summary, including a changed-files
 * block. QuestionCard turns an AskUserQuestion permission request into questions whose answers
 * resolve the request once.
 */
using System.Text.Json;
using Boo.Ai;
using Boo.Workspace;

namespace Boo.Tests;

public sealed class TurnSummaryTests
{
    /// <summary>
    /// Only seconds, context and window vary here; a window of 0 means none was given.
    /// </summary>
    static TurnSummary Summary(long context, long window = 0, int seconds = 0) =>
        new("Claude Code", "Opus", seconds, context, 10, 5, 3, 1, 2, false, window);

    [Fact]
    public void TheContextMeterAssumesAWindowUnlessToldAndWarnsAt70And90Percent()
    {
        // With no window, 100,000 tokens assumes 200,000 and just over 200,000 assumes 1,000,000.
        Assert.Equal(200_000, Summary(100_000).ContextMax);
        Assert.Equal(1_000_000, Summary(200_001).ContextMax);
        Assert.Equal(400_000, Summary(100_000, window: 400_000).ContextMax);

        // Against 200,000: below 140,000 (70%) is ok, from 140,000 high, and from 180,000 (90%)
        // full.
        Assert.Equal(["ok", "high", "high", "full"],
            new[] { 139_999L, 140_000, 179_999, 180_000 }.Select(c => Summary(c).ContextLevel));
        // 500,000 of a 400,000 window is capped at 100 percent.
        Assert.Equal(100, Summary(500_000, window: 400_000).ContextPercent);
    }

    [Fact]
    public void TheDurationGoesToMinutesFromSixtySeconds()
    {
        // Under 60 seconds only seconds show; 125 s becomes 2 min 5 s.
        Assert.Equal("59 s", Summary(0, seconds: 59).DurationText);
        Assert.Equal("2 min 5 s", Summary(0, seconds: 125).DurationText);
    }

    [Fact]
    public void ItSurvivesAJsonRoundTripAndBadJsonGivesNull()
    {
        // Stopped is set with a with expression, so the round trip covers that flag too.
        var summary = Summary(524_000, window: 1_000_000, seconds: 42) with { Stopped = true };

        Assert.Equal(summary, TurnSummary.FromJson(summary.ToJson()));
        Assert.Null(TurnSummary.FromJson("{ no es json"));
    }
}

public sealed class ActivityGroupTests
{
    [Fact]
    public void TheSummaryCountsEachKindOfActionAndTheFailures()
    {
        // The constructor's line is the first item, and Add appends the rest.
        var group = new ActivityGroup("Leyó a.cs");
        foreach (var item in new[] { "Leyó b.cs", "Editó c.cs", "Escribió d.cs", "Ejecutó: dotnet test", "  ↳ falló: 2 pruebas",
                     "Buscó «Foo»", "Buscó en la web «xunit»", "Actualizó su lista de tareas" })
            group.Add(item);

        // Two reads, one search, edits and writes counted together as 2, one command, one web
        // query, the task-list update as one more action, and the indented falló line as one
        // failure.
        Assert.Equal("Leyó 2 archivos · 1 búsqueda · editó 2 archivos · ejecutó 1 comando · 1 consulta web · 1 acción más · 1 falló",
            group.Summary);
        Assert.True(group.HasFailures);
        // A group of one item shows that line unchanged.
        Assert.Equal("Leyó a.cs", new ActivityGroup("Leyó a.cs").Summary);
    }

    [Fact]
    public void AChangedFilesBlockHasOneRowPerFileAndKeepsItsText()
    {
        // Commas also occur inside (+3, −1) and inside docs/b, c.md, yet only the one after a
        // closing parenthesis separates files.
        var text = ActivityGroup.ChangedFilesPrefix + "src/a.cs (+3, −1), docs/b, c.md (nuevo)";
        var group = ActivityGroup.FromChangedFiles(text);

        Assert.Equal(["src/a.cs (+3, −1)", "docs/b, c.md (nuevo)"], group.Items);
        Assert.Equal("2 archivos cambiados", group.Summary);
        // SavedInfo keeps the original text, prefix included.
        Assert.Equal(text, group.SavedInfo);

        var one = ActivityGroup.FromChangedFiles(ActivityGroup.ChangedFilesPrefix + "a.cs (+1)");
        // With one file the summary names it.
        Assert.Equal("1 archivo cambiado: a.cs (+1)", one.Summary);
    }
}

public sealed class QuestionCardTests
{
    /// <summary>
    /// A single-choice question with header BD and a multiSelect one without a header.
    /// </summary>
    static QuestionCard Card() => new(new PermissionRequest
    {
        ToolName = "AskUserQuestion",
        Title = "Claude te pregunta",
        Input = JsonDocument.Parse("""
            {"questions": [
              {"question": "¿Qué base de datos?", "header": "BD", "options": [{"label": "Postgres"}, {"label": "SQLite"}]},
              {"question": "¿Qué más?", "multiSelect": true, "options": [{"label": "Docker"}, {"label": "CI"}]}
            ]}
            """).RootElement,
    });

    [Fact]
    public void SubmitSendsTheAnswersAndAllowsOnlyOnce()
    {
        var card = Card();
        var (db, extras) = (card.Questions[0], card.Questions[1]);
        // The title counts the questions.
        Assert.Equal("Claude te hace 2 preguntas", card.Title);

        // On the single-choice question the second pick replaces the first; submit stays off while
        // the other question has no answer.
        db.ChooseCommand.Execute(db.Options[0]);
        db.ChooseCommand.Execute(db.Options[1]);
        Assert.Equal("SQLite", db.Answer);
        Assert.False(card.SubmitCommand.CanExecute(null));

        // On multiSelect both picks stay, and the typed text is added after them.
        extras.ChooseCommand.Execute(extras.Options[0]);
        extras.ChooseCommand.Execute(extras.Options[1]);
        extras.OtherText = "Helm";
        db.OtherText = "MySQL";                          // con selección única, lo escrito sustituye a lo marcado
        Assert.True(card.SubmitCommand.CanExecute(null));
        card.SubmitCommand.Execute(null);

        // Answers are keyed by question text; multiSelect choices are joined with a comma and a
        // space.
        Assert.Equal(new Dictionary<string, string> { ["¿Qué base de datos?"] = "MySQL", ["¿Qué más?"] = "Docker, CI, Helm" },
            card.Request.Answers);
        Assert.Equal(PermissionDecision.Allow, card.Request.Decision.Task.Result);
        // Each answer is labelled by its header, or Pregunta when there is none.
        Assert.Equal("BD: MySQL\nPregunta: Docker, CI, Helm", card.Result);
        Assert.False(card.IsPending);

        // Once answered, a later Resolve changes neither the result nor the command.
        card.Resolve(PermissionDecision.Deny, "otra vez");
        Assert.Equal("BD: MySQL\nPregunta: Docker, CI, Helm", card.Result);
        Assert.False(card.SubmitCommand.CanExecute(null));
    }

    [Fact]
    public void SkipDeniesWithoutAnswers()
    {
        var card = Card();
        card.SkipCommand.Execute(null);

        // Skipping denies, leaves Answers null and marks the card as unanswered.
        Assert.Equal(PermissionDecision.Deny, card.Request.Decision.Task.Result);
        Assert.Null(card.Request.Answers);
        Assert.Equal("Sin contestar", card.Result);
    }
}
