/*
 * Exposes music and ambience volume and mute settings as static properties stored through
 * SyncedPlayerPrefs. Every setter path that stores a value raises Changed afterwards, and the
 * Effective properties report 0 while the matching mute flag is set. Only the mute setters call
 * SyncedPlayerPrefs.Save themselves; the volume setters leave that to Save().
 */
using DradeRa.Persistence;
using UnityEngine;

namespace DradeRa.Audio
{
    /// <summary>
    /// User-facing mix controls stored as clear 0-1 values.
    /// </summary>
    public static class FantasyAudioSettings
    {
        private const string MusicVolumeKey = "DradeRa.Audio.MusicVolume";
        private const string MusicMutedKey = "DradeRa.Audio.MusicMuted";
        private const float DefaultMusicVolume = 0.7f;

        /// <summary>
        /// Raised after a setting is stored; AdaptiveMusicController recomputes its source volumes
        /// from it.
        /// </summary>
        public static event System.Action Changed;

        public static float AmbienceVolume
        {
            // Clamping on read keeps an out-of-range stored value within 0-1; 0.65 is the fallback
            // passed for a missing key.
            get => Mathf.Clamp01(SyncedPlayerPrefs.GetFloat("DradeRa.Audio.AmbienceVolume", 0.65f));
            set
            {
                SyncedPlayerPrefs.SetFloat("DradeRa.Audio.AmbienceVolume", Mathf.Clamp01(value));
                Changed?.Invoke();
            }
        }

        public static bool AmbienceMuted
        {
            get => SyncedPlayerPrefs.GetInt("DradeRa.Audio.AmbienceMuted", 0) != 0;
            set
            {
                SyncedPlayerPrefs.SetInt("DradeRa.Audio.AmbienceMuted", value ? 1 : 0);
                SyncedPlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        public static float EffectiveAmbienceVolume => AmbienceMuted ? 0f : AmbienceVolume;

        public static float MusicVolume
        {
            get => Mathf.Clamp01(SyncedPlayerPrefs.GetFloat(MusicVolumeKey, DefaultMusicVolume));
            set
            {
                float clamped = Mathf.Clamp01(value);
                // Ignore microscopic float round-trips so an unchanged
                // value does not raise Changed.
                if (Mathf.Approximately(clamped, MusicVolume))
                {
                    return;
                }
                SyncedPlayerPrefs.SetFloat(MusicVolumeKey, clamped);
                Changed?.Invoke();
            }
        }

        public static bool MusicMuted
        {
            get => SyncedPlayerPrefs.GetInt(MusicMutedKey, 0) != 0;
            set
            {
                // Both music setters return early when nothing changes, unlike the ambience
                // setters, so repeated assignments neither write nor raise Changed.
                if (value == MusicMuted)
                {
                    return;
                }
                SyncedPlayerPrefs.SetInt(MusicMutedKey, value ? 1 : 0);
                SyncedPlayerPrefs.Save();
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Muting leaves the stored volume untouched, so unmuting restores the previous level.
        /// </summary>
        public static float EffectiveMusicVolume => MusicMuted ? 0f : MusicVolume;

        public static void ToggleMusicMute() => MusicMuted = !MusicMuted;
        public static void Save() => SyncedPlayerPrefs.Save();
    }
}
