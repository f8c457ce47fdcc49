/*
 * Fades a card highlight in and out by changing the alpha of a per-object copy of its material,
 * and can animate the shared material's _FresnelPower.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class HighlightCardEffect : MonoBehaviour
{
    private Renderer effectRenderer;

    void Awake()
    {
        effectRenderer = GetComponent<Renderer>();
        // Copying the shared material keeps alpha changes on this renderer alone, and OnDestroy
        // destroys that copy.
        effectRenderer.material = new Material(effectRenderer.sharedMaterial);
    }

    void OnEnable()
    {
        // Started by name so DisableHighlight can stop it by the same name.
        StartCoroutine("FadeIn");
    }

    void OnDestroy()
    {
        Destroy(effectRenderer.material);
    }

    public void DisableHighlight()
    {
        StopCoroutine("FadeIn");
        StartCoroutine(FadeOut());
    }

    public IEnumerator HighlightEffect(bool turnOn, float start, float target)
    {
        float current = start;
        float step = 0.04f;

        // Going down, the step becomes -0.04 per frame and the object is deactivated after the
        // loop.
        if (!turnOn) step *= -1;

        while(turnOn ? current <= target : current >= target)
        {
            effectRenderer.sharedMaterial.SetFloat("_FresnelPower", current);
            current += step;
            yield return null;
        }

        yield return null;
        if (!turnOn) gameObject.SetActive(false);
    }

    private IEnumerator FadeOut()
    {
        Color c = effectRenderer.material.color;
        // Fading out takes about 10 frames, against about 100 frames for FadeIn's 0.01 steps.
        for (float alpha = 1f; alpha >= 0f; alpha -= 0.1f)
        {
            c.a = alpha;
            effectRenderer.material.color = c;
            yield return null;
        }
    }

    private IEnumerator FadeIn()
    {
        Color c = effectRenderer.material.color;
        for (float alpha = 0f; alpha <= 1f; alpha += 0.01f)
        {
            c.a = alpha;
            effectRenderer.material.color = c;
            yield return null;
        }
    }
}
