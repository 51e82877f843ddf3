/*
 * Writes the application's version string into a text label on Awake.
 */
using TMPro;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class DisplayVersion : MonoBehaviour
    {
        [SerializeField] private TMP_Text versionText;

        private void Awake()
        {
            versionText.text = Application.version;
        }
    }
}
