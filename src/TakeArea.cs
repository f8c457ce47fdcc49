using System.Collections;
using UnityEngine;

/// <summary>
/// Fans out what is put in the take area; a take stops it (StopAllCoroutines) before the cards
/// leave for the win stack.
/// </summary>
public class TakeArea : MonoBehaviour
{
    public float offset = 0.3f;
    private int arrangedCount;

    void Update()
    {
        if (transform.childCount != arrangedCount)
        {
            arrangedCount = transform.childCount;
            StartCoroutine(Arrange());
        }
    }

    private IEnumerator Arrange()
    {
        // Waits for the move into the area to finish before placing the items
        yield return new WaitForSeconds(0.2f);
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).localPosition = new Vector3(i * offset, 0.005f, 0);
        }
    }
}
