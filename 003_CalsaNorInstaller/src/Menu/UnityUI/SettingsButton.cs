/*
 * The final list entry. Its fixed "Settings" ID lets ChannelArea restore the selection, and
 * selecting it opens the settings menu.
 */
namespace CalsaNor.Installer.Menu.UnityUI
{
    public class SettingsButton : ChannelButton_Base
    {
        public override string buttonID => "Settings";

        public void settingsSelected(bool isSelected)
        {
            if (isSelected)
            {
                parentChannelArea.showSettings();
            }
        }
    }
}
