using UnityEngine;

/// <summary>
/// The solitaire score: cards taken, or the values of the number cards taken.
/// </summary>
public class ScoreManager : MonoBehaviour
{
    public GameManager gameManagerScript;
    public Transform takeArea;

    public bool isForPoints;
    public int totalPoints;
    public int totalCardsInWinPile;

    void Start()
    {
        isForPoints = DataHandler.GetData("isForPoints");
    }

    /// <summary>
    /// Called before the take area's cards move to the win stack.
    /// </summary>
    public void CalculateScore()
    {
        foreach (Transform item in takeArea)
        {
            CardController singleCard = item.GetComponent<CardController>();
            if (singleCard != null)
            {
                AddCard(singleCard.card);
                continue;
            }
            foreach (Transform card in item)
            {
                AddCard(card.GetComponent<CardController>().card);
            }
        }
        gameManagerScript.UpdatePlayerScore("player", isForPoints ? totalPoints : totalCardsInWinPile);
    }

    private void AddCard(Card card)
    {
        totalCardsInWinPile++;
        if (card.operation == "")
            totalPoints += (int)card.value;
    }
}
