/*
 * Builds the channel list each time CentralEvents reports new linked channels. The selected
 * button's ID is saved first. Then a button is made for each channel, a settings button is added
 * at the end, the old buttons are destroyed, and the selection is restored by ID. The buttons call
 * showChannel or showSettings, which pass the request on to DownloadArea.
 */
using System.Collections.Generic;
using System.Linq;
using CalsaNor.Installer.CentralService;
using CalsaNor.Installer.Model;
using UnityEngine;
using UnityEngine.UI;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public class ChannelArea : MonoBehaviour
    {
        [SerializeField] private RectTransform channelContentPanel;
        [SerializeField] private ChannelButton channelButtonPrefab;
        [SerializeField] private SettingsButton settingsButtonPrefab;

        [SerializeField] private DownloadArea downloadArea;
        /// <summary>
        /// Taken from this object in Awake, before OnEnable subscribes, so it is set before any
        /// update arrives.
        /// </summary>
        private ToggleGroup toggleGroup;

        private void Awake()
        {
            toggleGroup = GetComponent<ToggleGroup>();
        }

        private void OnEnable()
        {
            CentralEvents.linkedChannelsUpdated += linkedChannelsUpdated;
        }

        private void OnDisable()
        {
            CentralEvents.linkedChannelsUpdated -= linkedChannelsUpdated;
        }

        public void showSettings()
        {
            downloadArea.showSettings();
        }

        public void showChannel(ChannelData_Linked linkedChannelData)
        {
            downloadArea.showChannel(linkedChannelData);
        }

        /// <summary>
        /// Each toggle is unregistered from the group before destruction. DestroyImmediate removes
        /// the buttons at once, so the later GetComponentsInChildren lookup sees only the new
        /// buttons; a deferred Destroy would leave the old ones as children until the end of the
        /// frame.
        /// </summary>
        private void clearOldButtons(List<GameObject> gameObjectsToDelete)
        {
            foreach (var gameObject in gameObjectsToDelete)
            {
                if (gameObject.TryGetComponent<Toggle>(out Toggle toggle))
                {
                    toggleGroup.UnregisterToggle(toggle);
                }

                DestroyImmediate(gameObject.gameObject);
            }
        }

        private void linkedChannelsUpdated(ChannelData_Linked[] linkedChannels)
        {
            string previousChannelSelectionID = null;

            Toggle existingActiveToggle = toggleGroup.GetFirstActiveToggle();

            if (existingActiveToggle != null &&
                existingActiveToggle.TryGetComponent<ChannelButton_Base>(out ChannelButton_Base existingActiveChannel))
            {
                previousChannelSelectionID = existingActiveChannel.buttonID;
            }

            // The old children are collected before the new buttons are added, so only the old
            // ones are removed.
            List<GameObject> gameObjectsToDelete = new List<GameObject>();
            foreach (Transform child in channelContentPanel)
            {
                gameObjectsToDelete.Add(child.gameObject);
            }

            foreach (ChannelData_Linked linkedChannel in linkedChannels)
            {
                ChannelButton newButton = Instantiate(channelButtonPrefab, channelContentPanel, false);
                newButton.setChannelDetails(linkedChannel);
                Toggle newButtonToggle = newButton.GetComponent<Toggle>();
                newButtonToggle.group = toggleGroup;
                toggleGroup.RegisterToggle(newButtonToggle);
            }

            SettingsButton newSettingsButton = Instantiate(settingsButtonPrefab, channelContentPanel, false);
            Toggle newSettingsToggle = newSettingsButton.GetComponent<Toggle>();
            newSettingsToggle.group = toggleGroup;
            toggleGroup.RegisterToggle(newSettingsToggle);
            
            
            clearOldButtons(gameObjectsToDelete);

            // If the saved ID matches no new button, for example because the channel was removed,
            // no toggle is switched on.
            if (previousChannelSelectionID != null)
            {
                ChannelButton_Base[] channels = channelContentPanel.GetComponentsInChildren<ChannelButton_Base>();

                foreach (ChannelButton_Base channel in channels)
                {
                    if (channel.buttonID == previousChannelSelectionID)
                    {
                        channel.GetComponent<Toggle>().isOn = true;
                        break;
                    }
                }
            }
            else
            {
                // The settings button is always created, so this never finds an empty list. With
                // no channels, the settings button is selected.
                channelContentPanel.GetComponentsInChildren<ChannelButton_Base>().First().GetComponent<Toggle>().isOn =
                    true;
            }
        }
    }
}
