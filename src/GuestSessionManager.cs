/*
 * Runs the guest menus: it loads the remaining tries at Start, toggles popups and the hamburger
 * menu, and starts solitaire. Starting solitaire spends one try and saves the wildcard and scoring
 * choices through DataHandler before loading the Solitaire scene, so that scene can read them
 * back. Tries are shown only when the loaded scene's name contains "Login".
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuestSessionManager : MonoBehaviour
{
    // references to other scripts
    [Header("Other script references")]
    [SerializeField] private CameraTransitionManager cameraTransitionManagerScript;

    [Header("Guest Session")]
    [SerializeField] private GameObject guestSessionPopup;
    [SerializeField] private Button startGuestSessionButton;
    [SerializeField] private TextMeshProUGUI currentTriesText;
    [SerializeField] private Toggle[] wildcardsToggles = new Toggle[5]; // 0 - addition, 1 - multiplication, 2 - simple fraction, 3 - complex fraction, 4 - indices
    [SerializeField] private Toggle[] scoringToggles = new Toggle[2];   // 0 - cards, 1 - points

    [Header("Level Selection")]
    [SerializeField] private GameObject wildCardSelectionPanel;

    [Header("Logout")]
    [SerializeField] private GameObject hamburgerMenuPanel;
    [SerializeField] private GameObject logoutPanel;

    [Header("Warning Panel")]
    [SerializeField] private GameObject warningPanel;


    // tries
    [Header("Tries")]
    [SerializeField] private int maxTries;
    /// <summary>
    /// Any Inspector value is replaced by the stored count in Start.
    /// </summary>
    [SerializeField] private int availableTries;

    private void Start()
    {
        availableTries = DataHandler.GetAvailableTries();

        // show initial tries on login
        if (SceneController.GetLoadedScene().Contains("Login"))
        {
            currentTriesText.text = $"{availableTries} / {maxTries}";
        }
    }

    /// <summary>
    /// Disables the start button when no tries remain; nothing here re-enables it.
    /// </summary>
    public void ToggleGuestDetailsPoup(bool active)
    {
        if (availableTries <= 0)
        {
            startGuestSessionButton.interactable = false;
        }
        guestSessionPopup.SetActive(active);
    }

    public void StartGuestSession()
    {
        // save value to show different login view
        DataHandler.SaveData("isGuest", true);
        cameraTransitionManagerScript.LoadScene("Guest");
    }

    public void ToggleLogoutPanel(bool active)
    {
        logoutPanel.SetActive(active);
    }
    public void Logout()
    {
        cameraTransitionManagerScript.LoadScene("Login");
    }
    public void ToggleHamburgerMenu()
    {
        Animator panelAnimator = hamburgerMenuPanel.GetComponent<Animator>();
        // normalizedTime at or above 1 means the current state on layer 0 has finished a full
        // play, so clicks during the open or close animation are ignored.
        if (panelAnimator.GetCurrentAnimatorStateInfo(0).normalizedTime >= 1)
        {
            if (!panelAnimator.GetBool("isOpen"))
            {
                panelAnimator.SetTrigger("Open");
                panelAnimator.SetBool("isOpen", true);
            }
            else if (panelAnimator.GetBool("isOpen"))
            {
                panelAnimator.SetTrigger("Close");
                panelAnimator.SetBool("isOpen", false);
            }
        }
    }
    public void ToggleSolitairePanel(bool active)
    {
        wildCardSelectionPanel.SetActive(active);
    }
    public void PlaySolitaire()
    {
        // One try is spent and saved before the scene loads. At zero tries, only the warning panel
        // is shown.
        if (availableTries > 0)
        {
            availableTries--;
            DataHandler.SetAvailableTries(availableTries);
            // Each key is stored from the toggle at the matching index, 0 through 4.
            DataHandler.SaveData("subtraction", wildcardsToggles[0].isOn);
            DataHandler.SaveData("multiplicationAndDivision", wildcardsToggles[1].isOn);
            DataHandler.SaveData("simpleFraction", wildcardsToggles[2].isOn);
            DataHandler.SaveData("complexFraction", wildcardsToggles[3].isOn);
            DataHandler.SaveData("indices", wildcardsToggles[4].isOn);

            DataHandler.SaveData("isForPoints", scoringToggles[1].isOn);
            cameraTransitionManagerScript.LoadScene("Solitaire");
        }
        else
        {
            warningPanel.SetActive(true);
        }
    }

    public void HideWarningPanel()
    {
        warningPanel.SetActive(false);
    }
}
