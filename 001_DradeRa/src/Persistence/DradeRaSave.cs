using System;
using System.Collections.Generic;
using System.Linq;
using DradeRa.Atmosphere;
using DradeRa.Community;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;

/// <summary>
/// The game's save: five named slots over SyncedPlayerPrefs. Every progress key is scoped by
/// Key to the active slot ("DradeRa.SaveSlotV2.{slot}.{name}"), or, while a contract test runs,
/// to its isolated scope ("DradeRa.ContractTest.{scope}.{name}"), which never touches a slot.
/// </summary>
public static class DradeRaSave
{
    const int SlotCount = 5;
    const string ActiveSlotKey = "DradeRa.SaveSlots.Active";
    const string SlotPrefix = "DradeRa.SaveSlotV2.";
    const string ContractPrefix = "DradeRa.ContractTest.";
    const int ResidentSlots = 7;
    const int HavenWoodCapacity = 12;
    const int GaleFeedsToHatchling = 5;
    const int GaleHatchlingFeedsToYoung = 8;
    const int GaleNestMaterials = 5;
    const int GaleFishingLessonCatches = 3;
    const int GaleFishingMealGuests = 5;
    const int HearthItems = 11;
    const int HearthObservations = 8;
    const int HearthWarmthMask = 0b1110000;
    const FantasyFishSpecies DefaultFish = FantasyFishSpecies.Guppy;

    static string contractScope;

    [Serializable]
    sealed class WorldClockRecord
    {
        public float normalizedTime;
        public int elapsedDays;
    }

    /// <summary>What the menu shows for one slot.</summary>
    public sealed class SaveSlotInfo
    {
        public string Name { get; }
        public bool Exists { get; }
        public int ResidentCount { get; }

        public SaveSlotInfo(string name, bool exists, int residentCount)
        {
            Name = name;
            Exists = exists;
            ResidentCount = residentCount;
        }
    }

    // ---------------------------------------------------------------- slots and scope

    /// <summary>The selected slot, 0 to 4; a stored value out of range reads as 0.</summary>
    public static int ActiveSlotIndex
    {
        get
        {
            int slot = SyncedPlayerPrefs.GetInt(ActiveSlotKey, 0);
            return slot >= 0 && slot < SlotCount ? slot : 0;
        }
    }

    public static bool IsContractTestActive => contractScope != null;

    static string ScopePrefix(int slot) => contractScope != null
        ? ContractPrefix + contractScope + "."
        : SlotPrefix + slot + ".";

    static string Strip(string key) =>
        key.StartsWith("DradeRa.", StringComparison.Ordinal) ? key.Substring("DradeRa.".Length) : key;

