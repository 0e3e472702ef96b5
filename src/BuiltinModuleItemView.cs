/*
 * A list-row view for one module: Bind shows the name and routes the update button to a callback,
 * and the Set methods change the version, status and button text later. Every setter skips any
 * widget left unassigned in the Inspector, so a row missing some widgets still works.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuiltinModuleItemView : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text versionText;
    [SerializeField] private Text statusText;
    [SerializeField] private Button updateButton;

    private System.Action onUpdateClick;

    public void Bind(string displayName, System.Action updateCallback)
    {
        onUpdateClick = updateCallback;

        if (nameText != null) nameText.text = displayName;
        if (updateButton != null)
        {
            // Without this, each Bind would add another listener, and because every listener reads
            // the onUpdateClick field, one click would run the latest callback once per Bind.
            updateButton.onClick.RemoveAllListeners();
            updateButton.onClick.AddListener(() => onUpdateClick?.Invoke());
        }
    }

    public void SetVersionText(string text)
    {
        if (versionText != null) versionText.text = text;
    }

    public void SetStatusText(string text)
    {
        if (statusText != null) statusText.text = text;
    }

    public void SetButtonText(string text)
    {
        var t = updateButton != null ? updateButton.GetComponentInChildren<Text>() : null;
        if (t != null) t.text = text;
    }

    public void SetButtonInteractable(bool interactable)
    {
        if (updateButton != null) updateButton.interactable = interactable;
    }
}
