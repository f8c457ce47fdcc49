/*
 * Plays a screen transition by firing the animator's "Start" trigger, then loads a scene through
 * SceneController once transitionTime seconds (1 by default) of scaled time have passed.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CameraTransitionManager : MonoBehaviour
{
    public Animator transitionAnimator;
    [SerializeField] private float transitionTime = 1f;

    public void LoadScene(string scene)
    {
        StartCoroutine(PlayTransitionAndLoad(scene));
    }

    IEnumerator PlayTransitionAndLoad(string scene)
    {
        transitionAnimator.SetTrigger("Start");

        yield return new WaitForSeconds(transitionTime);

        SceneController.LoadSelectedScene(scene);
    }

    public void LoadSceneFromSolitaire(string scene){
    // to be used as triggers for the back button that is in the pause menu
        if (DataHandler.GetData("isGuest")){
            // A guest restarting Solitaire from Solitaire uses up one try and goes to the Guest
            // scene when no tries are left: with 1 try left, triesLeft becomes 0. Guests heading
            // to any other scene also go to Guest.
            if(SceneController.GetLoadedScene().Equals("Solitaire") && scene.Equals("Solitaire")){
                int triesLeft = DataHandler.GetAvailableTries() - 1;
                DataHandler.SetAvailableTries(triesLeft);
                
                if (triesLeft <= 0){
                    StartCoroutine(PlayTransitionAndLoad("Guest"));
                } else {
                    // checkpoint just in case game is not ended abruptly
                    StartCoroutine(PlayTransitionAndLoad(scene));
                }
            } else {
                StartCoroutine(PlayTransitionAndLoad("Guest"));
            }
        } else {
            StartCoroutine(PlayTransitionAndLoad(scene));
        }
    }
}
