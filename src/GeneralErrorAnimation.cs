/*
 * Controls an error popup that survives scene loads and hides itself through its Animator after a
 * delay.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class GeneralErrorAnimation : MonoBehaviour
{
    private Animator anim;
    public TextMeshProUGUI popupMessage;
    // Start is called before the first frame update
    void Start()
    {
        DontDestroyOnLoad(this);
        anim = GetComponent<Animator>();
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so the delay doesn't advance while Time.timeScale is 0.
    /// </summary>
    public IEnumerator HidePopup()
    {
        yield return new WaitForSeconds(3f);
        anim.SetTrigger("Hide");
    }

    public void DestroyPopup()
    {
        Destroy(gameObject);
    }

    public void SetMessageText(string message)
    {
        popupMessage.text = message;
    }
}
