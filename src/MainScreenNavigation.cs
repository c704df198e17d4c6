/*
 * Back closes the first open page under SeperatePages; when no page is open it calls
 * ConfigManager's Disconnect instead.
 */
using UnityEngine;

public class MainScreenNavigation : MonoBehaviour
{
    [SerializeField]
    Transform SeperatePages = null;

    public void DoBack()
    {
        foreach (Transform item in SeperatePages)
        {
            if (item.gameObject.activeSelf)
            {
                item.gameObject.SetActive(false);
                return;
            }
        }
        ConfigManager.Instance().Disconnect();
    }
    public void ClosePages()
    {
        foreach (Transform item in SeperatePages)
        {
            if (item.gameObject.activeSelf)
            {
                // Unlike DoBack, this closes every open page.
                item.gameObject.SetActive(false);
            }
        }
    }
}
