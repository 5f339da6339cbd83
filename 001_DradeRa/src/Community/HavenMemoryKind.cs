/*
 * Kinds of Haven memory with distinct explicit values from 0 to 12.
 */
namespace DradeRa.Community
{
    public enum HavenMemoryKind
    {
        FirstCamp = 0,
        FirstCloudFarFriends = 1,
        IslandMeetingMark = 2,
        RestoredGatheringPlace = 3,
        DawnBreakfast = 4,
        FernDayOut = 5,
        FirstVolcanoTrip = 6,
        VolcanoMeetingMarker = 7,
        IslandPicnic = 8,
        MidnightFamilyGift = 9,
        /// <summary>
        /// The three tradition memories follow HavenCommunityTradition's order, so tradition t
        /// lines up with memory 10 + t.
        /// </summary>
        DawnBreakfastTradition = 10,
        StoryNightTradition = 11,
        HavenMealTradition = 12,
    }
}
