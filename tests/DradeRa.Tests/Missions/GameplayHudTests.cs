/*
 * Tests how the gameplay HUD picks one context prompt among nearby sources and routes the prompt's
 * key to an action. A player stands at the origin beside the HUD, and fire bowls placed along x
 * act as prompt sources. The HUD gathers sources on a timed refresh, so tests step 40 frames
 * before asking which source is selected. Only the selected source may claim the context action,
 * once per frame.
 */
using DradeRa.Missions;
using DradeRa.Persistence;
using DradeRa.UI;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Missions
{
    [Collection("Engine")]
    public class GameplayHudTests : MissionsEngine
    {
        /// <summary>
        /// The player stands at the origin, so the bowl's x is also its distance from the player.
        /// </summary>
        static DragonFireTarget Bowl(string title, float x)
        {
            var bowl = new GameObject(title).AddComponent<DragonFireTarget>();
            bowl.transform.position = new Vector3(x, 0f, 0f);
            bowl.Configure(5, null, title, "Light this with a careful fireball", false);
            return bowl;
        }

        static void StartHud()
        {
            Player(Vector3.zero);
            new GameObject("Gameplay HUD").AddComponent<DradeRaplayHud>();
        }

        [Fact]
        public void HudShowsThePromptOfAnActiveSource()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
            StartHud();
            var bowl = Bowl("Safe fire bowl", 3f);
            // The HUD gathers its sources on its half-second refresh and draws the prompt each frame.
            PlayerLoopRunner.Step(40);
            Assert.Empty(exceptions);
            Assert.True(DradeRaplayHud.TryGetSelectedContext(out IGameplayHudSource source, out GameplayHudPrompt prompt));
            Assert.Same(bowl, source);
            Assert.Equal("Safe fire bowl", prompt.Title);
            Assert.Equal("Fire", prompt.Key);
            Assert.Equal(DradeRaplayHud.ContextActionRoute.Fire, DradeRaplayHud.RouteForKey(prompt.Key));
        }

        /// <summary>
        /// Rows: an unlit bowl 3 m away prompts, one 9 m away is past the eight-metre reach, and a
        /// lit bowl at 3 m no longer asks for fire.
        /// </summary>
        [Theory]
        [InlineData(3f, false, true)]
        [InlineData(9f, false, false)]
        [InlineData(3f, true, false)]
        public void AFireBowlPromptsOnlyWhenUnlitAndWithinEightMetres(float distance, bool lit, bool shown)
        {
            StartHud();
            var bowl = Bowl("Bowl", distance);
            // Lighting returns true when the bowl takes the fire, so the lit row starts from a
            // bowl that accepted it.
            if (lit) Assert.True(bowl.ReceiveDragonFire());
            PlayerLoopRunner.Step(40);
            Assert.Equal(shown, DradeRaplayHud.TryGetSelectedContext(out _, out _));
        }

        [Fact]
        public void OfEqualPromptsTheNearerWinsAndADisabledSourceIsSkipped()
        {
            StartHud();
            var far = Bowl("Far bowl", 6f);
            var near = Bowl("Near bowl", 2f);
            PlayerLoopRunner.Step(40);
            Assert.True(DradeRaplayHud.TryGetSelectedContext(out IGameplayHudSource source, out _));
            Assert.Same(near, source);
            // Disabling the nearer bowl changes the answer with no frame stepped, so disabled
            // sources are skipped at the moment of the query.
            near.enabled = false;
            Assert.True(DradeRaplayHud.TryGetSelectedContext(out source, out _));
            Assert.Same(far, source);
        }

        [Fact]
        public void OnlyTheSelectedSourceClaimsTheContextActionOncePerFrame()
        {
            StartHud();
            var far = Bowl("Far bowl", 6f);
            var near = Bowl("Near bowl", 2f);
            PlayerLoopRunner.Step(40);
            // The far bowl is not selected and cannot claim; the near one claims once, and a
            // second claim in the same frame fails until a step starts a new frame.
            Assert.False(DradeRaplayHud.TryClaimContextAction(far));
            Assert.True(DradeRaplayHud.TryClaimContextAction(near));
            Assert.False(DradeRaplayHud.TryClaimContextAction(near));
            PlayerLoopRunner.Step();
            Assert.True(DradeRaplayHud.TryClaimContextAction(near));
        }

        [Fact]
        public void TalkMovesTheJawOfARigWithoutAFaceRenderer()
        {
            // A rig with an Animator and a child named Jaw but no face renderer still counts as
            // able to talk, and the emote must turn the jaw more than a degree within half a
            // second.
            var rig = new GameObject("Comet");
            rig.AddComponent<Animator>();
            var jaw = new GameObject("Jaw").transform;
            jaw.SetParent(rig.transform, false);
            var talk = rig.AddComponent<CometTalkEmoteDriver>();
            Assert.True(talk.HasTalkMechanism);
            talk.TriggerEmote();
            PlayerLoopRunner.Step(30);
            Assert.True(Quaternion.Angle(Quaternion.identity, jaw.localRotation) > 1f);
        }

        [Fact]
        public void ATideTrailWhoseNextStoneIsMissingShowsNoPromptAndThrowsNothing()
        {
            var exceptions = new System.Collections.Generic.List<string>();
            Application.logMessageReceived += (message, stack, type) => { if (type == LogType.Exception) exceptions.Add(message); };
            StartHud();
            // Marks the young-friends mission accepted, then gives the trail a single stone slot
            // that is null.
            SyncedPlayerPrefs.SetInt(DradeRaSave.Key("DradeRa.Mission.Accepted.gale-young-friends"), 1);
            var activity = new GameObject("Tide's game").AddComponent<CanonicalMissionActivity>();
            var trail = new GameObject("Tide's trail").AddComponent<TideSteppingStoneTrail>();
            trail.Configure(activity, new Transform[] { null }, new GameObject[0]);
            PlayerLoopRunner.Step(40);
            Assert.Empty(exceptions);
            // A missing next stone yields no prompt, and the frames above raised no exception
            // while the HUD polled the trail.
            Assert.False(trail.TryGetHudPrompt(out _));
        }

        /// <summary>
        /// The rows show that letter case does not matter, and that both LMB and an empty key route
        /// to Interact.
        /// </summary>
        [Theory]
        [InlineData("K", DradeRaplayHud.ContextActionRoute.Calendar)]
        [InlineData("tab", DradeRaplayHud.ContextActionRoute.Party)]
        [InlineData("FIRE", DradeRaplayHud.ContextActionRoute.Fire)]
        [InlineData("LMB", DradeRaplayHud.ContextActionRoute.Interact)]
        [InlineData("", DradeRaplayHud.ContextActionRoute.Interact)]
        public void PromptKeysRouteToTheirAction(string key, DradeRaplayHud.ContextActionRoute route)
        {
            Assert.Equal(route, DradeRaplayHud.RouteForKey(key));
        }
    }
}
