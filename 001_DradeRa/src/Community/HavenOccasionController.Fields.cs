/*
 * Declares only fields and constants: the loaded occasions record, the day-night clock, the slot
 * and key the record came from, and one group of working fields per activity, named by a shared
 * prefix. Several groups pair a loaded flag with site data, a spawned root object and compass or
 * route fields. Other parts of the partial class read and write these groups, so a field's meaning
 * is set by those parts' methods.
 */
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using DradeRa.UI;
using DradeRa.Weather;
using UnityEngine;

namespace DradeRa.Community
{
    /// <summary>
    /// The record, clock and per-activity working fields that the other parts of the controller
    /// share. Each activity keeps its own group below, cleared by its own Clear/End method.
    /// </summary>
    public sealed partial class HavenOccasionController : MonoBehaviour, IGameplayHudSource
    {
        /// <summary>Planar reach for greeting, reading and kept-gift prompts.</summary>
        private const float GreetingDistance = 2f;
        /// <summary>Horizontal reach of "at home" around the journey planning anchor.</summary>
        private const float FernHomeRadius = 12f;
        /// <summary>Reaches past the farthest water ring (85) that the picnic swim may use.</summary>
        private const float PicnicSwimRadius = 90f;
        /// <summary>Covers the restoration props, which lie within 12 of the grove centre.</summary>
        private const float RestorationInteractionRadius = 12f;

        /// <summary>
        /// The occasions record held for the currently loaded save.
        /// </summary>
        private HavenOccasionsState state;
        private FantasyDayNightController clock;
        /// <summary>
        /// Starting at -1 and null, these match no real slot or key until a load sets them.
        /// </summary>
        private int loadedSlot = -1;
        private string loadedKey;

        /// <summary>
        /// The crafting group records the helping friend, the recipient, the chosen design and
        /// reason, and two journey flags.
        /// </summary>
        private DragonetteIdentity craftingFriend;
        private DragonetteRecoveryController craftingRecovery;
        private Transform craftingPlayer;
        private HavenFriend craftingRecipient;
        private HavenGiftDesign craftingDesign;
        private HavenGiftReason craftingReason;
        private bool craftingVolcano, craftingJourney;
        private float craftingStarted;

        /// <summary>
        /// Fern's picnic keeps its own HavenBirthdayGatheringSites reference, separate from the
        /// birthday gathering's at gatheringSites.
        /// </summary>
        private HavenBirthdayGatheringSites fernSites;
        private GameObject fernSiteRoot, fernServings;
        private FantasyFishSpecies[] fernMealSpecies;
        private float fernPicnicStarted;
        private Transform fernPlayer;

        private bool flowerResourcesLoaded;
        private HavenWindFlowerSites flowerSites;
        private HavenWeatherController flowerWeather;
        private GameObject flowerRoot;
        private Transform homeFlowerAnchor, homeFlowers, islandFlowerAnchor;

        private DragonetteRecoveryController gardenRecovery;
        private Transform gardenPlayer;
        private float gardenStarted;

        private HavenBirthdayGatheringSites gatheringSites;
        private HavenBirthdayThankYouSites thankYouSites;
        private GameObject gatheringRoot, gatheringServings;
        private GameObject gatheringClownfishArt, gatheringGuppyArt;
        private HavenActivityReservation gatheringReservation;
        /// <summary>
        /// Holds a HavenBirthdayPlace, where NearbyPicnic and Haven are the same value.
        /// </summary>
        private HavenBirthdayPlace gatheringPlace;
        private int gatheringParty;
        private Transform gatheringPlayer;
        private WowDragonController gatheringPlayerMovement;
        private bool gatheringMealSharing, gatheringThankYou;
        private float gatheringMealStarted;
        private FantasyFishSpecies[] gatheringMealSpecies;
        /// <summary>
        /// Starts as string.Empty rather than null, so it can be compared or joined before any
        /// diagnostic is set.
        /// </summary>
        private string lastGatheringDiagnostic = string.Empty;

        private HavenGaleThankYouFlight thankYouFlight;
        /// <summary>
        /// Defaults to GaleBirthdayRouteChoice.None (0) until a route is chosen.
        /// </summary>
        private GaleBirthdayRouteChoice thankYouChoice;
        private float thankYouGroundSeconds;
        private int thankYouAirPoints;
        private Vector3[] thankYouPlayerRoute;
        private Transform thankYouCompass;

