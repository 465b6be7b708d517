/*
 * Logs this object's name whenever the event system reports a pointer press on it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class OnPointerDown : MonoBehaviour, IPointerDownHandler {
    void IPointerDownHandler.OnPointerDown(PointerEventData eventData) {
        Debug.LogFormat(this, "On Pointer Down : {0}", name);
    }
}
