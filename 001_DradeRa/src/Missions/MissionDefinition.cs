/*
 * Serializable mission content. MissionItemLine pairs a label, an amount and an optional icon.
 * MissionDefinition is a ScriptableObject holding identity, briefing, completion and portrait
 * data, including item line arrays for requirements and collected items. Its getters only read the
 * serialized values, returning empty arrays in place of null ones.
 */
using System;
using UnityEngine;

#nullable enable

namespace DradeRa.Missions
{
    /// <summary>
    /// A default instance has a null label, a zero amount and no icon.
    /// </summary>
    [Serializable]
    public struct MissionItemLine
    {
        [SerializeField]
        private string label;

        [SerializeField]
        private int amount;

        [SerializeField]
        private Texture2D? icon;

        public string Label => label;
        public int Amount => amount;
        public Texture2D? Icon => icon;

        public MissionItemLine(string itemLabel, int itemAmount, Texture2D? itemIcon = null)
        {
            label = itemLabel;
            // The clamp applies only on this constructor path, so new MissionItemLine("Wood", -3)
            // has Amount 0. Amounts entered in the inspector are written straight to the field and
            // skip it.
            amount = Mathf.Max(0, itemAmount);
            icon = itemIcon;
        }
    }

    /// <summary>
    /// Designer-authored mission copy and presentation data.
    /// </summary>
    [CreateAssetMenu(
        menuName = "DradeRa/Missions/Mission Definition",
        fileName = "MissionDefinition")]
    public sealed class MissionDefinition : ScriptableObject
    {
        [Header("Identity")]
        [SerializeField]
        private string missionId;

        [SerializeField]
        private string shortTitle;

        [SerializeField]
        private string title;

        [SerializeField]
        [TextArea(2, 4)]
        private string description;

        /// <summary>
        /// This holds another mission's id as plain text; this class does no lookup or validation
        /// of it.
        /// </summary>
        [SerializeField]
        private string nextMissionId;

        [Header("Briefing")]
        [SerializeField]
        private string objective;

        [SerializeField]
        private string objectiveHint;

        [SerializeField]
        private MissionItemLine[] requirements = Array.Empty<MissionItemLine>();

        [SerializeField]
        private string rewardTitle;

        [SerializeField]
        private string rewardDetail;

        [Header("Completion")]
        [SerializeField]
        private string completionHeadline;

        /// <summary>
        /// fromStage and toStage are paired by name with fromStagePortrait and toStagePortrait
        /// under Presentation.
        /// </summary>
        [SerializeField]
        private string fromStage;

        [SerializeField]
        private string toStage;

        [SerializeField]
        private MissionItemLine[] collected = Array.Empty<MissionItemLine>();

        /// <summary>
        /// Any of these textures may be left unassigned, so readers must handle null.
        /// </summary>
        [Header("Presentation")]
        [SerializeField]
        private Texture2D? portrait;

        [SerializeField]
        private Texture2D? fromStagePortrait;

        [SerializeField]
        private Texture2D? toStagePortrait;

        [SerializeField]
        private Texture2D? objectiveIcon;

        [SerializeField]
        private Texture2D? rewardIcon;

        public string MissionId => missionId;
        public string ShortTitle => shortTitle;
        public string Title => title;
        public string Description => description;
        public string NextMissionId => nextMissionId;
        public string Objective => objective;
        public string ObjectiveHint => objectiveHint;
        /// <summary>
        /// This returns the stored array itself, so a caller that writes into it changes this
        /// definition's items.
        /// </summary>
        public MissionItemLine[] Requirements => requirements ?? Array.Empty<MissionItemLine>();
        public string RewardTitle => rewardTitle;
        public string RewardDetail => rewardDetail;
        public string CompletionHeadline => completionHeadline;
        public string FromStage => fromStage;
        public string ToStage => toStage;
        public MissionItemLine[] Collected => collected ?? Array.Empty<MissionItemLine>();
        public Texture2D? Portrait => portrait;
        public Texture2D? FromStagePortrait => fromStagePortrait;
        public Texture2D? ToStagePortrait => toStagePortrait;
        public Texture2D? ObjectiveIcon => objectiveIcon;
        public Texture2D? RewardIcon => rewardIcon;
    }
}
