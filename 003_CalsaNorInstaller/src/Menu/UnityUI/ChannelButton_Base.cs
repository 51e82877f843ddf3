/*
 * Gives channel and settings buttons their parent ChannelArea, found in Awake, and a buttonID that
 * identifies a selection across rebuilds.
 */
using CalsaNor.Installer.Model;
using TMPro;
using UnityEngine;

namespace CalsaNor.Installer.Menu.UnityUI
{
    public abstract class ChannelButton_Base : MonoBehaviour
    {
        protected ChannelArea parentChannelArea;
        public abstract string buttonID { get; }

        protected virtual void Awake()
        {
            parentChannelArea = GetComponentInParent<ChannelArea>();
        }
    }
}
