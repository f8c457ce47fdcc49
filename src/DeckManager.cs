using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The solitaire deck: the shuffled ids of the number cards and of the wild cards whose category
/// the menus saved as on.
/// </summary>
public class DeckManager : MonoBehaviour
{
    public PlayerManager playerManagerScript;
    public List<int> deck = new List<int>();

    void Awake()
    {
        // In multiplayer the server holds the deck
        if (SceneController.GetLoadedScene().Contains("Multiplayer"))
            return;

        foreach (GameObject cardPrefab in playerManagerScript.cardPrefabs)
        {
            string category = GetCategory(cardPrefab);
            if (category == null || DataHandler.GetData(category))
            {
                deck.Add(cardPrefab.GetComponent<CardController>().card.cardID);
            }
        }

        for (int i = deck.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
    }

    /// <summary>
    /// The saved setting a wild card depends on; null for cards that are always in the deck.
    /// </summary>
    private string GetCategory(GameObject cardPrefab)
    {
        Card card = cardPrefab.GetComponent<CardController>().card;
        if (!card.color.Contains("WILD") || card.operation == "+")
            return null;
        if (cardPrefab.name.Contains("--"))
            return cardPrefab.name.StartsWith("1--") ? "simpleFraction" : "complexFraction";
        switch (card.operation)
        {
            case "-": return "subtraction";
            case "^": return "indices";
            default: return "multiplicationAndDivision";
        }
    }

    public List<int> Draw(int numberOfCards)
    {
        List<int> drawn = deck.GetRange(0, Mathf.Min(numberOfCards, deck.Count));
        deck.RemoveRange(0, drawn.Count);
        return drawn;
    }
}
