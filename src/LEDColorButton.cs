/*
 * One colour entry: tapping opens the ColorPicker with this colour, picked colours come back
 * through Changed, and deletion is handed to LEDScript.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class LEDColorButton : MonoBehaviour
{
    [SerializeField]
    private Button del;
    [SerializeField]
    private ColorPicker picker;
    [SerializeField]
    private LEDScript ledScript;
    [SerializeField]
    private Image image;
    private DragOrderObject dragger;

    public Color32 color;
    void Awake()
    {
        dragger = GetComponent<DragOrderObject>();
    }
    public void Init(ColorPicker picker,LEDScript led)
    {
        this.picker = picker;
        ledScript = led;
    }

    public void Changed(Color color)
    {
        // Alpha is forced to 1, so a translucent pick still shows opaque.
        color.a = 1;
        image.color = color;
        this.color = image.color;
    }
    public void Delete()
    {
        ledScript.DeleteColor(this.gameObject);
    }
    public void SelectButton()
    {
        // Taps are ignored while this row is being reorder-dragged.
        if(dragger!=null && dragger.dragging)
        {
            return;
        }
        picker.Show(Changed,color);
    }
    
}
