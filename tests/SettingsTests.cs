/*
 * Drives the Settings scene inside a World: the server URL field starts at the World's server URL,
 * a saved URL is still shown after the scene restarts, saving an empty one logs 服务器地址不能为空 and
 * keeps the old URL, and 返回 leads to GameListPanel.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void Save_keeps_a_new_url_for_the_next_start_and_refuses_an_empty_one()
    {
        using (var world = new World())
        {
            world.Start("Settings");
            // The condition never holds, so this just lets the scene run for 0.1 seconds before
            // the field is read.
            World.Run(() => false, 0.1f);
            Assert.Equal(world.Server.Url, GameObject.Find("ServerUrlInput").GetComponent<InputField>().text);

            Host.TypeText("ServerUrlInput", "http://127.0.0.1:1/cdn");
            Assert.True(Host.Click("保存"));
            world.Start("Settings");
            World.Run(() => false, 0.1f);
            Assert.Equal("http://127.0.0.1:1/cdn", GameObject.Find("ServerUrlInput").GetComponent<InputField>().text);

            Host.TypeText("ServerUrlInput", "");
            Host.Click("保存");
            Assert.True(World.HasLog("服务器地址不能为空"));
            world.Start("Settings");
            World.Run(() => false, 0.1f);
            Assert.Equal("http://127.0.0.1:1/cdn", GameObject.Find("ServerUrlInput").GetComponent<InputField>().text);

            Host.Click("返回");
            Assert.True(World.SceneUp<GameListPanel>());
        }
    }
}
