/*
 * Opens a paused overlay that lays out several stacks of cards side by side for viewing, and
 * closes it again. ShowExpandedStacks instantiates the panel prefab, places one column of card
 * copies per inner list, and puts a plus sign between neighbouring columns. It pauses the game and
 * sets the drag-drop manager's isExpandingStack flag. HideStackDetailsPanel resumes time, destroys
 * the panel and clears that flag, so a second panel can't open until the first is hidden.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ExpandStackController : MonoBehaviour
{
    [SerializeField] private GameObject detailsPanelPrefab;
    [SerializeField] private GameObject detailsPanel;
    [SerializeField] private Transform cardsHolder;
    [SerializeField] private Button returnButton;

    [SerializeField]
    private float cardXOffset = 0.55f;
    [SerializeField]
    private float cardZOffset;

    [SerializeField] private GameObject plusSignPrefab;


    private DragDropManager dragDropScript;
    private PlayerManager playerManagerScript;

    private void Start()
    {
        dragDropScript = GameObject.Find("DragDrop Manager").GetComponent<DragDropManager>();
        playerManagerScript = GameObject.Find("Player Manager").GetComponent<PlayerManager>();
    }

    /// <summary>
    /// Each inner list holds the card ids of one stack, and playerManagerScript.GetCard turns each
    /// id into the card object that gets copied.
    /// </summary>
    public void ShowExpandedStacks(List<List<int>> stackToExpand)
    {
        if (!dragDropScript.isExpandingStack)
        {
            dragDropScript.isExpandingStack = true;

            Time.timeScale = 0;

            detailsPanel = Instantiate(detailsPanelPrefab);
            // Children 1 and 2 of the panel prefab must be the card holder and the return button,
            // in that order.
            cardsHolder = detailsPanel.transform.GetChild(1);
            returnButton = detailsPanel.transform.GetChild(2).GetComponent<Button>();

            returnButton.onClick.AddListener(HideStackDetailsPanel);

            float numberOfOriginalStacks = stackToExpand.Count;
            // Columns are centred on zero: with 3 stacks, center is 1 and spacing is max(10/3,
            // 1.6) ≈ 3.33, so the columns sit at x ≈ -3.33, 0 and 3.33.
            float center = (numberOfOriginalStacks - 1) / 2f;

            for (int i = 0; i < numberOfOriginalStacks; i++)
            {
                float xOffset = (i - center) * CalculateSpacing(numberOfOriginalStacks);

                if (i != 0)
                {
                    // Plus signs go halfway back toward the previous column, at about -1.67 and
                    // 1.67 in the three-stack example.
                    float plusSignXOffset = xOffset - (CalculateSpacing(numberOfOriginalStacks) / 2);
                    Vector3 plusSignPosition = new Vector3(plusSignXOffset, 0, 0.5f);

                    GameObject plusSign = Instantiate(plusSignPrefab, cardsHolder);
                    plusSign.transform.localPosition = plusSignPosition;
                }

                // Mathf.Max keeps an empty stack from dividing by zero, and it spreads each stack
                // over the same total cardZOffset however many cards it holds.
                float zOffsetPerCard = cardZOffset / Mathf.Max(1, stackToExpand[i].Count);

                for (int j = 0; j < stackToExpand[i].Count; j++)
                {
                    GameObject card = Instantiate(playerManagerScript.GetCard(stackToExpand[i][j]), cardsHolder);
                    card.transform.localScale = Vector3.one;
                    card.transform.localRotation = Quaternion.Euler(-90, 0, 0);

                    float yOffset = -(j * zOffsetPerCard);

                    float zOffset = transform.position.y - (j * 0.02f);

                    card.transform.localPosition = new Vector3(xOffset, yOffset, zOffset);

                    // The copies lose their colliders so raycasts pass through them while the
                    // panel is open.
                    card.GetComponent<BoxCollider>().enabled = false;
                }
            }
        }
    }

    private float CalculateSpacing(float numberOfStacks)
    {
        // Spacing shrinks as stacks are added but never drops below 1.6; from 7 stacks on (10/7 ≈
        // 1.43), 1.6 is used.
        return Mathf.Max(10f / numberOfStacks, 1.6f);
    }

    public void HideStackDetailsPanel()
    {
        Time.timeScale = 1;
        // Panels are found by tag, not through detailsPanel, so every object carrying that tag is
        // removed.
        foreach (GameObject panel in GameObject.FindGameObjectsWithTag("Expanded Stacks Panel"))
        {
            Destroy(panel);
        }
        dragDropScript.isExpandingStack = false;
    }
}
