/*
 * Empty MonoBehaviour: it declares no fields or methods of its own.
 */
using UnityEngine;

namespace TabsFreePlacement
{
    public class AirHeld : MonoBehaviour
    {
    }
}
