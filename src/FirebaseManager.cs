using TMPro;
using UnityEngine;

/// <summary>
/// The Login scene's sign-in screen: its message line and its register panel.
/// </summary>
public class FirebaseManager : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI generalOutput;
    [SerializeField] private GameObject registerPanel;

    public void ClearGeneralOutput()
    {
        generalOutput.text = "";
    }

    public void ToggleRegisterPanel()
    {
        registerPanel.SetActive(!registerPanel.activeSelf);
    }
}
