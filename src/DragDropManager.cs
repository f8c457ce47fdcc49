using UnityEngine;

/// <summary>
/// Picks up a hand card or a centre stack and, when it is let go, decides from the collision flags
/// of ActionManager whether it is acted on a stack, added to the take area or discarded.
/// </summary>
public class DragDropManager : MonoBehaviour
{
    public ActionManager actionManagerScript;
    public GameManager gameManagerScript;
    public PlayerManager playerManagerScript;

    public GameObject selectedCard;
    public bool hasPlayedNumberCard = false;
    public bool isExpandingStack = false;

    public bool PickUp(GameObject card)
    {
        // Input is blocked while a popup, the pause menu or an expanded stack is up
        if (!playerManagerScript.isMyTurn || gameManagerScript.IsPopupOpen() || gameManagerScript.isPaused || isExpandingStack)
        {
            Debug.Log("Can't move cards now");
            return false;
        }
        selectedCard = card;
        CardController cardController = card.GetComponent<CardController>();
        if (cardController != null)
            cardController.isDragging = true;
        return true;
    }

    public void Drop()
    {
        if (selectedCard == null)
            return;

        CardController cardController = selectedCard.GetComponent<CardController>();
        bool isNumberCard = cardController != null && cardController.card.operation == "";

        if (isNumberCard && hasPlayedNumberCard)
        {
            Debug.Log("Only one number card per turn");
        }
        else if (actionManagerScript.isColliding)
        {
            if (actionManagerScript.Act() && isNumberCard)
                hasPlayedNumberCard = true;
        }
        else if (actionManagerScript.isOverTakeStack)
        {
            actionManagerScript.AddToTake(selectedCard, true);
            // Whatever goes to the take area can be submitted, as in Act; Commit judges the take
            actionManagerScript.submitButton.SetActive(true);
            StartCoroutine(actionManagerScript.DelaySubmitButtonInteractable());
            if (isNumberCard)
            {
                hasPlayedNumberCard = true;
                actionManagerScript.hasAnswerInTakeArea = true;
            }
        }
        else if (actionManagerScript.isOverTable && cardController != null && !cardController.wasPlayed)
        {
            if (!isNumberCard)
                playerManagerScript.discardedWildCards.Add(selectedCard);
            actionManagerScript.DiscardCard(selectedCard, selectedCard.transform.position);
            if (isNumberCard)
                hasPlayedNumberCard = true;
        }

        if (cardController != null)
            cardController.isDragging = false;
        actionManagerScript.isColliding = false;
        actionManagerScript.isOverTakeStack = false;
        actionManagerScript.isOverTable = false;
        selectedCard = null;
    }
}
