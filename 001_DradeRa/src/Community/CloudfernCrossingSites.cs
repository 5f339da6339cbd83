/*
 * Stores a crossing's trunk end points and optional bank anchors as a Unity asset, with IsValid
 * checking that they form a bounded crossing.
 */
using UnityEngine;

namespace DradeRa.Community
{
    public sealed class CloudfernCrossingSites : ScriptableObject
    {
        [SerializeField] Vector3 start;
        [SerializeField] Vector3 finish;
        [SerializeField] bool hasBankAnchors;
        [SerializeField] Vector3 startBank;
        [SerializeField] Vector3 finishBank;
        public Vector3 Start { get { return start; } }
        public Vector3 Finish { get { return finish; } }
        public bool HasBankAnchors { get { return hasBankAnchors; } }
        /// <summary>
        /// Without bank anchors, the bank positions fall back to the trunk ends.
        /// </summary>
        public Vector3 StartBank { get { return hasBankAnchors ? startBank : start; } }
        public Vector3 FinishBank { get { return hasBankAnchors ? finishBank : finish; } }
        public bool IsValid
        { get { return Finite(start) && Finite(finish) && Vector3.Distance(start, finish) >= 30f && Vector3.Distance(start, finish) <= 50f && (!hasBankAnchors || (Finite(startBank) && Finite(finishBank) && Vector3.Distance(startBank, start) <= 9f && Vector3.Distance(finishBank, finish) <= 4f)); } }
        static bool Finite(Vector3 p) { return float.IsFinite(p.x) && float.IsFinite(p.y) && float.IsFinite(p.z); }
    }
}
