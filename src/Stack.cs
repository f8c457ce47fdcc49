using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A pile of cards in the centre with its running value and the operation it waits on.
/// </summary>
public class Stack : MonoBehaviour
{
    public float value;
    public string operation = "";
    public float startingValue;
    public string startingOperation = "";
    public bool hasChangedThisTurn;
    public bool hasNewCards;

    public List<int> newCards = new List<int>();
    public List<int> stackedCards = new List<int>();
    // One entry per original stack, shown side by side in the expanded view
    public List<List<int>> cardsToExpand = new List<List<int>>();

    void Start()
    {
        // A stack made by a discard holds only its card: it takes value and operation from it.
        // Stacks rebuilt from a state already carry theirs.
        if (cardsToExpand.Count > 0 || transform.childCount == 0)
            return;

        if (transform.childCount == 1)
        {
            Card firstCard = transform.GetChild(0).GetComponent<CardController>().card;
            value = startingValue = firstCard.value;
            operation = startingOperation = firstCard.operation;
        }
        cardsToExpand.Add(GetCardIDs(transform));
    }

    /// <summary>
    /// Plays a card (build) or another stack (join) onto this stack.
    /// </summary>
    public void CalculateStackValue(GameObject played)
    {
        float playedValue;
        string playedOperation;
        Stack playedStack = played.GetComponent<Stack>();

        if (playedStack != null)
        {
            playedValue = playedStack.value;
            playedOperation = playedStack.operation;
            cardsToExpand.Add(GetCardIDs(played.transform));
        }
        else
        {
            Card card = played.GetComponent<CardController>().card;
            playedValue = card.value;
            playedOperation = card.operation;
            cardsToExpand.Add(new List<int> { card.cardID });
            stackedCards.Add(card.cardID);
            newCards.Add(card.cardID);
        }
        hasNewCards = true;

        if (playedOperation == "")
        {
            value = operation == "" ? value + playedValue : Apply(operation, value, playedValue);
            operation = "";
        }
        else if (playedValue == 0)
        {
            // A bare operator waits for the next number
            operation = playedOperation;
        }
        else
        {
            value = Apply(playedOperation, value, playedValue);
        }
    }

    private float Apply(string op, float left, float right)
    {
        switch (op)
        {
            case "+": return left + right;
            case "-": return left - right;
            case "x": return left * right;
            case "÷": return left / right;
            case "^": return (float)System.Math.Pow(left, right);
        }
        return left;
    }

    public static List<int> GetCardIDs(Transform stack)
    {
        List<int> ids = new List<int>();
        foreach (Transform card in stack)
        {
            ids.Add(card.GetComponent<CardController>().card.cardID);
        }
        return ids;
    }
}
