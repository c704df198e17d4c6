/*
 * One modal question dialog, reached through the static Instance that each Awake overwrites. Show
 * stores the yes and no callbacks, sets the question, plays "in" and shows the input field only on
 * request. Yes or No runs its stored callback, if any, and then plays "out".
 */
using UnityEngine;
using UnityEngine.UI;

public class DialogScript : MonoBehaviour {

    private static DialogScript instance;
    [SerializeField] private Text question;
    [SerializeField] private InputField inputf;
    private Animator animator;
    public delegate void CustomAction(string str = "");
    CustomAction yes;
    UnityEngine.Events.UnityAction no;

    public static DialogScript Instance
    {
        get
        {
            return instance;
        }
    }

    void Awake()
    {
        animator = GetComponent<Animator>();
        instance = this;
    }

    public void Show(string question, CustomAction yes, UnityEngine.Events.UnityAction no = null, bool input = false)
    {

        this.yes = yes;
        this.no = no;
        this.question.text = question;

        animator.Play("in");

        inputf.gameObject.SetActive(input);
    }

    public void Yes()
    {
        if (yes != null)
        {
            // The input text is passed even when the field was hidden.
            yes(inputf.text);
        }
        animator.Play("out");
    }

    public void No()
    {
        if (no != null)
        {
            no();
        }
        animator.Play("out");
    }
}
