using System;
using System.Collections.Generic;

namespace Boo.Ai;

/// <summary>Un comando en segundo plano, tal como se muestra en la interfaz.</summary>
public sealed record BackgroundItem(int Pid, string Name, string CommandLine, DateTime Started,
    IReadOnlyList<int> Ports, string? ProjectRoot = null, bool ByAgent = false);
