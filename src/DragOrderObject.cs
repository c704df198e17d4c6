/*
 * Lets rows be reordered by dragging from their left edge, while other drags on a row are passed
 * to the scroll view. The parent DragOrderContainer records which row is being dragged, and each
 * row the pointer enters moves that row to its own sibling position. Every drag end pushes the
 * resulting order through LEDScript.Send.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragOrderObject : MonoBehaviour,IPointerEnterHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{

    private DragOrderContainer container;
    public bool dragging=false;
    private GameObject scroll;
    private LEDScript ledScript;
    void Start()
    {
        container = GetComponentInParent<DragOrderContainer>();
        scroll = GameObject.Find("LEDColorScroll");
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        transform.localScale = new Vector3(1,1.5f,1);
        Vector2 localPoint;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(GetComponent<RectTransform>(),eventData.position,eventData.pressEventCamera,out localPoint))
            return;
        // Only drags starting at local x of -276 or less reorder; all others are forwarded to
        // LEDColorScroll by SendMessage.
        if(localPoint.x <= -276f)
        {
            container.objectBeingDragged = gameObject;
            dragging = true;
        }
        else
        {
            scroll.SendMessage("OnBeginDrag", eventData);
        }
    }
    public void OnEndDrag(PointerEventData eventData)
    {
        if (container.objectBeingDragged == gameObject)
            container.objectBeingDragged = null;
        transform.localScale = new Vector3(1, 1, 1);
        if (!dragging)
            scroll.SendMessage("OnEndDrag", eventData);
        dragging = false;
        // PassLedScript must have run before any drag ends, since ledScript is only set there.
        ledScript.Send();
    }
    public void PassLedScript(LEDScript led)
    {
        ledScript = led;
    }
    public void OnPointerEnter(PointerEventData eventData)
    {
        GameObject currentObject = container.objectBeingDragged;
        if (currentObject != null && currentObject != gameObject)
        {
            // Entering the row at index 2 moves the dragged row to index 2, shifting its
            // neighbours.
            currentObject.transform.SetSiblingIndex(transform.GetSiblingIndex());
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!dragging)
        {
            scroll.SendMessage("OnDrag", eventData);
        }
    }
}
