/*
 * Snaps a horizontally dragged level carousel so one entry sits centered, and records that entry
 * as the menu's selected level. Snap targets are computed once at start from the child count. On
 * every left mouse release it picks the band the panel's x falls into and lerps to that band's
 * position. Tapping an entry either centers it or, if it is already the selected level, opens a
 * confirmation screen showing its image.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CarouselPicker : MonoBehaviour
{
    private RectTransform panel; // The panel that is swipable.

    [Header("Animation speed")]
    [SerializeField] private float duration = 0.15f;

    private float[] snapPositions = new float[]{1500f, 900f, 300f, -300f, -900f, -1500f};
    private List<(float left, float right, float position)> snapThresholds = new List<(float left, float right, float position)>();

    [SerializeField]
    private MainMenuManager mainMenuManagerScript;

    [Header("Confirmation scren")]
    [SerializeField]
    private GameObject confirmationScreen;
    [SerializeField]
    private Sprite[] levelImages;
    [SerializeField]
    private Image selectedLevelImage;

    void Start()
    {
        panel = GetComponent<RectTransform>();
        CalculatePositions();
    }

    void Update()
    {
        // Fires on every left-button release, wherever on screen it happens.
        if(Input.GetMouseButtonUp(0))
        {
            SnapToCentre();
        }
    }

    void SnapToCentre()
    {
        for (int i = 0; i < snapThresholds.Count; i++)
        {
            if (i == 0)
            {
                // The first entry also claims positions dragged past its right edge.
                if (panel.anchoredPosition.x > snapThresholds[i].left)
                {
                    // Started by name so DelaySmoothSnap can stop it with StopCoroutine(string).
                    StartCoroutine("SmoothSnap", i);
                }
            }
            else
            {
                // The last item also takes the panel dragged past it
                if ((panel.anchoredPosition.x > snapThresholds[i].left || i == snapThresholds.Count - 1) && panel.anchoredPosition.x < snapThresholds[i].right)
                {
                    StartCoroutine("SmoothSnap", i);
                }
            }
        }
    }

    void CalculatePositions()
    {
        int elementCount = transform.childCount;
        float elementSize = 600f;

        for (int i = 0; i < elementCount; i++)
        {
            // Entries are 600 wide and centered on zero. With 6 children, i = 0 gives position
            // 1500 and band 1200 to 1800, while i = 5 gives position -1500 and band -1800 to
            // -1200.
            float pos = (((elementCount-1) / 2f) - i) * elementSize;
            float left = ((elementCount - 1) / 2f - i) * elementSize - (elementSize * 0.5f);
            float right = ((elementCount - 1) / 2f - i) * elementSize + (elementSize * 0.5f);

            snapThresholds.Add((left, right, pos));
        }
    }

    IEnumerator SmoothSnap(int level)
    {
        // Levels are stored 1-based, so snap index 0 is level 1.
        mainMenuManagerScript.selectedLevel = level + 1;

        float elapsedTime = 0;
        Vector2 startingPosition = panel.anchoredPosition;
        Vector2 targetPosition = new Vector2(snapThresholds[level].position, startingPosition.y);

        while (elapsedTime < duration)
        {
            elapsedTime += Time.deltaTime;
            float percentage = Mathf.Clamp01(elapsedTime / duration);

            panel.anchoredPosition = Vector2.Lerp(startingPosition, targetPosition, percentage);

            yield return null;
        }

        panel.anchoredPosition = targetPosition;
    }

    public void OpenConfirmationScreen(int level){
        // level is 1-based. Tapping an entry that is not the selected level centers it instead,
        // after a 0.1 s delay.
        if(level == mainMenuManagerScript.selectedLevel){
            confirmationScreen.SetActive(true);
            selectedLevelImage.sprite = levelImages[level-1];
        } else {
            StartCoroutine(DelaySmoothSnap(level-1));
        }
    }

    public void CloseConfirmationScreen(){
        confirmationScreen.SetActive(false);
    }

    IEnumerator DelaySmoothSnap(int level){
        // Stops any running snap so two lerps don't fight over the panel position.
        StopCoroutine("SmoothSnap");
        yield return new WaitForSeconds(0.1f);
        StartCoroutine("SmoothSnap", level);
    }
}
