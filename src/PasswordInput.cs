/*
 * Switches an InputField between plain and masked text, then reselects the field.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PasswordInput : MonoBehaviour
{
    InputField field;
    private void Awake()
    {
        field = GetComponent<InputField>();
    }
    public void ShowPassword(bool b)
    {
        Debug.Log(b);
        field.contentType = b ? InputField.ContentType.Standard : InputField.ContentType.Password;
        field.Select();
    }
}
