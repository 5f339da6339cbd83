// Stand-in for the engine: LayerMask, written from the game's calls. A 32-bit layer mask.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct LayerMask
    {
        int m_Mask;

        public int value { get => m_Mask; set => m_Mask = value; }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
    }
}
