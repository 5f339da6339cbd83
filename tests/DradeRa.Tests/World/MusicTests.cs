/*
 * Tests the adaptive music controller, the sea ambience and the static audio settings. The tests
 * cover install at boot, choosing the playing state from prioritised requests, keeping a single
 * active controller, and clamped volumes that raise change events. The settings outlive each test,
 * so the test that changes them puts its values back in a finally block.
 */
using DradeRa.Audio;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.World
{
    [Collection("Engine")]
    public class MusicTests : WorldEngine
    {
        [Fact]
        public void TheStartInstallsMusicAndSeaAmbienceAndTheMusicFollowsAZoneRequestAndTheVolumeSetting()
        {
            var warnings = new System.Collections.Generic.List<string>();
            // Collects warnings so the test can later check that no profile was reported silent.
            Application.logMessageReceived += (message, _, type) => { if (type == LogType.Warning) warnings.Add(message); };
            global::Player.Program.Boot();
            // Two frames after boot are stepped before the static Active instances are read.
            PlayerLoopRunner.Step(2);
            AdaptiveMusicController music = AdaptiveMusicController.Active;
            Assert.NotNull(music);
            Assert.NotNull(SeaAmbienceController.Active);
            Assert.Equal(FantasyMusicState.Exploration, music.CurrentState);

            var zoneObject = new GameObject("Haven music zone");
            zoneObject.AddComponent<BoxCollider>();
            MusicStateZone zone = zoneObject.AddComponent<MusicStateZone>();
            // A Haven request at priority 10 from the zone takes over from the Exploration state
            // the boot left.
            music.RequestState(zone, FantasyMusicState.Haven, 10);
            Assert.Equal(FantasyMusicState.Haven, music.CurrentState);

            // A disabled zone gives its request back.
            zone.enabled = false;
            Assert.Equal(FantasyMusicState.Exploration, music.CurrentState);

            // The shipped profiles leave neither silent; after the crossfade the playing stem follows
            // the music volume (stem 1 x profile master .8 x user volume).
            Assert.DoesNotContain(warnings, w => w.Contains("silent"));
            Assert.True(SeaAmbienceController.Active.enabled);
            // Steps 300 frames, five seconds at 60 frames per second, so that the crossfade can
            // finish before the volume is changed.
            PlayerLoopRunner.Step(60 * 5);
            FantasyAudioSettings.MusicVolume = .25f;
            AudioSource stem = System.Linq.Enumerable.Single(music.GetComponents<AudioSource>(), source => source.isPlaying);
            // Single requires exactly one playing source. Its volume is 1 × .8 × .25 = .2, checked
            // to four decimals.
            Assert.Equal(.2f, stem.volume, 4);
        }

        [Fact]
        public void TheHighestPriorityRequestWinsAndAnEqualOneDoesNotDisplaceIt()
        {
            var music = new GameObject("Music").AddComponent<AdaptiveMusicController>();
            var first = new GameObject("First");
            var second = new GameObject("Second");
            var third = new GameObject("Third");
            music.RequestState(first, FantasyMusicState.Cave, 5);
            // Night arrives at the same priority 5 as Cave, so Cave keeps playing.
            music.RequestState(second, FantasyMusicState.Night, 5);
            Assert.Equal(FantasyMusicState.Cave, music.CurrentState);
            music.RequestState(third, FantasyMusicState.Flight, 6);
            Assert.Equal(FantasyMusicState.Flight, music.CurrentState);
            music.ReleaseState(third);
            // Releasing Flight returns to Cave rather than Night, so among equal priorities the
            // earlier request keeps precedence.
            Assert.Equal(FantasyMusicState.Cave, music.CurrentState);
        }

        [Fact]
        public void ASecondControllerDestroysItselfAndTheFirstStaysActive()
        {
            var first = new GameObject("Music").AddComponent<AdaptiveMusicController>();
            var second = new GameObject("Music again").AddComponent<AdaptiveMusicController>();
            // One frame gives the second controller time to remove itself. The comparison with
            // null uses Unity's equality, which treats a destroyed object as null.
            PlayerLoopRunner.Step(1);
            Assert.Same(first, AdaptiveMusicController.Active);
            Assert.True(second == null);
        }

        [Fact]
        public void VolumesAreHeldBetweenZeroAndOneAndMutingKeepsTheMusicVolume()
        {
            int changes = 0;
            System.Action count = () => changes++;
            FantasyAudioSettings.Changed += count;
            try
            {
                FantasyAudioSettings.MusicVolume = 1.5f;
                FantasyAudioSettings.AmbienceVolume = -1f;
                // Out-of-range values are clamped: 1.5 becomes 1 and -1 becomes 0.
                Assert.Equal((1f, 0f), (FantasyAudioSettings.MusicVolume, FantasyAudioSettings.AmbienceVolume));
                FantasyAudioSettings.MusicMuted = true;
                // Muting drops only the effective music volume to 0; the stored volume of 1 is
                // kept for when muting ends.
                Assert.Equal((0f, 1f), (FantasyAudioSettings.EffectiveMusicVolume, FantasyAudioSettings.MusicVolume));
                // An unchanged music value raises nothing.
                int before = changes;
                FantasyAudioSettings.MusicVolume = 1f;
                FantasyAudioSettings.MusicMuted = true;
                // Writing the same volume and the same mute state again raises no Changed event.
                Assert.Equal(before, changes);
            }
            finally
            {
                // The handler is removed first, so the restoring writes below do not count. Muting
                // is turned off and the volumes are set back to 0.7 and 0.65, because the settings
                // outlive the test.
                FantasyAudioSettings.Changed -= count;
                FantasyAudioSettings.MusicMuted = false;
                FantasyAudioSettings.MusicVolume = 0.7f;
                FantasyAudioSettings.AmbienceVolume = 0.65f;
            }
        }
    }
}
