/*
 * Server-address settings screen: loads the stored URL into the input, saves non-empty edits
 * through ConfigManager and returns to Main.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class SettingsPanel : MonoBehaviour
{
    [SerializeField] private InputField serverUrlInput;
    [SerializeField] private Button saveButton;
    [SerializeField] private Button backButton;
    
    private void Start()
    {
        serverUrlInput.text = ConfigManager.Instance.GetServerUrl();
        
        saveButton.onClick.AddListener(OnSaveClick);
        backButton.onClick.AddListener(OnBackClick);
    }
    
    private void OnSaveClick()
    {
        string url = serverUrlInput.text;
        // Empty input is logged and rejected; other text is saved as typed, with no trimming or
        // format checks.
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogError("服务器地址不能为空");
            return;
        }
        
        ConfigManager.Instance.SetServerUrl(url);
        Debug.Log("服务器地址已保存: " + url);
    }
    
    private void OnBackClick()
    {
        SceneManager.LoadScene("Main");
    }
}
