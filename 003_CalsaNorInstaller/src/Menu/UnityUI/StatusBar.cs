/*
 * Shows the latest CentralEvents status message in a text label, while the bar is enabled.
 */
using CalsaNor.Installer.CentralService;
using TMPro;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class StatusBar : MonoBehaviour
    {
        [SerializeField] private TMP_Text statusText;

        private void OnEnable()
        {
            // Subscribed only while the bar is enabled, so messages sent while it is disabled are
            // lost.
            CentralEvents.statusUpdate += statusUpdated;
        }

        private void OnDisable()
        {
            CentralEvents.statusUpdate -= statusUpdated;
        }

        private void statusUpdated(string status)
        {
            statusText.text = status;
        }
    }
}
