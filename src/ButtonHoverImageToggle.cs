using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonHoverImageToggle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private Image targetImage;

    [SerializeField]
    private bool hideOnStart = true;

    private void Awake()
    {
        ResolveTargetImage();

        if (hideOnStart)
        {
            SetImageVisible(false);
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        SetImageVisible(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        SetImageVisible(false);
    }

    // A hidden button gets no pointer exit, so its image would stay shown when it comes back.
    private void OnDisable()
    {
        SetImageVisible(false);
    }

    private void SetImageVisible(bool isVisible)
    {
        // Retried because a destroyed Image also compares equal to null.
        if (targetImage == null)
        {
            ResolveTargetImage();
        }

        if (targetImage == null)
        {
            return;
        }

        targetImage.enabled = isVisible;
    }

    private void ResolveTargetImage()
    {
        if (targetImage != null)
        {
            return;
        }

        // The Image on this object takes the pointer's raycasts, so hiding it would stop the pointer
        // events; only a child Image is toggled. Passing true also finds Images on inactive children.
        foreach (Image image in GetComponentsInChildren<Image>(true))
        {
            if (image.gameObject != gameObject)
            {
                targetImage = image;
                return;
            }
        }
    }
}
