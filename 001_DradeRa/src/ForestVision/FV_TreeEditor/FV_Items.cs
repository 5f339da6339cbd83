/*
 * Empty MonoBehaviour; it declares no fields or behaviour.
 */
using UnityEngine;

namespace ForestVision.FV_TreeEditor
{
    public class FV_Items : MonoBehaviour
    {
    }
}
