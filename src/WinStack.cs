using System.Collections;
using UnityEngine;

/// <summary>
/// The pile of taken cards: the last cards to arrive are turned over onto it one by one.
/// </summary>
public class WinStack : MonoBehaviour
{
    public IEnumerator GetCards(int numberOfCards)
    {
        for (int i = Mathf.Max(0, transform.childCount - numberOfCards); i < transform.childCount; i++)
        {
            CardController card = transform.GetChild(i).GetComponent<CardController>();
            card.isInWinStack = true;
            card.GetComponent<BoxCollider>().enabled = false;
            card.StartCoroutine(card.MoveToWinStack(transform));
            yield return null;
        }
    }
}
