/*
 * On Start, fills a UI Text with "V:", the application version and three fixed suffixes, of which
 * only the config one is non-empty; version 1.2 shows "V:1.2_Release".
 */
using UnityEngine;
using UnityEngine.UI;

namespace CalsaNor.Automation.Utility.BuiltPlayerUtils
{
    public class DisplayAppVersion : MonoBehaviour
    {
        /// <summary>
        /// Start writes to this reference with no null check, so a Text must be assigned.
        /// </summary>
        [SerializeField] private Text appVersionText;

        private void Start()
        {
            appVersionText.text = getVersionString();
        }

        private string getVersionString()
        {
            return "V:" + Application.version + configString() + unitTestString() + playerScriptString();
        }

        private string configString()
        {
            return "_Release";
        }

        private string unitTestString()
        {
            return "";
        }

        private string playerScriptString()
        {
            return "";
        }
    }
}
