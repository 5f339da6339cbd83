/*
 * Shows a small on-screen snow panel that the toggle key opens and closes. OnGUI shows the
 * manager's snow line and amount. A slider writes the amount back through SetGlobalSnowAmount, and
 * a button clears the tracks.
 */
using UnityEngine;

namespace DradeRa.Snow
{
    public sealed class SnowDebugPanel : MonoBehaviour
    {
        [SerializeField] private KeyCode toggleKey = KeyCode.F8;
        [SerializeField] private SnowManager manager;
        [SerializeField] private bool visible;

        public void Configure(SnowManager value) => manager = value;

        private void Update()
        {
            if (Input.GetKeyDown(toggleKey)) visible = !visible;
        }

        private void OnGUI()
        {
            if (!visible || manager == null || manager.Profile == null) return;
            GUILayout.BeginArea(new Rect(18f, 18f, 280f, 168f), GUI.skin.box);
            GUILayout.Label("Fantasy Snow Lite");
            GUILayout.Label($"Snow line: {manager.Profile.SnowLineHeight:0.0}m");
            GUILayout.Label($"Snow amount: {manager.SnowAmount:0.00}");
            var value = GUILayout.HorizontalSlider(manager.SnowAmount, 0f, 1f);
            // OnGUI runs several times per frame for layout and repaint, so the setter is called
            // only when the slider actually moved.
            if (!Mathf.Approximately(value, manager.SnowAmount)) manager.SetGlobalSnowAmount(value);
            if (GUILayout.Button("Clear Local Tracks")) manager.ClearTracks();
            GUILayout.Label("F8 closes this panel");
            GUILayout.EndArea();
        }
    }
}