    /// <summary>Scopes a base key ("DradeRa.Mission.Active") to the active slot or test scope.</summary>
    public static string Key(string key)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("A save key needs a name.", nameof(key));
        return ScopePrefix(ActiveSlotIndex) + Strip(key);
    }

    static string SlotKey(int slot, string key) => SlotPrefix + slot + "." + Strip(key);

    static void CheckSlot(int slot)
    {
        if (slot < 0 || slot >= SlotCount) throw new ArgumentOutOfRangeException(nameof(slot));
    }

    public static void SelectSlot(int slot)
    {
        CheckSlot(slot);
        SyncedPlayerPrefs.SetInt(ActiveSlotKey, slot);
        SyncedPlayerPrefs.Save();
    }

    static string DefaultSlotName(int slot) => "Slot " + (slot + 1);

    /// <summary>Trims the name; a blank name falls back to "Slot N".</summary>
    static string CleanName(int slot, string name)
    {
        name = name?.Trim();
        return string.IsNullOrEmpty(name) ? DefaultSlotName(slot) : name;
    }

    public static void RenameSlot(int slot, string name)
    {
        CheckSlot(slot);
        SyncedPlayerPrefs.SetString(SlotKey(slot, "DisplayName"), CleanName(slot, name));
        SyncedPlayerPrefs.Save();
    }

    public static string ActiveSlotName => GetSlotInfo(ActiveSlotIndex).Name;

    public static SaveSlotInfo GetSlotInfo(int slot)
    {
        CheckSlot(slot);
        string name = CleanName(slot, SyncedPlayerPrefs.GetString(SlotKey(slot, "DisplayName"), string.Empty));
        bool exists = SyncedPlayerPrefs.GetInt(SlotKey(slot, "Slot.HasProgress"), 0) == 1;
        int residents = 0;
        for (int i = 0; i < ResidentSlots; i++)
            if (SyncedPlayerPrefs.GetInt(SlotKey(slot, "Dragonette.Resident." + i), 0) == 1) residents++;
        return new SaveSlotInfo(name, exists, residents);
    }

    /// <summary>The active slot (or the running contract test's scope) holds progress.</summary>
    public static bool HasSave => SyncedPlayerPrefs.GetInt(Key("Slot.HasProgress"), 0) == 1;

    public static bool HasAnySave
    {
        get
        {
            for (int slot = 0; slot < SlotCount; slot++)
                if (GetSlotInfo(slot).Exists) return true;
            return false;
        }
    }

    /// <summary>Records that the active scope holds a game worth resuming.</summary>
    public static void MarkProgress()
    {
        SyncedPlayerPrefs.SetInt(Key("Slot.HasProgress"), 1);
        SyncedPlayerPrefs.Save();
    }

    /// <summary>
    /// Selects the slot, names it and clears its progress; other slots are not touched.
    /// The slot's controller settings stay, as they are preferences rather than progress.
    /// </summary>
    public static void StartNewGame(int slot, string name)
    {
        CheckSlot(slot);
        SelectSlot(slot);
        string prefix = SlotPrefix + slot + ".";
        foreach (FantasySaveTransfer.Entry entry in SyncedPlayerPrefs.Capture().entries)
            if (entry.key.StartsWith(prefix, StringComparison.Ordinal)
                && !entry.key.StartsWith(prefix + "Controller.", StringComparison.Ordinal))
                SyncedPlayerPrefs.DeleteKey(entry.key);
        ClearKnownProgress();
        SyncedPlayerPrefs.SetString(SlotKey(slot, "DisplayName"), CleanName(slot, name));
        MarkProgress();
    }

    /// <summary>Moves every later save read and write into an isolated scope of that name.</summary>
    public static void BeginIsolatedContractTest(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope)) throw new ArgumentException("A contract test needs a scope name.", nameof(scope));
        contractScope = scope.Trim();
    }

    public static void EndIsolatedContractTest()
    {
        contractScope = null;
    }

    // ---------------------------------------------------------------- known progress

    static IEnumerable<string> KnownKeys()
    {
        yield return "Fish.Raw";
        yield return "Fish.Cooked";
        yield return "Progress.CanonicalActivities";
        yield return "Progress.AllDragonettesCelebrated";
        yield return "Progress.RosieGlimmerStormMealTable";
        yield return "Progress.CommunitySwimming";
        yield return "Dragonette.Gale.FeedCount";
        yield return "Dragonette.Gale.HatchlingFeedCount";
        yield return "Dragonette.Gale.Grown";
        yield return "Dragonette.Gale.Young";
        yield return "Dragonette.Gale.Juvenile";
        yield return "Dragonette.Gale.NestMaterialMask";
        yield return "Dragonette.Gale.NestDelivered";
        yield return "Dragonette.Gale.FishingLessonStarted";
        yield return "Dragonette.Gale.FishingLessonCatchCount";
        yield return "Dragonette.Gale.FishingMealServedMask";
        yield return "Hearth.ColdHearthLit";
        yield return "Hearth.Collected";
        yield return "Hearth.Delivered";
        yield return "Hearth.Observations";
        yield return "Hearth.CarriedItem";
        yield return "HavenDomestic.WoodStock";
        yield return "HavenDomestic.WoodDelivered";
        yield return "HavenDomestic.WoodCarried";
        yield return "HavenDomestic.WoodRackBuilt";
        yield return "HavenDomestic.WoodHarvestTaught";
        yield return "HavenDomestic.WoodCollectedWithVioletCount";
        yield return "HavenDomestic.TeachMissionVioletBaseline";
        yield return "HavenDomestic.GroundMissionStartDelivered";
        yield return "HavenDomestic.FillMissionStartDelivered";
        yield return "HavenDomestic.FillMissionStartingCredit";
        yield return "HavenDomestic.LastDay";
        yield return "HavenDomestic.LastMealDay";
        yield return "CabinCat.Stage";
        yield return "MoonlightRecovery.Stage";
        yield return "Mission.FirstFlight.WindRing";
        yield return "Fish.RawSpecies";
        yield return "Fish.CookedSpecies";
        yield return "Hearth.BoostUntilGameHour";
        yield return "HavenDomestic.GroundWood";
        yield return "CabinCat.HungerSeconds";
        yield return "MoonlightRecovery.HungerSeconds";
        yield return "Mission.Active";
        yield return "World.Clock";
        yield return "Weather.State";
        yield return "Community.Occasions";
        yield return "Community.CampVisit";
        yield return "Community.JourneyParty";
        yield return "Community.CommunalCamp";
        yield return "Community.IslandTravel";
        yield return "HalloweenEvening.V1";
        yield return "Halloween.V1";
        yield return "Slot.HasProgress";
        for (int i = 0; i <= ResidentSlots; i++)
        {
            yield return "Dragonette.Hatched." + i;
            yield return "Dragonette.Resident." + i;
            yield return "Dragonette.ArrivalFeedCount." + i;
            yield return "Dragonette.GrowthFeedCount." + i;
            yield return "Dragonette.Hatchling." + i;
            yield return "Dragonette.Stage." + i;
            yield return "Dragonette.PendingWelcome." + i;
        }
    }

    /// <summary>
    /// Deletes every record this class keeps for the active scope, and the accepted, completed
    /// and active marks of every mission under Resources/Missions.
    /// </summary>
    public static void ClearKnownProgress()
    {
        foreach (string name in KnownKeys())
            SyncedPlayerPrefs.DeleteKey(Key(name));
        foreach (string missionId in KnownMissionIds())
        {
            SyncedPlayerPrefs.DeleteKey(Key("Mission.Accepted." + missionId));
            SyncedPlayerPrefs.DeleteKey(Key("Mission.Complete." + missionId));
        }
        SyncedPlayerPrefs.Save();
    }

    static IEnumerable<string> KnownMissionIds()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var mission in Resources.LoadAll<DradeRa.Missions.MissionDefinition>("Missions"))
            if (mission != null && !string.IsNullOrEmpty(mission.MissionId)) ids.Add(mission.MissionId);
        return ids;
    }

    static int GetInt(string name, int fallback = 0) => SyncedPlayerPrefs.GetInt(Key(name), fallback);
    static void SetInt(string name, int value) => SyncedPlayerPrefs.SetInt(Key(name), value);
    static bool GetFlag(string name) => GetInt(name) == 1;
    static void SetFlag(string name) { SetInt(name, 1); Commit(); }
    static void Commit() => SyncedPlayerPrefs.Save();
    static int Bits(int mask) { int n = 0; for (; mask != 0; mask &= mask - 1) n++; return n; }

    // ---------------------------------------------------------------- keys callers use directly

    public static string FishInventoryKey => Key("Fish.Raw");
    public static string CookedFishInventoryKey => Key("Fish.Cooked");
    public static string RawFishSpeciesQueueKey => Key("Fish.RawSpecies");
    public static string CookedFishSpeciesQueueKey => Key("Fish.CookedSpecies");
    public static string CanonicalActivityMaskKey => Key("Progress.CanonicalActivities");
    public static string AllDragonettesCelebratedKey => Key("Progress.AllDragonettesCelebrated");
    public static string RosieGlimmerStormMealTablePlacedKey => Key("Progress.RosieGlimmerStormMealTable");
    public static string ColdHearthLitKey => Key("Hearth.ColdHearthLit");
    public static string HearthCollectedMaskKey => Key("Hearth.Collected");
    public static string HearthDeliveredMaskKey => Key("Hearth.Delivered");
    public static string HearthObservationMaskKey => Key("Hearth.Observations");
    public static string HearthCarriedItemKey => Key("Hearth.CarriedItem");
    public static string GaleGrownKey => Key("Dragonette.Gale.Grown");
    public static string GaleYoungKey => Key("Dragonette.Gale.Young");
    public static string GaleNestDeliveredKey => Key("Dragonette.Gale.NestDelivered");
    public static string DragonetteHatchedKeyPrefix => Key("Dragonette.Hatched.");
    public static string DragonetteResidentKeyPrefix => Key("Dragonette.Resident.");
    public static string HavenGroundWoodKey => Key("HavenDomestic.GroundWood");
    public static string WorldTimeKey => Key("World.Clock");
    public static string HavenOccasionsStateKey => Key("Community.Occasions");
    public static string HavenCampVisitStateKey => Key("Community.CampVisit");
    public static string HavenJourneyPartyStateKey => Key("Community.JourneyParty");
    public static string MoonlightCommunalCampStateKey => Key("Community.CommunalCamp");
    public static string IslandTravelMemoryKey => Key("Community.IslandTravel");
    static string HavenWeatherStateKey => Key("Weather.State");

    // ---------------------------------------------------------------- fish

    /// <summary>The count is the record; a species queue shorter than it reads the rest as guppies.</summary>
    public static int FishInventory => Math.Max(0, GetInt("Fish.Raw"));
    public static int CookedFishInventory => Math.Max(0, GetInt("Fish.Cooked"));

    static List<FantasyFishSpecies> ReadQueue(string name, int count)
    {
        var queue = new List<FantasyFishSpecies>(count);
        foreach (string part in SyncedPlayerPrefs.GetString(Key(name), string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (queue.Count == count) break;
            queue.Add(int.TryParse(part, out int value) && Enum.IsDefined(typeof(FantasyFishSpecies), value)
                ? (FantasyFishSpecies)value : DefaultFish);
        }
        while (queue.Count < count) queue.Add(DefaultFish);
        return queue;
    }

    static void WriteQueue(string countName, string queueName, List<FantasyFishSpecies> queue)
    {
        SetInt(countName, queue.Count);
        SyncedPlayerPrefs.SetString(Key(queueName), string.Join(",", queue.Select(s => ((int)s).ToString())));
        Commit();
    }

    static List<FantasyFishSpecies> RawQueue() => ReadQueue("Fish.RawSpecies", FishInventory);
    static List<FantasyFishSpecies> CookedQueue() => ReadQueue("Fish.CookedSpecies", CookedFishInventory);

    public static void AddFish(int count) => AddFishSpecies(DefaultFish, count);

    public static void AddFishSpecies(FantasyFishSpecies species, int count)
    {
        if (count <= 0) return;
        var queue = RawQueue();
        queue.AddRange(Enumerable.Repeat(species, count));
        WriteQueue("Fish.Raw", "Fish.RawSpecies", queue);
    }

    public static bool TryPeekRawFishSpecies(out FantasyFishSpecies species) => TryGetRawFishSpeciesAt(0, out species);

    public static bool TryGetRawFishSpeciesAt(int index, out FantasyFishSpecies species)
    {
        var queue = RawQueue();
        species = index >= 0 && index < queue.Count ? queue[index] : default;
        return index >= 0 && index < queue.Count;
    }

    /// <summary>The oldest raw fish leaves the inventory for the fire.</summary>
    public static bool TryTakeRawFishSpeciesForCooking(out FantasyFishSpecies species)
    {
        var queue = RawQueue();
        species = default;
        if (queue.Count == 0) return false;
        species = queue[0];
        queue.RemoveAt(0);
        WriteQueue("Fish.Raw", "Fish.RawSpecies", queue);
        return true;
    }

    public static bool TryTakeRawFishForCooking() => TryTakeRawFishSpeciesForCooking(out _);

    /// <summary>A fish whose cooking was cut short goes back to the front of the raw queue.</summary>
    public static void ReturnRawFishSpecies(FantasyFishSpecies species)
    {
        var queue = RawQueue();
        queue.Insert(0, species);
        WriteQueue("Fish.Raw", "Fish.RawSpecies", queue);
    }

    public static void CompleteCookingFishSpecies(FantasyFishSpecies species)
    {
        var queue = CookedQueue();
        queue.Add(species);
        WriteQueue("Fish.Cooked", "Fish.CookedSpecies", queue);
    }

    public static void CompleteCookingFish() => CompleteCookingFishSpecies(DefaultFish);

    /// <summary>Cooks the oldest raw fish at once, keeping its species.</summary>
    public static bool TryCookFish()
    {
        if (!TryTakeRawFishSpeciesForCooking(out FantasyFishSpecies species)) return false;
        CompleteCookingFishSpecies(species);
        return true;
    }

    public static bool TryPeekCookedFishSpecies(out FantasyFishSpecies species) => TryGetCookedFishSpeciesAt(0, out species);

    public static bool TryGetCookedFishSpeciesAt(int index, out FantasyFishSpecies species)
    {
        var queue = CookedQueue();
        species = index >= 0 && index < queue.Count ? queue[index] : default;
        return index >= 0 && index < queue.Count;
    }

    /// <summary>Takes the oldest cooked fish; with fewer than count held nothing is taken.</summary>
    public static bool TryConsumeCookedFish(int count = 1)
    {
        if (count <= 0) return false;
        var queue = CookedQueue();
        if (queue.Count < count) return false;
        queue.RemoveRange(0, count);
        WriteQueue("Fish.Cooked", "Fish.CookedSpecies", queue);
        return true;
    }

    // ---------------------------------------------------------------- canonical activities

    /// <summary>Activities 0 to 30 are bits of one int mask.</summary>
    public static bool HasCanonicalActivity(int activityId) =>
        activityId >= 0 && activityId < 31 && (GetInt("Progress.CanonicalActivities") & (1 << activityId)) != 0;

    /// <summary>True only when the mark is new; an id outside 0 to 30 is refused.</summary>
    public static bool MarkCanonicalActivity(int activityId)
    {
        if (activityId < 0 || activityId >= 31 || HasCanonicalActivity(activityId)) return false;
        SetInt("Progress.CanonicalActivities", GetInt("Progress.CanonicalActivities") | (1 << activityId));
        Commit();
        return true;
    }

    public static void ClearCanonicalActivity(int activityId)
    {
        if (activityId < 0 || activityId >= 31) return;
        SetInt("Progress.CanonicalActivities", GetInt("Progress.CanonicalActivities") & ~(1 << activityId));
        Commit();
    }

    public static bool HasCelebratedAllDragonettes => GetFlag("Progress.AllDragonettesCelebrated");
    public static void MarkAllDragonettesCelebrated() => SetFlag("Progress.AllDragonettesCelebrated");

    public static bool IsRosieGlimmerStormMealTablePlaced => GetFlag("Progress.RosieGlimmerStormMealTable");

    public static bool PlaceRosieGlimmerStormMealTable()
    {
        if (IsRosieGlimmerStormMealTablePlaced) return false;
        SetFlag("Progress.RosieGlimmerStormMealTable");
        return true;
    }

    /// <summary>Bits 1 to 7, one per friend (by HavenFriend value), who learned to swim with the community.</summary>
    public static int CommunitySwimmingMask => GetInt("Progress.CommunitySwimming");

    public static bool HasLearnedCommunitySwimming(int friend) =>
        friend >= 1 && friend <= 7 && (CommunitySwimmingMask & (1 << friend)) != 0;

    public static bool RecordCommunitySwimming(int friend)
    {
        if (friend < 1 || friend > 7 || HasLearnedCommunitySwimming(friend)) return false;
        SetInt("Progress.CommunitySwimming", CommunitySwimmingMask | (1 << friend));
        Commit();
        return true;
    }

    // ---------------------------------------------------------------- Gale

    public static int GaleFeedCount => GetInt("Dragonette.Gale.FeedCount");
    public static int GaleHatchlingFeedCount => GetInt("Dragonette.Gale.HatchlingFeedCount");
    public static bool IsGaleHatchling => GetFlag("Dragonette.Gale.Grown");
    public static bool IsGaleYoung => GetFlag("Dragonette.Gale.Young");
    public static bool IsGaleJuvenile => GetFlag("Dragonette.Gale.Juvenile");

    /// <summary>One cooked fish; the fifth feed makes Gale a hatchling.</summary>
    public static bool TryFeedGale()
    {
        if (IsGaleHatchling || !TryConsumeCookedFish()) return false;
        int feeds = GaleFeedCount + 1;
        SetInt("Dragonette.Gale.FeedCount", feeds);
        if (feeds >= GaleFeedsToHatchling) SetInt("Dragonette.Gale.Grown", 1);
        Commit();
        return true;
    }

    /// <summary>One cooked fish; the eighth hatchling feed makes Gale young.</summary>
    public static bool TryFeedGaleHatchling()
    {
        if (!IsGaleHatchling || !TryConsumeCookedFish()) return false;
        int feeds = GaleHatchlingFeedCount + 1;
        SetInt("Dragonette.Gale.HatchlingFeedCount", feeds);
        if (feeds >= GaleHatchlingFeedsToYoung) SetInt("Dragonette.Gale.Young", 1);
        Commit();
        return true;
    }

    public static void MarkGaleJuvenile()
    {
        SetInt("Dragonette.Gale.Young", 1);
        SetFlag("Dragonette.Gale.Juvenile");
    }

    /// <summary>Five nest materials, indices 0 to 4, as bits.</summary>
    public static bool IsGaleNestMaterialCollected(int material) =>
        material >= 0 && material < GaleNestMaterials && (GetInt("Dragonette.Gale.NestMaterialMask") & (1 << material)) != 0;

    public static int GaleNestMaterialCount => Bits(GetInt("Dragonette.Gale.NestMaterialMask") & ((1 << GaleNestMaterials) - 1));

    public static bool TryCollectGaleNestMaterial(int material)
    {
        if (material < 0 || material >= GaleNestMaterials || IsGaleNestDelivered || IsGaleNestMaterialCollected(material)) return false;
        SetInt("Dragonette.Gale.NestMaterialMask", GetInt("Dragonette.Gale.NestMaterialMask") | (1 << material));
        Commit();
        return true;
    }

    public static bool IsGaleNestDelivered => GetFlag("Dragonette.Gale.NestDelivered");

    /// <summary>Once, and only with all five materials gathered.</summary>
    public static bool TryDeliverGaleNestMaterials()
    {
        if (IsGaleNestDelivered || GaleNestMaterialCount < GaleNestMaterials) return false;
        SetFlag("Dragonette.Gale.NestDelivered");
        return true;
    }

    /// <summary>A save that already reached Gale's care passed the nest step: it counts as gathered and delivered.</summary>
    public static void EnsureMidnightNestForLegacyProgress()
    {
        if (IsGaleNestDelivered) return;
        SetInt("Dragonette.Gale.NestMaterialMask", (1 << GaleNestMaterials) - 1);
        SetFlag("Dragonette.Gale.NestDelivered");
    }

    public static bool IsGaleFishingLessonStarted => GetFlag("Dragonette.Gale.FishingLessonStarted");
    public static int GaleFishingLessonCatchCount => GetInt("Dragonette.Gale.FishingLessonCatchCount");
    public static int GaleFishingMealServedMask => GetInt("Dragonette.Gale.FishingMealServedMask");
    public static int GaleFishingMealServedCount => Bits(GaleFishingMealServedMask & ((1 << GaleFishingMealGuests) - 1));

    /// <summary>
    /// Starts the lesson at 0 catches and no guests served; the basket activity given must be
    /// done again, so earlier catches do not count.
    /// </summary>
    public static void BeginGaleFishingLesson(int basketActivityId)
    {
        SetInt("Dragonette.Gale.FishingLessonStarted", 1);
        SetInt("Dragonette.Gale.FishingLessonCatchCount", 0);
        SetInt("Dragonette.Gale.FishingMealServedMask", 0);
        ClearCanonicalActivity(basketActivityId);
        Commit();
    }

    /// <summary>True while the catch counts toward the lesson's three.</summary>
    public static bool RecordGaleFishingLessonCatch()
    {
        if (!IsGaleFishingLessonStarted || GaleFishingLessonCatchCount >= GaleFishingLessonCatches) return false;
        SetInt("Dragonette.Gale.FishingLessonCatchCount", GaleFishingLessonCatchCount + 1);
        Commit();
        return true;
    }

    public static bool HasServedGaleFishingMealGuest(int recoveryOrder) =>
        recoveryOrder >= 0 && recoveryOrder < GaleFishingMealGuests && (GaleFishingMealServedMask & (1 << recoveryOrder)) != 0;

    static bool CanServeGaleFishingMealGuest(int recoveryOrder) =>
        recoveryOrder >= 0 && recoveryOrder < GaleFishingMealGuests
        && GaleFishingLessonCatchCount >= GaleFishingLessonCatches
        && !HasServedGaleFishingMealGuest(recoveryOrder);

    /// <summary>Orders 0 to 4, each once after the three lesson catches, for one cooked fish.</summary>
    public static bool TryServeGaleFishingMealGuest(int recoveryOrder)
    {
        if (!CanServeGaleFishingMealGuest(recoveryOrder) || !TryConsumeCookedFish()) return false;
        return MarkGaleFishingMealGuestAte(recoveryOrder);
    }

    /// <summary>Records a guest fed by the household meal, which paid its own fish; true only when new.</summary>
    public static bool MarkGaleFishingMealGuestAte(int recoveryOrder)
    {
        if (!CanServeGaleFishingMealGuest(recoveryOrder)) return false;
        SetInt("Dragonette.Gale.FishingMealServedMask", GaleFishingMealServedMask | (1 << recoveryOrder));
        Commit();
        return true;
    }

    // ---------------------------------------------------------------- dragonettes

    public static bool IsDragonetteHatched(int recoveryOrder) => GetFlag("Dragonette.Hatched." + recoveryOrder);
    public static void MarkDragonetteHatched(int recoveryOrder) => SetFlag("Dragonette.Hatched." + recoveryOrder);

    public static int GetArrivalFeedCount(int recoveryOrder) => Math.Max(0, GetInt("Dragonette.ArrivalFeedCount." + recoveryOrder));

    /// <summary>One welcome meal each; Gale's (order 0) is her first feed; negative orders need none.</summary>
    public static bool HasCompletedArrivalFeeds(int recoveryOrder) =>
        recoveryOrder < 0 || (recoveryOrder == 0 ? GaleFeedCount > 0 : GetArrivalFeedCount(recoveryOrder) >= 1);

    public static bool TryFeedDragonetteOnArrival(int recoveryOrder)
    {
        if (recoveryOrder <= 0 || HasCompletedArrivalFeeds(recoveryOrder) || !TryConsumeCookedFish()) return false;
        SetInt("Dragonette.ArrivalFeedCount." + recoveryOrder, GetArrivalFeedCount(recoveryOrder) + 1);
        Commit();
        return true;
    }

    public static int GetFriendGrowthFeedCount(int recoveryOrder) => Math.Max(0, GetInt("Dragonette.GrowthFeedCount." + recoveryOrder));
    public static bool IsFriendHatchling(int recoveryOrder) => GetFlag("Dragonette.Hatchling." + recoveryOrder);
    public static void MarkFriendHatchling(int recoveryOrder) => SetFlag("Dragonette.Hatchling." + recoveryOrder);

    /// <summary>After the welcome meal, one growth meal makes the friend a hatchling.</summary>
    public static bool TryFeedFriendToHatchling(int recoveryOrder)
    {
        if (recoveryOrder <= 0 || !HasCompletedArrivalFeeds(recoveryOrder) || IsFriendHatchling(recoveryOrder)
            || !TryConsumeCookedFish()) return false;
        SetInt("Dragonette.GrowthFeedCount." + recoveryOrder, GetFriendGrowthFeedCount(recoveryOrder) + 1);
        SetInt("Dragonette.Hatchling." + recoveryOrder, 1);
        Commit();
        return true;
    }

    /// <summary>The later of the natural stage and the one saved for this order; a friend marked as a
    /// hatchling is at least a hatchling.</summary>
    public static DragonetteDevelopmentStage GetDragonetteDevelopmentStage(int recoveryOrder, DragonetteDevelopmentStage natural)
    {
        if (recoveryOrder > 0 && IsFriendHatchling(recoveryOrder) && natural < DragonetteDevelopmentStage.Hatchling)
            natural = DragonetteDevelopmentStage.Hatchling;
        int saved = GetInt("Dragonette.Stage." + recoveryOrder, -1);
        return saved > (int)natural && Enum.IsDefined(typeof(DragonetteDevelopmentStage), saved)
            ? (DragonetteDevelopmentStage)saved : natural;
    }

    /// <summary>Stages only move forward: true when the saved stage was earlier than this one.</summary>
    public static bool TryAdvanceDragonetteDevelopmentStage(int recoveryOrder, DragonetteDevelopmentStage stage)
    {
        if (!Enum.IsDefined(typeof(DragonetteDevelopmentStage), stage)) return false;
        if ((int)stage <= GetInt("Dragonette.Stage." + recoveryOrder, -1)) return false;
        SetInt("Dragonette.Stage." + recoveryOrder, (int)stage);
        Commit();
        return true;
    }

    // ---------------------------------------------------------------- hearth

    public static bool IsColdHearthLit => GetFlag("Hearth.ColdHearthLit");
    public static void MarkColdHearthLit() => SetFlag("Hearth.ColdHearthLit");

    /// <summary>The item in hand, 0 to 10, or -1.</summary>
    public static int HearthCarriedItem
    {
        get
        {
            int item = GetInt("Hearth.CarriedItem", -1);
            return item >= 0 && item < HearthItems ? item : -1;
        }
    }

    public static bool IsHearthMaterialDelivered(int item) =>
        item >= 0 && item < HearthItems && (GetInt("Hearth.Delivered") & (1 << item)) != 0;

    /// <summary>Delivered items among first .. first+count-1.</summary>
    public static int HearthDeliveredCount(int first, int count)
    {
        int n = 0;
        for (int item = first; item < first + count; item++) if (IsHearthMaterialDelivered(item)) n++;
        return n;
    }

    /// <summary>Needs empty hands and an item not yet delivered.</summary>
    public static bool TryCollectHearthMaterial(int item)
    {
        if (item < 0 || item >= HearthItems || HearthCarriedItem >= 0 || IsHearthMaterialDelivered(item)) return false;
        SetInt("Hearth.Collected", GetInt("Hearth.Collected") | (1 << item));
        SetInt("Hearth.CarriedItem", item);
        Commit();
        return true;
    }

    public static bool TryDeliverCarriedHearthMaterial()
    {
        int item = HearthCarriedItem;
        if (item < 0) return false;
        SetInt("Hearth.Delivered", GetInt("Hearth.Delivered") | (1 << item));
        SetInt("Hearth.CarriedItem", -1);
        Commit();
        return true;
    }

    public static bool HasHearthObservation(int observation) =>
        observation >= 0 && observation < HearthObservations && (GetInt("Hearth.Observations") & (1 << observation)) != 0;

    /// <summary>Observations 0 to 7; true only when the mark is new.</summary>
    public static bool MarkHearthObservation(int observation)
    {
        if (observation < 0 || observation >= HearthObservations || HasHearthObservation(observation)) return false;
        SetInt("Hearth.Observations", GetInt("Hearth.Observations") | (1 << observation));
        Commit();
        return true;
    }

    /// <summary>Observations 4 to 6 are the three warmth examples studied with Fern.</summary>
    public static int HearthWarmthLessonCount => Bits(GetInt("Hearth.Observations") & HearthWarmthMask);

    public static float HearthBoostUntilGameHour => SyncedPlayerPrefs.GetFloat(Key("Hearth.BoostUntilGameHour"), 0f);

    public static void SetHearthBoostUntilGameHour(float gameHour)
    {
        SyncedPlayerPrefs.SetFloat(Key("Hearth.BoostUntilGameHour"), gameHour);
        Commit();
    }

    // ---------------------------------------------------------------- Haven wood

    /// <summary>Dry bundles stored at the Haven, 0 to 12.</summary>
    public static int HavenWoodStock => Mathf.Clamp(GetInt("HavenDomestic.WoodStock"), 0, HavenWoodCapacity);
    public static int HavenWoodDelivered => Math.Max(0, GetInt("HavenDomestic.WoodDelivered"));
    public static bool IsHavenWoodCarried => GetFlag("HavenDomestic.WoodCarried");
    public static bool IsHavenWoodRackBuilt => GetFlag("HavenDomestic.WoodRackBuilt");
    public static bool IsWoodHarvestTaught => GetFlag("HavenDomestic.WoodHarvestTaught");
    static int WoodCollectedWithViolet => GetInt("HavenDomestic.WoodCollectedWithVioletCount");

    /// <summary>A bundle collected with Violet since the teach mission was accepted.</summary>
    public static bool HasFreshWoodCollectionWithViolet => WoodCollectedWithViolet > GetInt("HavenDomestic.TeachMissionVioletBaseline");

    /// <summary>Bundles stacked since the mission was accepted; the fill mission adds the stock it started with.</summary>
    public static int GroundWoodMissionProgress => HavenWoodDelivered - GetInt("HavenDomestic.GroundMissionStartDelivered");
    public static int FillWoodMissionProgress =>
        GetInt("HavenDomestic.FillMissionStartingCredit") + HavenWoodDelivered - GetInt("HavenDomestic.FillMissionStartDelivered");
    public static int LastDomesticDay => GetInt("HavenDomestic.LastDay", -1);
    public static int LastHavenMealDay => GetInt("HavenDomestic.LastMealDay", -1);

    public static void BuildHavenWoodRack() => SetFlag("HavenDomestic.WoodRackBuilt");
    public static void TeachWoodHarvest() => SetFlag("HavenDomestic.WoodHarvestTaught");
    public static void MarkWoodCollectedWithViolet() { SetInt("HavenDomestic.WoodCollectedWithVioletCount", WoodCollectedWithViolet + 1); Commit(); }

    public static void RecordDomesticDay(int day) { SetInt("HavenDomestic.LastDay", day); Commit(); }
    public static void RecordDailyMeal(int day) { SetInt("HavenDomestic.LastMealDay", day); Commit(); }

    /// <summary>Accepting a Haven wood mission records where its counts start.</summary>
    public static void BeginHavenDomesticMission(string missionId)
    {
        if (missionId == "haven-ground-wood-pile") SetInt("HavenDomestic.GroundMissionStartDelivered", HavenWoodDelivered);
        else if (missionId == "haven-fill-wood-rack")
        {
            SetInt("HavenDomestic.FillMissionStartDelivered", HavenWoodDelivered);
            SetInt("HavenDomestic.FillMissionStartingCredit", HavenWoodStock);
        }
        else if (missionId == "haven-teach-wood-harvest") SetInt("HavenDomestic.TeachMissionVioletBaseline", WoodCollectedWithViolet);
        else return;
        Commit();
    }

    public static void AddHavenWood(int count)
    {
        if (count <= 0) return;
        SetInt("HavenDomestic.WoodStock", Math.Min(HavenWoodCapacity, HavenWoodStock + count));
        Commit();
    }

    public static bool TryConsumeHavenWood(int count)
    {
        if (count <= 0 || HavenWoodStock < count) return false;
        SetInt("HavenDomestic.WoodStock", HavenWoodStock - count);
        Commit();
        return true;
    }

    static bool HandsFree => !IsHavenWoodCarried && !IsCommunalCampTimberPackCarried;

    static bool Carry()
    {
        SetInt("HavenDomestic.WoodCarried", 1);
        Commit();
        return true;
    }

    /// <summary>A bundle for the Haven store: refused while carrying or with the store full.</summary>
    public static bool TryCarryHavenWood() => HandsFree && HavenWoodStock < HavenWoodCapacity && Carry();

    /// <summary>A loose bundle (island fuel): needs only free hands.</summary>
    public static bool TryCarryLooseHavenWood() => HandsFree && Carry();

    /// <summary>Takes one stored bundle into hand.</summary>
    public static bool TryTakeStoredHavenWood()
    {
        if (!HandsFree || HavenWoodStock <= 0) return false;
        SetInt("HavenDomestic.WoodStock", HavenWoodStock - 1);
        return Carry();
    }

    /// <summary>Stacks the carried bundle.</summary>
    public static bool TryDeliverHavenWood()
    {
        if (!IsHavenWoodCarried || HavenWoodStock >= HavenWoodCapacity) return false;
        SetInt("HavenDomestic.WoodCarried", 0);
        SetInt("HavenDomestic.WoodStock", HavenWoodStock + 1);
        SetInt("HavenDomestic.WoodDelivered", HavenWoodDelivered + 1);
        Commit();
        return true;
    }

    public static bool TryBurnCarriedHavenWood()
    {
        if (!IsHavenWoodCarried) return false;
        SetInt("HavenDomestic.WoodCarried", 0);
        Commit();
        return true;
    }

    public static string LoadHavenGroundWood() => SyncedPlayerPrefs.GetString(HavenGroundWoodKey, string.Empty);

    /// <summary>Puts the carried bundle down at this pose in the ground-wood record.</summary>
    public static bool TryPlaceHavenWood(Vector3 point, float yaw)
    {
        if (!IsHavenWoodCarried || !HavenGroundWoodState.TryRead(LoadHavenGroundWood(), out HavenGroundWoodState state)
            || !state.Place(point, yaw)) return false;
        SyncedPlayerPrefs.SetString(HavenGroundWoodKey, state.ToJson());
        SetInt("HavenDomestic.WoodCarried", 0);
        Commit();
        return true;
    }

    /// <summary>Picks a placed bundle back up into free hands.</summary>
    public static bool TryTakePlacedHavenWood(int id)
    {
        if (!HandsFree || !HavenGroundWoodState.TryRead(LoadHavenGroundWood(), out HavenGroundWoodState state)
            || !state.Take(id)) return false;
        SyncedPlayerPrefs.SetString(HavenGroundWoodKey, state.ToJson());
        return Carry();
    }

    // ---------------------------------------------------------------- community camp

    static bool TryReadCamp(out MoonlightCommunalCampState camp) =>
        MoonlightCommunalCampState.TryRead(LoadMoonlightCommunalCampState(), out camp);

    public static bool IsCommunalCampTimberPackCarried =>
        TryReadCamp(out var camp) && camp.TimberPackCollected && !camp.TimberPackDelivered;

    /// <summary>Needs free hands and TimberCost stored bundles, which leave the store with the pack.</summary>
    public static bool TryCollectCommunalCampTimberPack()
    {
        if (IsHavenWoodCarried || !TryReadCamp(out var camp) || HavenWoodStock < MoonlightCommunalCampState.TimberCost
            || !camp.TryCollectTimberPack()) return false;
        SetInt("HavenDomestic.WoodStock", HavenWoodStock - MoonlightCommunalCampState.TimberCost);
        SaveMoonlightCommunalCampState(camp.ToJson());
        return true;
    }

    public static bool TryDeliverCommunalCampTimberPack()
    {
        if (!TryReadCamp(out var camp) || !camp.TryDeliverTimberPack()) return false;
        SaveMoonlightCommunalCampState(camp.ToJson());
        return true;
    }

    /// <summary>Stores the raised-timber record, only over a saved delivered pack.</summary>
    public static bool TryCommitCommunalCampTimber(string json)
    {
        if (!TryReadCamp(out var saved) || saved.Stage != MoonlightCampBuildStage.SiteChosen || !saved.TimberPackDelivered
            || !MoonlightCommunalCampState.TryRead(json, out var next) || next.Stage != MoonlightCampBuildStage.TimberRaised)
            return false;
        SaveMoonlightCommunalCampState(next.ToJson());
        return true;
    }

    // ---------------------------------------------------------------- records for other parts

    static string LoadString(string key) => SyncedPlayerPrefs.GetString(key, string.Empty);

    static void SaveString(string key, string json)
    {
        SyncedPlayerPrefs.SetString(key, json ?? string.Empty);
        Commit();
    }

    public static string LoadHavenOccasionsState() => LoadString(HavenOccasionsStateKey);
    public static void SaveHavenOccasionsState(string json) => SaveString(HavenOccasionsStateKey, json);
    public static string LoadHavenCampVisitState() => LoadString(HavenCampVisitStateKey);
    public static void SaveHavenCampVisitState(string json) => SaveString(HavenCampVisitStateKey, json);
    public static string LoadHavenJourneyPartyState() => LoadString(HavenJourneyPartyStateKey);
    public static void SaveHavenJourneyPartyState(string json) => SaveString(HavenJourneyPartyStateKey, json);
    public static string LoadMoonlightCommunalCampState() => LoadString(MoonlightCommunalCampStateKey);
    public static void SaveMoonlightCommunalCampState(string json) => SaveString(MoonlightCommunalCampStateKey, json);
    public static string LoadHavenWeatherState() => LoadString(HavenWeatherStateKey);
    public static void SaveHavenWeatherState(string json) => SaveString(HavenWeatherStateKey, json);

    /// <summary>Pays cooked fish and stores the record, and a second one when given, in one step; nothing changes on a refusal.</summary>
    static bool TryPayAndSave(string key, string json, int cost, string otherKey = null, string otherJson = null)
    {
        if (cost < 0 || CookedFishInventory < cost) return false;
        if (cost > 0 && !TryConsumeCookedFish(cost)) return false;
        if (otherKey != null) SyncedPlayerPrefs.SetString(otherKey, otherJson);
        SaveString(key, json);
        return true;
    }

    /// <summary>
    /// Stores a camp record with the saved occasions record that remember changed, together or
    /// neither: an unreadable occasions record or a refused memory refuses the commit.
    /// </summary>
    static bool TryCommitCampMemories(string json, int cost, Func<HavenOccasionsState, bool> remember) =>
        HavenOccasionsState.TryRead(LoadHavenOccasionsState(), out var occasions) && remember(occasions)
        && TryPayAndSave(HavenCampVisitStateKey, json, cost, HavenOccasionsStateKey, occasions.ToJson());

    /// <summary>A memory only moves forward: an earlier day is refused rather than thrown.</summary>
    static bool TryRemember(HavenOccasionsState occasions, HavenMemoryKind kind, int day, int company)
    {
        if (day < occasions.LastMemoryDay(kind)) return false;
        occasions.Remember(kind, day, company);
        return true;
    }

    public static bool TryCommitCampMeal(string json) =>
        HavenCampVisitState.TryRead(json, out var next) && TryPayAndSave(HavenCampVisitStateKey, json, next.MealCost);

    /// <summary>
    /// The breakfast is remembered with its day and company, and counts as the dawn breakfast
    /// tradition once a first tradition is chosen.
    /// </summary>
    public static bool TryCommitDawnBreakfast(string json) =>
        HavenCampVisitState.TryRead(json, out var next)
        && TryCommitCampMemories(json, next.LatestBreakfastMealCost, occasions =>
        {
            if (!TryRemember(occasions, HavenMemoryKind.DawnBreakfast, next.LatestBreakfastDay, next.LatestBreakfastParty)) return false;
            occasions.RememberCommunityDawnBreakfast(next.LatestBreakfastDay, next.LatestBreakfastParty);
            return true;
        });

    /// <summary>Each story night counts as the story night tradition once a first tradition is chosen.</summary>
    public static bool TryCommitCampfireStory(string json) =>
        HavenCampVisitState.TryRead(json, out var next)
        && TryCommitCampMemories(json, 0, occasions => { occasions.RememberCommunityStoryNight(next); return true; });

    /// <summary>
    /// The night away is remembered on the day home with the saved visit's company, the first day
    /// kept and the latest rising each night.
    /// </summary>
    public static bool TryCommitCampHomecoming(string json) =>
        HavenCampVisitState.TryRead(json, out var next)
        && HavenCampVisitState.TryRead(LoadHavenCampVisitState(), out var saved)
        && TryCommitCampMemories(json, 0, occasions => TryRemember(occasions, HavenMemoryKind.FirstCamp, next.LastCompletedDay, saved.PartyMask));

    // The occasion meals are read from the occasions record's JSON: only the fields that price
    // the meal are named here.
    [Serializable] sealed class OccasionMeals { public FernOutingMeal fernOuting; public BirthdayMeal workshop; public PicnicMeal islandPicnic; }
    [Serializable] sealed class FernOutingMeal { public bool planned; public int company; public int mealDay = -1; }
    [Serializable] sealed class BirthdayMeal { public int galeBirthdayPhase; public int galeBirthdayParty; }
    [Serializable] sealed class PicnicMeal { public List<PicnicSession> sessions; }
    [Serializable] sealed class PicnicSession { public int company; public int mealDay = -1; }

    static OccasionMeals ReadOccasionMeals(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonUtility.FromJson<OccasionMeals>(json); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>The birthday meal costs one cooked fish per party bit 0 to 7 while a birthday is under way.</summary>
    public static bool TryCommitGaleBirthdayMeal(string json)
    {
        BirthdayMeal meal = ReadOccasionMeals(json)?.workshop;
        return meal != null && meal.galeBirthdayPhase != 0
            && TryPayAndSave(HavenOccasionsStateKey, json, Bits(meal.galeBirthdayParty & 0xFF));
    }

    /// <summary>The picnic meal costs one cooked fish per company bit 0 to 7 of the one open session, once shared.</summary>
    public static bool TryCommitIslandPicnicMeal(string json)
    {
        List<PicnicSession> sessions = ReadOccasionMeals(json)?.islandPicnic?.sessions;
        return sessions != null && sessions.Count == 1 && sessions[0] != null && sessions[0].mealDay >= 0
            && TryPayAndSave(HavenOccasionsStateKey, json, Bits(sessions[0].company & 0xFF));
    }

    /// <summary>Fern's outing meal costs one cooked fish per member of the planned company, once paid.</summary>
    public static bool TryCommitFernOutingMeal(string json)
    {
        FernOutingMeal meal = ReadOccasionMeals(json)?.fernOuting;
        return meal != null && meal.planned && meal.mealDay >= 0
            && TryPayAndSave(HavenOccasionsStateKey, json, Bits(meal.company));
    }

    // ---------------------------------------------------------------- world clock

    /// <summary>
    /// The time of day (0..1) and the whole days played, with the running clock's weather for that
    /// moment; flush writes the prefs file now.
    /// </summary>
    public static void SaveWorldClock(float normalizedTime, int elapsedDays, bool flush)
    {
        normalizedTime = Mathf.Repeat(normalizedTime, 1f);
        elapsedDays = Math.Max(0, elapsedDays);
        SyncedPlayerPrefs.SetString(WorldTimeKey, JsonUtility.ToJson(new WorldClockRecord
        {
            normalizedTime = normalizedTime,
            elapsedDays = elapsedDays
        }));
        if (FantasyDayNightController.Active) FantasyDayNightController.Active.CaptureWeatherForClockSave(normalizedTime, elapsedDays);
        if (flush) Commit();
    }

    public static bool TryLoadWorldClock(out float normalizedTime, out int elapsedDays)
    {
        normalizedTime = 0f;
        elapsedDays = 0;
        string json = SyncedPlayerPrefs.GetString(WorldTimeKey, string.Empty);
        if (string.IsNullOrWhiteSpace(json)) return false;
        WorldClockRecord record;
        try { record = JsonUtility.FromJson<WorldClockRecord>(json); }
        catch (ArgumentException) { return false; }
        if (record == null || float.IsNaN(record.normalizedTime) || float.IsInfinity(record.normalizedTime)
            || record.normalizedTime < 0f || record.normalizedTime >= 1f || record.elapsedDays < 0) return false;
        normalizedTime = record.normalizedTime;
        elapsedDays = record.elapsedDays;
        return true;
    }
}
