/*
 * Shows a fixed notice that player scripts are not included, scaled to the screen width.
 */
using UnityEngine;

namespace CalsaNor.Automation.PlayerScripts.IMGUI
{
    public class ShowCompileStatus : MonoBehaviour
    {
        private void OnGUI()
        {
            float screenRatio = Screen.width / 1200f;
            var scaleVector = new Vector3(screenRatio, screenRatio, 1f);
            GUI.matrix = Matrix4x4.TRS(new Vector3(0, 0, 0), Quaternion.identity, scaleVector);

            // Ending at x 1200, the label sits against the right edge of the 1200-unit layout.
            GUI.Label(new Rect(1000, 20, 200, 20), "Player Scripts not included");
        }
    }
}
