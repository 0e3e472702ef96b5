/*
 * Row for a game offered by the server: shows its name and a description that is hidden when
 * empty, and the install button passes the given id and name to the callback.
 */
using UnityEngine;
using UnityEngine.UI;

public class ServerGameItem : MonoBehaviour
{
    [SerializeField] private Text nameText;
    [SerializeField] private Text descText;
    [SerializeField] private Button installButton;
    
    public void Initialize(string gameId, string gameName, string description, System.Action<string, string> onInstall)
    {
        nameText.text = gameName;
        if (descText != null)
        {
            descText.text = description;
            descText.gameObject.SetActive(!string.IsNullOrEmpty(description));
        }
        // The lambda captures gameId and gameName, so a click passes exactly the values given to
        // this call.
        installButton.onClick.AddListener(() => onInstall(gameId, gameName));
    }
}
