/*
 * Shows the server's games that are not yet installed locally, and installs one on click by
 * registering it with ConfigManager. Start sets up the list container's layout, hooks the back
 * button and starts FetchGameList. FetchGameList downloads games.json, parses it into serverGames
 * and calls RefreshList, which skips ids already in the local games data. Every rebuild first
 * destroys the container's children, and text rows from CreateInfoItem share the list with prefab
 * rows. Installing creates the folder, adds a GameInfo at version 0.0.0 and reloads the Main scene
 * with the new id selected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// 添加游戏面板 - 只管游戏应用
/// </summary>
public class AddGamePanel : MonoBehaviour
{
    [SerializeField] private Transform listContainer;
    [SerializeField] private Button backButton;
    [SerializeField] private GameObject itemPrefab;

    /// <summary>
    /// Filled only after a fetch that returns at least one game; RefreshList reads it.
    /// </summary>
    private List<ServerGameEntry> serverGames = new List<ServerGameEntry>();

    /// <summary>
    /// Set in Start before the fetch coroutine begins, so every info row it creates gets a font.
    /// </summary>
    private Font defaultFont; // 缓存字体
    void Start()
    {
        // 缓存字体
        defaultFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        // 设置 listContainer 的布局组件
        if (listContainer != null)
        {
            // 添加 VerticalLayoutGroup
            VerticalLayoutGroup layoutGroup = listContainer.GetComponent<VerticalLayoutGroup>();
            // Reuses a layout group placed in the editor and adds one only when missing; either
            // way the settings below overwrite its values.
            if (layoutGroup == null)
            {
                layoutGroup = listContainer.gameObject.AddComponent<VerticalLayoutGroup>();
            }

            // Rows get the full width and their own preferred height (info rows ask for 50 through
            // LayoutElement), with 4 units between rows and 10 of padding on each side.
            layoutGroup.childForceExpandWidth = true;
            layoutGroup.childForceExpandHeight = false;
            layoutGroup.childControlHeight = true;
            layoutGroup.childControlWidth = true;
            layoutGroup.spacing = 4;
            layoutGroup.padding = new RectOffset(10, 10, 10, 10);

            // 添加 ContentSizeFitter
            ContentSizeFitter fitter = listContainer.GetComponent<ContentSizeFitter>();
            if (fitter == null)
            {
                fitter = listContainer.gameObject.AddComponent<ContentSizeFitter>();
            }
            // Sizes the container's height to the total preferred height of its rows plus padding,
            // so it grows as rows are added.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }
        backButton.onClick.AddListener(OnBackClick);
        StartCoroutine(FetchGameList());
    }

    /// <summary>
    /// Waits on the callback-based NetworkManager.Get: both callbacks set done, and the loop yields
    /// one frame at a time until either has run.
    /// </summary>
    private IEnumerator FetchGameList()
    {
        string url = ConfigManager.Instance.GetServerUrl() + "/games.json";
        Debug.Log($"[AddGame] 获取游戏列表: {url}");
        ClearList();
        // The loading message stays until the request finishes, then the second ClearList removes
        // it.
        CreateInfoItem("正在获取游戏列表...");
        string json = null;
        bool done = false;
        NetworkManager.Instance.Get(url, (result) =>
        {
            json = result;
            done = true;
        }, (error) =>
        {
            Debug.LogError($"[AddGame] 获取失败: {error}");
            // On error json stays null, which leads to the unreachable-server message below.
            done = true;
        }, 0);
        while (!done) yield return null;
        ClearList();
        if (string.IsNullOrEmpty(json))
        {
            CreateInfoItem("无法获取游戏列表，请检查服务器地址");
            yield break;
        }
        ServerGameListResponse response = null;
        try
        {
            // Malformed JSON makes JsonUtility throw ArgumentException; it is swallowed so
            // response stays null and the empty-list message is shown instead.
            response = JsonUtility.FromJson<ServerGameListResponse>(json);
        }
        catch (ArgumentException)
        {
        }
        // A null response, a missing games array and an empty array all end with the same message.
        if (response?.games == null || response.games.Count == 0)
        {
            CreateInfoItem("服务器暂无可安装的游戏");
            yield break;
        }
        serverGames = response.games;
        RefreshList();
    }

    /// <summary>
    /// Example: server games a, b and c with b installed locally give rows for a and c only.
    /// </summary>
    private void RefreshList()
    {
        ClearList();
        GamesData localData = ConfigManager.Instance.GetGamesData();
        HashSet<string> localGameIds = new HashSet<string>();
        foreach (var lg in localData.games) localGameIds.Add(lg.id);

        int notInstalledCount = 0;
        foreach (var sg in serverGames)
        {
            if (!localGameIds.Contains(sg.id))
            {
                CreateListItem(sg);
                notInstalledCount++;
            }
        }
        // The server list is non-empty here, so zero rows means every server game is already
        // installed.
        if (notInstalledCount == 0)
        {
            CreateInfoItem("所有游戏已安装");
        }
    }

    /// <summary>
    /// Unity defers Destroy to the end of the current frame, so the old children are still under
    /// listContainer for the rest of this frame.
    /// </summary>
    private void ClearList()
    {
        foreach (Transform child in listContainer)
            Destroy(child.gameObject);
    }

    /// <summary>
    /// The prefab must carry a ServerGameItem; its click reports back through OnInstallClick with
    /// the id and name passed here.
    /// </summary>
    private void CreateListItem(ServerGameEntry sg)
    {
        GameObject item = Instantiate(itemPrefab, listContainer);
        item.name = "Item_" + sg.id;
        ServerGameItem itemComponent = item.GetComponent<ServerGameItem>();
        itemComponent.Initialize(sg.id, sg.name, sg.description, OnInstallClick);
    }

    private void CreateInfoItem(string message)
    {
        // Built in code rather than from the prefab; the RectTransform lets the layout group place
        // it like the other rows.
        GameObject item = new GameObject("Info", typeof(RectTransform));
        item.transform.SetParent(listContainer, false);
        LayoutElement le = item.AddComponent<LayoutElement>();
        // The layout group controls child heights, so this preferred height is what sets the row
        // to 50.
        le.preferredHeight = 50;
        RectTransform rt = item.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(0, 50);
        Text text = item.AddComponent<Text>();
        text.text = message;
        text.font = defaultFont;
        text.fontSize = 16;
        text.alignment = TextAnchor.MiddleCenter;
        text.color = Color.gray;
    }

    /// <summary>
    /// Only creates the empty folder and registers the game at version 0.0.0 with no update flag;
    /// no files are downloaded here.
    /// </summary>
    private void OnInstallClick(string gameId, string gameName)
    {
        string gamePath = ConfigManager.Instance.GetDefaultGamePath(gameId);
        Directory.CreateDirectory(gamePath);

        GameInfo newGame = new GameInfo
        {
            id = gameId,
            name = gameName,
            path = gamePath,
            localVersion = "0.0.0",
            lastUpdated = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            hasUpdate = false
        };
        ConfigManager.Instance.AddGame(newGame);

        // LoadScene replaces the current scene, so the selection is handed over through the static
        // NavigationData.
        NavigationData.SelectedGameId = gameId;
        SceneManager.LoadScene("Main");
    }

    private void OnBackClick()
    {
        SceneManager.LoadScene("Main");
    }
}