        private bool giftDisplayResourcesLoaded;
        private HavenGiftDisplaySites giftDisplaySites;
        private HavenGiftArtProfile giftDisplayArt;
        private GameObject giftDisplayRoot;

        private DragonetteIdentity greetingFriend;
        private DragonetteRecoveryController greetingRecovery;
        private Transform greetingPlayer;
        private HavenFriend greetingRecipient;
        /// <summary>
        /// The greeting keeps both year and day, so greetings in different years on the same day
        /// stay apart.
        /// </summary>
        private int greetingYear, greetingDay;
        private float greetingStarted;

        private bool keepsakeResourcesLoaded;
        private HavenVolcanoKeepsakeSites keepsakeSites;
        private DragonetteRecoveryController keepsakeViolet;
        private GameObject keepsakeFindRoot;
        private Vector3[] keepsakeRoute;
        private Transform keepsakeCompass;

        private bool markerResourcesLoaded;
        private HavenMountainMarkerSites markerSites;
        private DragonetteRecoveryController markerGlimmer;
        private GameObject markerRoot;
        /// <summary>
        /// Two separate routes are kept, the first-visit route and the viewpoint route.
        /// </summary>
        private Vector3[] markerFirstRoute, markerViewpointRoute;
        private Transform markerCompass;
        private bool markerReading, markerReadingViewpoint;
        private int markerReadingDay;
        private float markerReadingStarted;

        private bool meetingResourcesLoaded;
        private HavenIslandMeetingSites meetingSites;
        private DragonetteRecoveryController meetingGlimmer;
        private Transform meetingPlayer;
        private GameObject meetingRoot, meetingStone, markedFind;

        /// <summary>
        /// The island-mark reading group has no loaded flag or sites of its own.
        /// </summary>
        private bool readingIslandMark, readingMatch, readingInvitedGlimmer;
        private int readingDay, readingCompany;
        private float readingStarted;
        private GameObject readingFind;

        private bool mountainResourcesLoaded;
        private HavenWarmMountainSites mountainSites;
        private Transform mountainPlayer;
        private DragonetteRecoveryController mountainBlaze;
        private GameObject mountainRoot;
        private Transform mountainCompass;
        private bool mountainReading;
        private int mountainReadingDay, mountainReadingCompany;
        private float mountainReadingStarted;
        /// <summary>
        /// Starts at Unchosen (0), which that enum's summary names the usual outer path.
        /// </summary>
        private HavenMountainRest mountainRouteChoice;
        private int mountainRouteCompany, mountainRouteIndex;

        /// <summary>
        /// Shares the HavenShoreFindSites type with shoreSites but holds its own reference.
        /// </summary>
        private HavenShoreFindSites personalSites;
        private DragonetteRecoveryController personalGlimmer;
        private Transform personalCompass;
        private bool personalSharing, personalFollowing;
        private int personalDay;
        private float personalStarted;

        private PicnicAction picnicAction;
        private HavenPicnicActivity picnicActivity;
        private int picnicDay, picnicVoice;
        private float picnicElapsed, picnicSwum;
        private Vector3 picnicSwimPrevious;
        private Renderer picnicPlant;
        private GameObject picnicServings;
        private FantasyFishSpecies[] picnicSpecies;

        private bool restorationResourcesLoaded;
        private HavenIslandRestorationSites restorationSites;
        private GameObject restorationRoot, restorationPreview;
        private Renderer[] restorationPreviewRenderers;
        private bool[] restorationWorkRenderers;
        private bool restoringIsland;
        /// <summary>
        /// Defaults to Wildlife (0), the enum's zero value, until a choice is made.
        /// </summary>
        private HavenIslandImprovement restorationChoice;
        private int restorationDay, restorationCompany;
        private float restorationStarted;
        private DragonetteRecoveryController restorationGuest;
        /// <summary>
        /// Defaults to Midnight (0), which HavenFriend also uses as the no-friend value.
        /// </summary>
        private HavenFriend restorationGuestFriend;

        private bool shoreResourcesLoaded;
        private HavenShoreFindSites shoreSites;
        /// <summary>
        /// A second HavenGiftArtProfile reference, separate from giftDisplayArt.
        /// </summary>
        private HavenGiftArtProfile shoreArt;
        private GameObject shoreRoot;
    }
}
