/*
 * Checks, by running real player-loop frames, that a trigger box carrying a MusicStateZone
 * switches the AdaptiveMusicController's state while the dragon is inside it and gives the state
 * back once the dragon leaves.
 */
using DradeRa.Audio;
using DradeRa.Tests.Start;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace DradeRa.Tests.World
{
    [Collection("Engine")]
    public class MusicZoneTests : WorldEngine
    {
        [Fact]
        public void TheMusicChangesWhileTheDragonWalksInsideAMusicZone()
        {
            var music = new GameObject("Music").AddComponent<AdaptiveMusicController>();
            var zone = new GameObject("Haven music zone");
            // The box spans x −10 to 10, y 0 to 4 and z 4 to 8, so z above 8.5 puts the dragon
            // clear past its far side.
            zone.transform.position = new Vector3(0f, 2f, 6f);
            var area = zone.AddComponent<BoxCollider>();
            area.size = new Vector3(20f, 4f, 4f);
            area.isTrigger = true;
            zone.AddComponent<MusicStateZone>();
            var (dragon, pad) = ShoreDragon.Place(0f);
            // Before any frame runs, and with the dragon standing still, the controller reports
            // Exploration.
            Assert.Equal(FantasyMusicState.Exploration, music.CurrentState);

            // The stick stays fully forward for every later step, because nothing changes its
            // state again.
            InputState.Change(pad.leftStick, new Vector2(0f, 1f));
            PlayerLoopRunner.Step(120);
            Assert.Equal(FantasyMusicState.Haven, music.CurrentState);
            // Out of the zone's far side, its request is given back and the walking dragon's music returns.
            PlayerLoopRunner.Step(240);
            Assert.True(dragon.transform.position.z > 8.5f);
            Assert.Equal(FantasyMusicState.Walking, music.CurrentState);
        }
    }
}
