using System;
using System.Collections.Generic;

namespace Boo.Ai;

/// <summary>Представление фоновой команды для отображения в UI (✨/Pulse).</summary>
public sealed record BackgroundItem(int Pid, string Name, string CommandLine, DateTime Started,
    IReadOnlyList<int> Ports, string? ProjectRoot = null, bool ByAgent = false);
