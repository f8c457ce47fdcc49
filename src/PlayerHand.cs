using UnityEngine;

/// <summary>
/// Keeps the hand's cards in a row, in their sibling order.
/// </summary>
public class PlayerHand : MonoBehaviour
{
    public float cardSpacing = 1.2f;

    void Update()
    {
        float centre = (transform.childCount - 1) / 2f;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform card = transform.GetChild(i);
            if (!card.GetComponent<CardController>().isDragging)
                card.localPosition = new Vector3((i - centre) * cardSpacing, 0, 0);
        }
    }
}
