/*
 * Main-scene list of configured games, rebuilt from ConfigManager on start and on request, with
 * buttons that switch to the Settings or AddGame scene or quit. Selecting a game replaces any open
 * detail panel with a new GameDetailPanel placed under the first Canvas found. On start, a game id
 * left in NavigationData opens that game's details once and is then cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class GameListPanel : MonoBehaviour
{
    [SerializeField] private Transform content;
    [SerializeField] private GameObject gameItemPrefab;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button addGameButton;
    [SerializeField] private Button quitButton;
    
    [SerializeField] private GameObject detailPanelPrefab;
    
    private GameObject currentDetailPanel;
    /// <summary>
    /// Rows made by RefreshList, kept so the next refresh can destroy them before rebuilding.
    /// </summary>
    private List<GameObject> gameItems = new List<GameObject>();
    
    private void Start()
    {
        settingsButton.onClick.AddListener(OnSettingsClick);
        addGameButton.onClick.AddListener(OnAddGameClick);
        quitButton.onClick.AddListener(QuitGame);
        
        RefreshList();

        // 从"更新细节"面板{游戏首页}返回: 自动进入该游戏的详情页
        if (!string.IsNullOrEmpty(NavigationData.SelectedGameId))
        {
            GameInfo target = ConfigManager.Instance.GetGame(NavigationData.SelectedGameId);
            if (target != null)
            {
                OnGameSelected(target);
            }
            // Cleared even when no game matches the id, so the detail page opens at most once per
            // arrival.
            NavigationData.SelectedGameId = null;
        }
    }
    
    public void RefreshList()
    {
        foreach (var item in gameItems)
        {
            Destroy(item);
        }
        gameItems.Clear();
        
        var games = ConfigManager.Instance.GetGamesData().games;
        foreach (var game in games)
        {
            GameObject item = Instantiate(gameItemPrefab, content);
            item.GetComponent<GameListItem>().Initialize(game);
            // Each row starts its own update check, so one refresh fires one check per configured
            // game.
            item.GetComponent<GameListItem>().UpdateStatus();
            gameItems.Add(item);
        }
    }
    
    private void OnSettingsClick()
    {
        SceneManager.LoadScene("Settings");
    }
    
    private void OnAddGameClick()
    {
        SceneManager.LoadScene("AddGame");
    }
    
    private void QuitGame()
    {
        Application.Quit();
    }
    
    public void OnGameSelected(GameInfo game)
    {
        // Only one detail panel exists at a time; destroying the old one runs its OnDestroy, which
        // detaches its UpdateManager handlers.
        if (currentDetailPanel != null)
        {
            Destroy(currentDetailPanel);
        }
        
        // 创建并初始化详情面板
        if (detailPanelPrefab != null)
        {
            Canvas canvas = FindObjectOfType<Canvas>();
            // With no Canvas in the scene the panel is created at the scene root.
            Transform parent = canvas != null ? canvas.transform : null;
            currentDetailPanel = Instantiate(detailPanelPrefab, parent);
            GameDetailPanel panel = currentDetailPanel.GetComponent<GameDetailPanel>();
            if (panel != null)
            {
                panel.Initialize(game);
            }
        }
    }
}
