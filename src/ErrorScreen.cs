/*
 * Shows one shared message panel whose background colour, title and body depend on a message type,
 * and plays the animator's "in" state on each show. Awake registers the first instance as the
 * static singleton that Instance() returns, and other code reaches the panel through Instance().
 * Show looks its colour up in a map that Awake builds, so Awake must run before any Show call.
 * CloseErrorScreen only deactivates the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

public class ErrorScreen : MonoBehaviour
{
    [SerializeField]
    private Color InfoColor = new Color(106f / 255f, 186f / 255f, 92f / 255f);
    [SerializeField]
    private Color WarningColor = new Color(216f / 255f, 159f / 255f, 76f / 255f);
    [SerializeField]
    private Color ErrorColor = new Color(187f / 255f, 2f / 255f, 6f / 255f);
    private static ErrorScreen instance;
    [SerializeField]
    private GameObject errorPanel;
    [SerializeField]
    private Image bg;
    [SerializeField]
    private Text title;
    [SerializeField]
    private Text message;
    private Dictionary<MessageType, Color> colors;
    private Animator animator;

    /// <summary>
    /// Throws rather than return null when no instance has run Awake yet.
    /// </summary>
    public static ErrorScreen Instance()
    {
        if (instance == null)
        {
            throw new System.Exception("Please drag Errorscreen prefab into your scene");
        }

        return instance;
    }

    void Awake()
    {
        if (instance == null)
        {
            animator = GetComponent<Animator>();
            // Only the first instance caches its Animator; any later instance destroys its own
            // game object.
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(this.gameObject);
        }

        colors = new Dictionary<MessageType, Color>
        {
            { MessageType.Error, ErrorColor },
            { MessageType.Info, InfoColor },
            { MessageType.Warning, WarningColor }
        };
    }

    public void Show(MessageType msgType, string title, string message)
    {
        // The map holds only Error, Info and Warning keys.
        bg.color = colors[msgType];
        this.title.text = title;
        this.message.text = message;
        errorPanel.SetActive(true);
        animator.Play("in");
    }

    public void ShowError(string title, string message)
    {
        // Takes ErrorColor directly instead of going through the map.
        bg.color = ErrorColor;
        this.title.text = title;
        this.message.text = message; 
        errorPanel.SetActive(true);
        animator.Play("in");
    }

    public void ShowInfo(string title, string message)
    {
        this.Show(MessageType.Info, title, message);
        animator.Play("in");
    }

    public void ShowWarning(string title, string message)
    {
        this.Show(MessageType.Warning, title, message);
        animator.Play("in");
    }

    public void CloseErrorScreen()
    {
        errorPanel.SetActive(false);
    }
}
