/*
 * Makes the button's click run the configured UnityEvent first and then, if a text key is set,
 * show its localized string on an info screen.
 */
using UnityEngine;
using UnityEngine.Events;

[RequireComponent(typeof(UnityEngine.UI.Button))]
public class ShowNotifInfo : MonoBehaviour
{
    [SerializeField] private string text;
    [SerializeField] private UnityEvent onClick;

    private void Start()
    {
        GetComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
        {
            onClick.Invoke();

            if (!string.IsNullOrEmpty(text))
                ErrorScreen.Instance().ShowInfo("Info", LocaleDropdown.GetString(text));
        });
    }
}
