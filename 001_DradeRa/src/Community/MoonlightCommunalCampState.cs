/*
 * Serializable save record for the communal camp build: a stage plus quiet-space, pack-collected
 * and pack-delivered flags, stored as JSON through Unity's JsonUtility. Reads, writes and
 * mutations all check the same consistency rules, so an inconsistent record is refused rather than
 * loaded or saved. Version 1 records without the timber fields are upgraded on read.
 */
using System;
using UnityEngine;

namespace DradeRa.Community
{
    [Serializable]
    public sealed class MoonlightCommunalCampState
    {
        public const int CurrentVersion = 2;
        public const int TimberCost = 6;
        [SerializeField] private int version;
        [SerializeField] private MoonlightCampBuildStage stage;
        // True only after the original tipi and Moonlight's quiet space are checked.
        [SerializeField] private bool quietSpaceChecked;
        // The player brings every required timber in one trip.
        [SerializeField] private bool timberPackCollected;
        [SerializeField] private bool timberPackDelivered;
        public bool TimberPackCollected => timberPackCollected;
        public bool TimberPackDelivered => timberPackDelivered;
        public bool QuietSpaceChecked => quietSpaceChecked;
        public MoonlightCampBuildStage Stage => stage;
        public bool IsComplete => stage == MoonlightCampBuildStage.Complete;

        public static MoonlightCommunalCampState Create() => new() { version = CurrentVersion, stage = MoonlightCampBuildStage.Unstarted };

        /// <summary>
        /// Stage must be a defined value. The quiet check may be set only from TimberRaised onward,
        /// and Complete requires it.
        /// </summary>
        private bool ValidCore() => Enum.IsDefined(typeof(MoonlightCampBuildStage), stage) && (!quietSpaceChecked || (int)stage >= (int)MoonlightCampBuildStage.TimberRaised) && (stage != MoonlightCampBuildStage.Complete || quietSpaceChecked);
        /// <summary>
        /// Adds the timber rules: delivered implies collected, Unstarted has no pack, and
        /// TimberRaised or later must have the pack delivered.
        /// </summary>
        private bool Valid() => version == CurrentVersion && ValidCore() && (!timberPackDelivered || timberPackCollected) && (stage != MoonlightCampBuildStage.Unstarted || !timberPackCollected) && ((int)stage < (int)MoonlightCampBuildStage.TimberRaised || timberPackDelivered);
        public static bool TryRead(string json, out MoonlightCommunalCampState state)
        {
            // Empty or whitespace JSON yields a fresh Unstarted record and a true result.
            state = null; if (string.IsNullOrWhiteSpace(json)) { state = Create(); return true; }
            try
            {
                // Upgrade example: a version 1 record at TimberRaised gets both pack flags set
                // true. One at SiteChosen gets both false and still needs its pack fetched.
                var decoded = JsonUtility.FromJson<MoonlightCommunalCampState>(json); var legacy = decoded != null && decoded.version == 1 && !json.Contains("\"timberPackCollected\"") && !json.Contains("\"timberPackDelivered\"") && decoded.ValidCore(); if (legacy) { decoded.version = CurrentVersion; decoded.timberPackDelivered = decoded.timberPackCollected = (int)decoded.stage >= (int)MoonlightCampBuildStage.TimberRaised; }
                if (decoded != null && decoded.Valid()) { state = decoded; return true; }
            }
            catch (ArgumentException) { }
            return false;
        }
        public string ToJson() { if (!Valid()) throw new InvalidOperationException("Invalid communal camp record; preserve the saved source."); return JsonUtility.ToJson(this); }
        public bool TryConfirmQuietSpace() { if (!Valid() || stage != MoonlightCampBuildStage.TimberRaised || quietSpaceChecked) return false; quietSpaceChecked = true; return true; }
        public bool TryCollectTimberPack() { if (!Valid() || stage != MoonlightCampBuildStage.SiteChosen || timberPackCollected) return false; timberPackCollected = true; return true; }
        public bool TryDeliverTimberPack() { if (!Valid() || stage != MoonlightCampBuildStage.SiteChosen || !timberPackCollected || timberPackDelivered) return false; timberPackDelivered = true; return true; }
        public bool TryAdvance(MoonlightCampBuildStage expected)
        {
            // Advances exactly one enum step, and only from the expected stage. Leaving SiteChosen
            // needs the pack delivered, and leaving TimberRaised needs the quiet check.
            if (!Valid() || stage != expected || IsComplete || (expected == MoonlightCampBuildStage.SiteChosen && !timberPackDelivered) || (expected == MoonlightCampBuildStage.TimberRaised && !quietSpaceChecked)) return false;
            stage = stage + 1; return true;
        }
    }
}
