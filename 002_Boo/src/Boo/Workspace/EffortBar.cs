namespace Boo.Workspace;

/// <summary>Una barrita del selector de esfuerzo: su altura en píxeles y si queda iluminada.</summary>
public sealed record EffortBar(double Height, bool On);
