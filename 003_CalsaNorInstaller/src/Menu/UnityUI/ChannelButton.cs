/*
 * Shows one channel's name. Its ID is the channel name, which ChannelArea uses to restore the
 * selection after a rebuild, and selecting it asks the area to show that channel.
 */
using CalsaNor.Installer.Model;
using TMPro;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class ChannelButton : ChannelButton_Base
    {
        [SerializeField] private TMP_Text channelName;
        private ChannelData_Linked linkedChannelData;
        public override string buttonID => linkedChannelData.channelName;

        public void setChannelDetails(ChannelData_Linked linkedChannelData)
        {
            this.linkedChannelData = linkedChannelData;
            channelName.text = linkedChannelData.channelName;
        }

        /// <summary>
        /// Only the switch to on shows the channel. Turning the toggle off does nothing.
        /// </summary>
        public void channelSelected(bool isSelected)
        {
            if (isSelected)
            {
                parentChannelArea.showChannel(linkedChannelData);
            }
        }
    }
}
