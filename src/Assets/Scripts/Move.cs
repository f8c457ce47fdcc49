namespace Assets.Scripts
{
    /// <summary>
    /// One solitaire move, kept by StateManager so it can be undone; it carries the fields of the
    /// matching undo message.
    /// </summary>
    public class Move
    {
        public moveType moveType;
        public int cardID;
        public int previousIndex;
        public int previousIndexOther;
        public int currentIndex;
        public string previousParent;
        public StackState selectedStack;
        public StackState otherStack;
    }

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
