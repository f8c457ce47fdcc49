/*
 * Popup that survives scene loads until DestroyThisPopup removes it.
 */
using UnityEngine;

public class DestroyPopup : MonoBehaviour
{
    private void Awake()
    {
        DontDestroyOnLoad(this);
    }

    public void DestroyThisPopup()
    {
        Destroy(gameObject);
    }
}
