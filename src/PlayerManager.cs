using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Deals the hands: from the deck in solitaire, from the server's initial state in multiplayer.
/// </summary>
public class PlayerManager : MonoBehaviour
{
    public DeckManager deckManagerScript;
    public Transform playerHand;
    public Transform opponentHand;

    public GameObject[] cardPrefabs;
    public GameObject blankCardPrefab;
    public int handSize = 5;

    public bool isMyTurn = true;
    public List<GameObject> discardedWildCards = new List<GameObject>();

    void Start()
    {
        if (SceneController.GetLoadedScene().Contains("Multiplayer"))
        {
            // A resumed game is dealt by its resume message instead
            if (!ServerCommunication.resumingDisconnection)
                DealInitialState();
        }
        else
        {
            isMyTurn = true;
            NewSolitaireTurn();
        }
    }

    /// <summary>
    /// Deals the server's initial state once: when the table starts, or when the state arrives later.
    /// </summary>
    public void DealInitialState()
    {
        InitialState state = ServerCommunication.initialState;
        if (state == null)
            return;
        ServerCommunication.initialState = null;
        DrawCards(state.playerCards);
        DealCardsToOpponent(state.opponentCards);
        isMyTurn = state.isMyTurn;
    }

    public GameObject GetCard(int cardID)
    {
        foreach (GameObject cardPrefab in cardPrefabs)
        {
            if (cardPrefab.GetComponent<CardController>().card.cardID == cardID)
                return cardPrefab;
        }
        return null;
    }

    public void DrawCards(int[] cardIDs)
    {
        foreach (int cardID in cardIDs)
        {
            GameObject newCard = Instantiate(GetCard(cardID), playerHand);
            newCard.GetComponent<CardController>().ParentCard();
        }
    }

    public void DealCardsToOpponent(int numberOfCards)
    {
        for (int i = 0; i < numberOfCards; i++)
        {
            GameObject newCard = Instantiate(blankCardPrefab, opponentHand);
            newCard.GetComponent<CardController>().ParentCard();
        }
    }

    /// <summary>
    /// Forgets the wild cards discarded this turn; called when a turn ends or is resynced.
    /// </summary>
    public void ResetDiscardedWildCards()
    {
        discardedWildCards.Clear();
    }

    public void NewSolitaireTurn()
    {
        int missingCards = handSize - playerHand.childCount;
        if (missingCards > 0)
            DrawCards(deckManagerScript.Draw(missingCards).ToArray());
    }
}
