/*
 * Declares an empty component type with no behaviour of its own.
 */
using CalsaNor.Automation;
using UnityEngine;

namespace CalsaNor.Automation.PlayerScripts
{
    public class PlayerScriptRunner : MonoBehaviour
    {

    }
}
