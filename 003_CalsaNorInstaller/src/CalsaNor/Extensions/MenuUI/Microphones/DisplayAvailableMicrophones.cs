/*
 * Declares a MonoBehaviour component that has no fields or methods of its own.
 */
using TMPro;
using UnityEngine;

namespace CalsaNor.Extensions.MenuUI.Microphones
{
    public class DisplayAvailableMicrophones : MonoBehaviour
    {
    }
}
