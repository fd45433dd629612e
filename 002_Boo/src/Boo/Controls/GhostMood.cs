namespace Boo.Controls;

/// <summary>
/// What the little white ghost acts like. One word, three consumers: the three-state
/// machine that drives it, the JS that follows mood changes over the bridge, and the
/// right-click menu — which names the states it does not infer ("Pensando…"), so one
/// word in one place is what keeps all three from having to agree by hand.
/// </summary>
public enum GhostMood
{
    /// <summary>
    /// Renaming a member changes the word all three consumers receive.
    /// </summary>
    Idle,
    Listening,
    Excited,
    Thinking,
    Sleeping,
    Empty,
}
