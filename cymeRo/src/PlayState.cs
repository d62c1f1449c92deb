/// <summary>
/// What the player is doing: stopped, playing forward (Playing), playing backward (Recording), or stopped by an error.
/// </summary>
internal enum PlayState
{
    Stopped,
    Playing,
    Recording,
    Error
}
