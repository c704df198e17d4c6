/*
 * Runs an animated rename dialog: Show fills the field and plays "in", Ok hides it, shows a wait
 * screen and sends the typed name to ConfigManager, and Cancel hides it.
 */
using UnityEngine;
using UnityEngine.UI;

public class RenameDevice : MonoBehaviour
{
    public static RenameDevice Instance { get; private set; }
    [SerializeField] private InputField name;
    private Animator animator;

    public static bool SHOULD_DISCONNECT;
    public void Show(bool fromMenu, string name)
    {
        // Cancel reads this later and disconnects only when the dialog came from the menu.
        SHOULD_DISCONNECT = fromMenu;
        this.name.text = name;
        animator.Play("in");
    }

    private void Awake()
    {
        Instance = this;
        animator = GetComponent<Animator>();
    }

    public void Ok()
    {
        Hide();
        FullscreenLoad.Show(LocaleDropdown.GetString("pleasewait"), 2, null, false);
        ConfigManager.Instance().SetDeviceName(name.text);
    }

    public void Hide()
    {
        animator.Play("out");
    }

    public void Cancel()
    {
        Hide();
        if (SHOULD_DISCONNECT)
        {
            ConfigManager.Instance().Disconnect();
        }
    }
}
