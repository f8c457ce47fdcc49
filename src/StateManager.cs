/*
 * Records each solitaire move in a list and undoes the newest one by removing it and passing its
 * saved indices, parent and stacks to the GameManager undo method for its type. Moves come back in
 * last-in, first-out order. A move whose type matches no case is still removed, but nothing is
 * undone. The two helpers snapshot a stack's Stack fields and card IDs so a move can carry them.
 */
using System.Collections.Generic;
using Assets.Scripts;
using UnityEngine;

/// <summary>
/// Keeps the solitaire moves of the turn so the last one can be undone through GameManager.
/// </summary>
public class StateManager : MonoBehaviour
{
    public GameManager gameManagerScript;
    private List<Move> moves = new List<Move>();

    public void SaveMove(Move move)
    {
        moves.Add(move);
    }

    public moveType GetLastMoveType()
    {
        // With no saved move, Count - 1 is -1 and the indexer throws, so this must only be called
        // after at least one SaveMove.
        return moves[moves.Count - 1].moveType;
    }

    public void UndoMove()
    {
        if (moves.Count == 0)
            return;

        Move move = moves[moves.Count - 1];
        // The move is removed before dispatch, so a second UndoMove reaches the move before it
        // rather than repeating this one.
        moves.RemoveAt(moves.Count - 1);

        switch (move.moveType)
        {
            case moveType.DISCARD:
                gameManagerScript.UndoDiscard(new UndoDiscardMessage { cardID = move.cardID, previousIndex = move.previousIndex, currentIndex = move.currentIndex });
                break;
            case moveType.BUILD:
                gameManagerScript.UndoBuild(new UndoBuildMessage { cardID = move.cardID, previousIndex = move.previousIndex, currentIndex = move.currentIndex, otherStack = move.otherStack });
                break;
            case moveType.JOIN:
                gameManagerScript.UndoJoin(new UndoJoinMessage { previousIndex = move.previousIndex, previousIndexOther = move.previousIndexOther, currentIndex = move.currentIndex, selectedStack = move.selectedStack, otherStack = move.otherStack });
                break;
            case moveType.TO_TAKE_AREA:
                gameManagerScript.UndoAddToTakeArea(new UndoAddToTakeAreaMessage { previousParent = move.previousParent, previousIndex = move.previousIndex, currentIndex = move.currentIndex });
                break;
        }
    }

    /// <summary>
    /// Copies the six scalar Stack fields but none of its card lists, so a caller needing the cards
    /// takes them separately with GetIDs.
    /// </summary>
    public StackState CreateStackState(GameObject stack)
    {
        Stack stackScript = stack.GetComponent<Stack>();
        return new StackState
        {
            value = stackScript.value,
            operation = stackScript.operation,
            startingValue = stackScript.startingValue,
            startingOperation = stackScript.startingOperation,
            hasChangedThisTurn = stackScript.hasChangedThisTurn,
            hasNewCards = stackScript.hasNewCards
        };
    }

    /// <summary>
    /// Returns the IDs of the stack's direct children in hierarchy order.
    /// </summary>
    public int[] GetIDs(GameObject stack)
    {
        return Stack.GetCardIDs(stack.transform).ToArray();
    }
}
