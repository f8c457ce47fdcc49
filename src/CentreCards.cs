using UnityEngine;

/// <summary>
/// Lays the centre's stacks out in a row, in their sibling order.
/// </summary>
public class CentreCards : MonoBehaviour
{
    public float stackSpacing = 1.5f;

    public void ReorderStacks()
    {
        float centre = (transform.childCount - 1) / 2f;
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).localPosition = new Vector3((i - centre) * stackSpacing, 0, 0);
        }
    }
}
