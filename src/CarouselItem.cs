/*
 * Highlights a carousel entry while the picker's trigger overlaps it: entering turns on the
 * outline and grows the entry to 1.1, and leaving turns the outline off and shrinks it to 0.95.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CarouselItem : MonoBehaviour
{
    [SerializeField]
    private Outline outlineEffect;
    [SerializeField]
    private float duration = 0.15f;

    void OnTriggerEnter2D(Collider2D collision)
    {
        if(collision.name.Contains("Carousel Picker")){
            outlineEffect.enabled = true;
            StartCoroutine(Scale(scaleUp:true));
        }
    }

    /// <summary>
    /// Reacts when any collider leaves, not only the picker, and swallows any exception.
    /// </summary>
    void OnTriggerExit2D(Collider2D collision)
    {
        try
        {
            outlineEffect.enabled = false;
            StartCoroutine(Scale(scaleUp:false));
        }
        catch { }
    }

    public IEnumerator Scale(bool scaleUp)
    {
        float elapsedTime = 0;
        Vector3 startingScale = transform.localScale;
        Vector3 targetScale;
        if(scaleUp)
            targetScale = new Vector3(1.1f, 1.1f, 1.1f);
        else
            targetScale = new Vector3(0.95f, 0.95f, 0.95f);

        // Each call lerps from whatever scale is current when it starts; clamping makes the last
        // frame land exactly on the target.
        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            float percentage = Mathf.Clamp01(elapsedTime / duration);

            transform.localScale = Vector3.Lerp(startingScale, targetScale, percentage);

            yield return null;
        }
    }
}
