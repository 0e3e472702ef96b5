/*
 * One row of the game list, showing a game's name, local version, update marker and an optional
 * icon loaded from disk. Clicking the row hands its game to the parent GameListPanel. UpdateStatus
 * asks UpdateManager whether an update exists, shows the answer and saves it through
 * ConfigManager.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Networking;

public class GameListItem : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private Image icon;
    [SerializeField] private Text nameText;
    [SerializeField] private Text versionText;
    [SerializeField] private Image updateIndicator;
    
    private GameInfo game;
    
    public void Initialize(GameInfo gameInfo)
    {
        game = gameInfo;
        nameText.text = game.name;
        versionText.text = game.localVersion;
        updateIndicator.gameObject.SetActive(game.hasUpdate);
        
        if (!string.IsNullOrEmpty(game.iconPath) && System.IO.File.Exists(game.iconPath))
        {
            StartCoroutine(LoadIcon(game.iconPath));
        }
    }
    
    private System.Collections.IEnumerator LoadIcon(string path)
    {
        using (UnityWebRequest request = UnityWebRequestTexture.GetTexture("file://" + path))
        {
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                Texture2D texture = DownloadHandlerTexture.GetContent(request);
                icon.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
        }
    }
    
    public void OnPointerClick(PointerEventData eventData)
    {
        // Searches this row's ancestors, so the row must sit somewhere under a GameListPanel.
        GameListPanel listPanel = GetComponentInParent<GameListPanel>();
        listPanel.OnGameSelected(game);
    }
    
    public void UpdateStatus()
    {
        // 启动/刷新时检查是否有更新
        UpdateManager.Instance.CheckForUpdate(game, delegate(bool hasUpdate, string sv) {
            game.hasUpdate = hasUpdate;
            updateIndicator.gameObject.SetActive(hasUpdate);
            ConfigManager.Instance.UpdateGameInfo(game);
        });
    }
}
