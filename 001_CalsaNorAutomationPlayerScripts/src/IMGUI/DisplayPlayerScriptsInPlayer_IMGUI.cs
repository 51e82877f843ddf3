/*
 * Sets up fixed screen rectangles for a menu button and a scroll view placed beneath it.
 */
using UnityEngine;

namespace CalsaNor.Automation.PlayerScripts.IMGUI
{ 
    public partial class DisplayPlayerScriptsInPlayer_IMGUI : MonoBehaviour
    {
        private Rect showMenuButtonRect;
        private Rect scrollViewRect;

        public DisplayPlayerScriptsInPlayer_IMGUI()
        {
            showMenuButtonRect = new Rect(200 * 4 + 300, 0, 100, 25);

            // Both rectangles end at x 1200, and y 25 sits just under the 25-high button.
            scrollViewRect = new Rect(150 * 4 + 350, 25, 250, 200);
        }
    }

    public class DontDestroyOnSceneChange : MonoBehaviour { }
}
