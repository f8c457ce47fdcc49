/*
 * Card data asset: ID, color, operation, value, and materials for its front and back.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New Card", menuName = "Card")]
public class Card : ScriptableObject
{
    public int cardID;
    public string color;
    public string operation;
    public float value;

    public Material frontImage;
    public Material backImage;
}
