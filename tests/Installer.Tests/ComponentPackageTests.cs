/*
 * Checks that the PlayerScripts object carries its three components, and what the player-script
 * and version displays draw on screen.
 */
using CalsaNor.Automation.PlayerScripts;
using CalsaNor.Automation.PlayerScripts.IMGUI;
using UnityEngine;
using Xunit;

namespace Installer.Tests
{
    public class ComponentPackageTests : LauncherTest
    {
        [Fact]
        public void ShowCompileStatusDrawsItsLabelAtTheRightEdgeScaledToTheScreenWidth()
        {
            var playerScripts = Find("PlayerScripts");
            Assert.NotNull(playerScripts.GetComponent<PlayerScriptRunner>());
            Assert.NotNull(playerScripts.GetComponent<DisplayPlayerScriptsInPlayer_IMGUI>());
            Assert.NotNull(playerScripts.GetComponent<DontDestroyOnSceneChange>());
            Assert.Contains("GUI label \"Player Scripts not included\" at x 1000..1200, y 20..40", Screen());

            // The label scales by the width ratio of 2, though the height only grows from 800 to
            // 1350: x 1000..1200 becomes 2000..2400 and y 20..40 becomes 40..80.
            UnityEngine.Screen.SetResolution(2400, 1350, false);
            try
            {
                // One frame resends OnGUI, so the drawn labels follow the new size.
                Player.RunFrame();
                Assert.Contains("GUI label \"Player Scripts not included\" at x 2000..2400, y 40..80", Screen());
            }
            finally
            {
                // The screen size is shared, so it goes back to 1200 by 800 even when an assert
                // fails.
                UnityEngine.Screen.SetResolution(1200, 800, false);
            }
        }

        [Fact]
        public void DisplayAppVersionShowsTheReleaseVersion()
        {
            Assert.Contains($"AppVersion \"V:{Application.version}_Release\"", Screen());
        }
    }
}
