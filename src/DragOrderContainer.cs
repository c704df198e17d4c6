/*
 * Holds the row being reorder-dragged, shared by child DragOrderObject rows.
 */
using UnityEngine;

public class DragOrderContainer : MonoBehaviour
{
    public GameObject objectBeingDragged { get; set; }

    void Awake()
    {
        objectBeingDragged = null;
    }
}
