/*
 * Five kinds of game action, like moveType's four but with a separate TAKE value.
 */
using Assets.Scripts;

public enum ActionType
{
    DISCARD, BUILD, JOIN, ADDTOTAKEAREA, TAKE
}
