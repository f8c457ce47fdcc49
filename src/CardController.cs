/*
 * Drives one card object in play. On start it copies the front and back materials from its Card
 * asset onto two child renderers. It also provides coroutines that lerp the card into place or
 * into a win stack, re-parents it to the player or opponent hand, and toggles its highlight based
 * on the drag-and-drop manager's current selection. Cards whose name contains "Blank" are treated
 * as opponent cards.
 */
using System.Collections;
using UnityEngine;

public class CardController : MonoBehaviour
{
    private DragDropManager dragDropManagerScript;
    private GameManager gameManagerScript;

    public Card card;

    public GameObject frontImage;
    public GameObject backImage;
    public GameObject highlightEffect;

    public Animation animationController;
    public bool wasPlayed;
    public bool isInWinStack;
    public bool isAnimating;
    public bool isDragging;
    public bool isHighlihted;

    bool isBlankCard = false;

    void Awake()
    {
        // GetComponentInParent also checks this object itself, so the Animation may sit here or on
        // any parent.
        animationController = GetComponentInParent<Animation>();
        gameManagerScript = GameObject.Find("Game Manager").GetComponent<GameManager>();

        // Blank cards are recognized by name alone, here and in ParentCard.
        if(this.name.Contains("Blank"))
            isBlankCard = true;
    }

    void Start()
    {
        dragDropManagerScript = GameObject.Find("DragDrop Manager").GetComponent<DragDropManager>();

        frontImage.GetComponent<MeshRenderer>().material = card.frontImage;
        backImage.GetComponent<MeshRenderer>().material = card.backImage;
    }

    /// <summary>
    /// Moves in world space from currentPos to targetPos over waitTime seconds and snaps to
    /// targetPos at the end. If isAnimating is already set, it skips the move. In both cases it
    /// then waits 0.5 s before finishing.
    /// </summary>
    public IEnumerator UpdatePosition(float waitTime, Vector3 currentPos, Vector3 targetPos){
        if(!isAnimating){
            
            //Lerping animation
            float elapsedTime = 0;
            while (elapsedTime < waitTime) {
                transform.position = Vector3.Lerp(currentPos, targetPos, (elapsedTime / waitTime));
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            
            transform.position = targetPos;
            isAnimating = false;
        }

        yield return new WaitForSeconds(0.5f);
    }

    public void ParentCard(){
        if(this.name.Contains("Blank"))
            this.transform.SetParent(GameObject.Find("Opponent Hand").transform);
        else
            this.transform.SetParent(GameObject.Find("Player Hand").transform);

        isAnimating = false;
    }

    public void HighlightCard(bool state){

        // Turning the highlight on only happens when the selection is a stack, an operation card
        // (non-empty operation), or when no number card has been played yet; otherwise the request
        // is ignored. Turning it off always applies.
        if(state){
            if(dragDropManagerScript.selectedCard.name.Contains("Stack")){
                highlightEffect.SetActive(state);
            } else if(dragDropManagerScript.selectedCard.GetComponent<CardController>().card.operation != ""){
                highlightEffect.SetActive(state);
            } else if(!dragDropManagerScript.hasPlayedNumberCard){
                highlightEffect.SetActive(state);
            }
        } 
        else
            highlightEffect.SetActive(state);
    }

    /// <summary>
    /// After a 0.1 s pause, slides in local space to (0, 0.03, 0) over 0.15 s, then sets the
    /// rotation to 180° on Z in one step at the end rather than during the slide.
    /// </summary>
    public IEnumerator MoveToWinStack(Transform winStack)
    {
        float elapsedTime = 0;
        float waitTime = 0.15f;
        Vector3 currentPos = transform.localPosition;
        Vector3 targetPos = Vector3.zero;
        targetPos.y = 0.03f; //Distance between cards in win stack

        Vector3 currentRotation = transform.rotation.eulerAngles;
        Vector3 targetRotation = new Vector3(0, 0, 180);

        yield return new WaitForSeconds(0.1f);  //Delay after playing card

        //Lerping animation
        while (elapsedTime < waitTime)
        {
            transform.localPosition = Vector3.Lerp(currentPos, targetPos, (elapsedTime / waitTime));
            elapsedTime += Time.deltaTime;

            yield return null;
        }

        transform.localPosition = targetPos;
        transform.rotation = Quaternion.Euler(targetRotation);
    }
}
