namespace Assets.Scripts
{
    public enum currentScene
    {
        MULTIPLAYER, SOLITAIRE
    }

    /// <summary>
    /// Unlike ActionType, this enum has no TAKE member, so TAKE has no counterpart here.
    /// </summary>
    public enum moveType
    {
        DISCARD, BUILD, JOIN, TO_TAKE_AREA
    }
}
