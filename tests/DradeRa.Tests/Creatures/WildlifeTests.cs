/*
 * Exercises wild creature behaviour: the seagull's rest and flight cycle, a rabbit fleeing and
 * calming, a penguin mother and chick roaming, a squirrel escaping to a refuge tree, schooling
 * fish staying in bounds, aquatic path maps, and the pure WildlifeDecision functions. Scene tests
 * build their objects by hand and add flat ground from MakeGround where creatures walk. They then
 * step the player loop and read the creatures' public state. A threat is a WildlifeThreat
 * component placed near a creature. The last theories call WildlifeDecision with plain numbers and
 * build no scene.
 */
using System.Collections.Generic;
using System.Linq;
using DradeRa.Creatures.Birds;
using DradeRa.Creatures.Penguins;
using DradeRa.Creatures.Rabbits;
using DradeRa.Creatures.Wildlife;
using UnityEngine;
using Xunit;

namespace DradeRa.Tests.Creatures
{
    /// <summary>
    /// Runs serially with the other engine tests because they share the static player loop.
    /// </summary>
    [Collection("Engine")]
    public sealed class WildlifeTests : CreaturesEngine
    {
        private static Animator MakeAnimator(GameObject owner)
        {
            var animator = owner.AddComponent<Animator>();
            // An empty controller gives the creature a working Animator with no states to play.
            animator.runtimeAnimatorController = new RuntimeAnimatorController();
            return animator;
        }

        /// <summary>A controller whose states are the named clips.</summary>
        private sealed class States : RuntimeAnimatorController
        {
            /// <summary>
            /// The clip array is built once, so animationClips returns the same named clips on
            /// every read.
            /// </summary>
            private readonly AnimationClip[] clips;
            public States(IEnumerable<string> names) { clips = names.Select(n => new AnimationClip { name = n }).ToArray(); }
            public override AnimationClip[] animationClips => clips;
        }

        /// <summary>The ground a scene lays under its wildlife: a solid box whose top is at height 0.</summary>
        private static void MakeGround()
        {
            // The box is 1 tall and centred at y -0.5, so its top lies at height 0. It is 40 wide,
            // so it covers -20 to 20 on x and z.
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(40f, 1f, 40f);
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
        }

        /// <summary>A seagull rests, pecks, hops, flies its loop and lands again; a threat sends it up.</summary>
        [Fact]
        public void SeagullStepsThroughItsRestAndFlightCycle()
        {
            var profile = ScriptableObject.CreateInstance<BirdHabitatProfile>();
            profile.Configure(BirdSpecies.Seagull);
            var gull = new GameObject("Seagull");
            var bird = gull.AddComponent<BirdBehaviour>();
            // A square loop of four points, each 10 from the centre and 6 up.
            var route = new[] { new Vector3(0f, 6f, 10f), new Vector3(10f, 6f, 0f), new Vector3(0f, 6f, -10f), new Vector3(-10f, 6f, 0f) };
            var rest = new Vector3(2f, 0f, 2f);
            bird.Configure(profile, MakeAnimator(gull), route, new[] { rest }, 3);

            // seen records only changes of activity, not every frame.
            var seen = new List<BirdBehaviour.Activity>();
            for (int frame = 0; frame < 60 * 90; frame++)
            {
                PlayerLoopRunner.Step(1);
                if (seen.Count == 0 || seen[seen.Count - 1] != bird.CurrentActivity) seen.Add(bird.CurrentActivity);
                // The loop stops on the first return to Rest after some other activity, or when
                // the 5400-frame budget runs out.
                if (seen.Count > 1 && bird.CurrentActivity == BirdBehaviour.Activity.Rest) break;
            }

            Assert.Equal(BirdBehaviour.Activity.Rest, seen[0]);
            // The takeoff index must be above 0 because seen[0] is Rest. The failure message
            // prints the whole sequence.
            int takeoff = seen.IndexOf(BirdBehaviour.Activity.Takeoff);
            Assert.True(takeoff > 0, string.Join(",", seen));
            Assert.Equal(new[] { BirdBehaviour.Activity.Takeoff, BirdBehaviour.Activity.Flight, BirdBehaviour.Activity.Landing, BirdBehaviour.Activity.Rest },
                seen.GetRange(takeoff, seen.Count - takeoff));
            // Ground activities before takeoff run rest, peck, hop in order, as far as they go.
            var ground = new[] { BirdBehaviour.Activity.Rest, BirdBehaviour.Activity.Peck, BirdBehaviour.Activity.Hop };
            // Only the activities before takeoff are checked. For Rest, Peck, Hop, Takeoff,
            // Flight, Landing, Rest, takeoff is 3, so the first three entries are compared. A
            // takeoff later than index 3 would run past the ground array and fail.
            for (int i = 0; i < takeoff; i++) Assert.Equal(ground[i], seen[i]);
            // The bird lands exactly on its single rest point.
            Assert.Equal(rest, gull.transform.position);

            // A threat beside the resting bird interrupts its rest at once.
            new GameObject("Dragon").AddComponent<WildlifeThreat>().transform.position = rest + Vector3.right;
            // One frame is enough; the test expects no delay before takeoff.
            PlayerLoopRunner.Step(1);
            Assert.Equal(BirdBehaviour.Activity.Takeoff, bird.CurrentActivity);
        }

        [Fact]
        public void RabbitFleesWhileThreatenedAndCalmsAfterward()
        {
            MakeGround();
            var profile = ScriptableObject.CreateInstance<RabbitRoamingProfile>();
            var bunny = new GameObject("Rabbit");
            var rabbit = bunny.AddComponent<RabbitRoamer>();
            rabbit.Configure(profile, MakeAnimator(bunny), Vector3.zero, 7);
            // Thirty quiet frames come first, so the later Flee can only come from the threat.
            PlayerLoopRunner.Step(30);
            Assert.NotEqual(WildlifeBehaviour.Flee, rabbit.Behaviour);

            var threat = new GameObject("Dragon").AddComponent<WildlifeThreat>();
            threat.transform.position = new Vector3(2f, 0f, 0f);
            // A threat 2 m away should trigger fleeing within 15 frames.
            PlayerLoopRunner.Step(15);
            Assert.Equal(WildlifeBehaviour.Flee, rabbit.Behaviour);
            // It hops away from the dragon over the ground.
            float before = Vector3.Distance(bunny.transform.position, threat.transform.position);
            PlayerLoopRunner.Step(60 * 3);
            // Moving away means the gap grows by more than 0.5 over 180 frames.
            Assert.True(Vector3.Distance(bunny.transform.position, threat.transform.position) > before + 0.5f);

            // Threat decays 0.08 every 0.2 s once the source is gone.
            threat.enabled = false;
            // Disabling the component removes the threat source, and the rabbit is given 180
            // frames to calm down.
            PlayerLoopRunner.Step(60 * 3);
            Assert.NotEqual(WildlifeBehaviour.Flee, rabbit.Behaviour);
        }

        /// <summary>A cave penguin and her baby walk the ground of their home from place to place.</summary>
        [Fact]
        public void PenguinAndHerBabyWalkToPlacesInTheirHome()
        {
            MakeGround();
            var profile = ScriptableObject.CreateInstance<PenguinRoamingProfile>();
            var mother = new GameObject("Penguin").AddComponent<PenguinRoamer>();
            var baby = new GameObject("Penguin Chick").AddComponent<PenguinRoamer>();
            baby.transform.position = new Vector3(0.6f, 0f, 0f);
            // The mother has no leader. The chick is configured with the mother as its leader, and
            // both share the origin and a 5 m radius.
            mother.Configure(profile, MakeAnimator(mother.gameObject), false, Vector3.zero, 5f, 3, null);
            baby.Configure(profile, MakeAnimator(baby.gameObject), true, Vector3.zero, 5f, 4, mother);

            // Each must reach at least two destinations within 3600 frames. The message shows both
            // counts on failure.
            Assert.True(StepUntil(() => mother.DestinationsReached >= 2 && baby.DestinationsReached >= 2, 60 * 60),
                $"{mother.DestinationsReached} {baby.DestinationsReached}");
            Assert.True(mother.enabled && baby.enabled);
            // The chick stays within the 5 m radius, with 0.2 of slack.
            Assert.True(Vector3.Distance(baby.transform.position, Vector3.zero) <= 5.2f);
        }

        /// <summary>A squirrel runs from the dragon over the ground to its refuge tree and climbs to the perch.</summary>
        [Fact]
        public void SquirrelRunsFromTheDragonToItsRefugeAndClimbsIt()
        {
            MakeGround();
            var body = new GameObject("Squirrel");
            var animator = body.AddComponent<Animator>();
            // Every WildlifeMotion name becomes a clip, so the animation component can find a
            // state for each motion.
            animator.runtimeAnimatorController = new States(System.Enum.GetNames(typeof(WildlifeMotion)));
            body.AddComponent<WildlifeAnimation>().Configure(animator);
            var squirrel = body.AddComponent<SquirrelBehaviour>();
            Transform Point(string name, float x, float y, float z)
            {
                var point = new GameObject(name).transform;
                point.position = new Vector3(x, y, z);
                return point;
            }
            var refuge = new GameObject("Oak").AddComponent<WildlifeRefuge>();
            var perch = Point("Perch", 6f, 2.6f, 1f);
            // The refuge path runs root, trunk points, branch, then perch, rising from 0 to 2.6 in
            // height.
            refuge.Configure(Point("Root", 6f, 0f, 0f), new[] { Point("Trunk", 6f, 1.2f, 0f) }, Point("Branch", 6f, 2.5f, 0.4f), perch);
            PlayerLoopRunner.Step(5);

            // The squirrel starts at the origin. The dragon stands 2 m to one side and the refuge
            // tree 6 m to the other, so fleeing and reaching the refuge point the same way.
            new GameObject("Dragon").AddComponent<WildlifeThreat>().transform.position = new Vector3(-2f, 0f, 0f);
            Assert.True(StepUntil(() => squirrel.Refuge == refuge && squirrel.Motion == WildlifeMotion.GroundRun, 60));
            // Climbing the tree and reaching BranchLook may take up to 600 frames.
            Assert.True(StepUntil(() => squirrel.Motion == WildlifeMotion.BranchLook, 60 * 10), squirrel.Motion.ToString());
            // The squirrel must end within 0.01 of the perch point.
            Assert.True(Vector3.Distance(body.transform.position, perch.position) < 0.01f);
        }

        [Fact]
        public void SchoolFishSwimAfterTheirTargetInsideTheSchoolBox()
        {
            var school = new GameObject("Freshwater Guppy School").transform;
            // The school sits 9 up, so the fish start at world y 9.
            school.position = new Vector3(0f, 9f, 0f);
            var meander = new GameObject("School Target").AddComponent<FishSchoolMeanderTarget>();
            meander.transform.SetParent(school, false);
            var fish = new FishAlive.FishMotion[3];
            for (int i = 0; i < fish.Length; i++)
            {
                var guppy = new GameObject("Guppy " + i);
                guppy.transform.SetParent(school, false);
                // Three fish start 1 apart, at local x -1, 0 and 1.
                guppy.transform.localPosition = new Vector3(i - 1f, 0f, 0f);
                fish[i] = guppy.AddComponent<FishAlive.FishMotion>();
            }
            // Bounds are applied once the target and all fish sit under the school.
            meander.ApplySchoolBounds();
            var starts = System.Array.ConvertAll(fish, f => f.transform.position);

            PlayerLoopRunner.Step(60 * 10);

            // The box is 9 across round the school, and its top stays 0.35 under the water at 10.25.
            for (int i = 0; i < fish.Length; i++)
            {
                var p = fish[i].transform.position;
                Assert.InRange(p.x, -9f, 9f);
                Assert.InRange(p.z, -9f, 9f);
                // The small margin on the upper bound absorbs float rounding.
                Assert.InRange(p.y, 8.15f, 9.85f + 0.0001f);
                // Each fish must have moved more than 0.3 from its start, so motion is checked as
                // well as bounds.
                Assert.True(Vector3.Distance(p, starts[i]) > 0.3f);
            }
        }

        /// <summary>Job 14: a turtle on a high beach finds its way down to the water, and a dolphin already in its
        /// destination cell beside the shore has a path.</summary>
        [Fact]
        public void AquaticPathsLeadDownTheBeachAndStayInTheDestinationCell()
        {
            var beach = ScriptableObject.CreateInstance<DradeRa.Aquatic.AquaticNavigationMap>();
            beach.width = 2; beach.height = 1;
            // Cell 0 is turtle water at ground 0, and cell 1 is turtle beach at ground 3.
            beach.access = new byte[] { DradeRa.Aquatic.AquaticNavigationMap.TurtleWater, DradeRa.Aquatic.AquaticNavigationMap.TurtleBeach };
            beach.ground = new[] { 0f, 3f };
            var path = new List<Vector3>();
            Assert.True(beach.FindPath(beach.Point(1), 0, 5, path));
            // Starting on the beach cell, the path must end on the water cell's point.
            Assert.Equal(beach.Point(0), path[path.Count - 1]);

            var cove = ScriptableObject.CreateInstance<DradeRa.Aquatic.AquaticNavigationMap>();
            cove.width = 1; cove.height = 1;
            cove.access = new[] { DradeRa.Aquatic.AquaticNavigationMap.DolphinWater };
            cove.ground = new[] { 0f };
            // The start is 1 m off the cell point, and the single dolphin-water cell is both start
            // and goal.
            Assert.True(cove.FindPath(cove.Point(0) + new Vector3(1f, 0f, 0f), 0, DradeRa.Aquatic.AquaticNavigationMap.DolphinWater, path));
            // The same list is reused, and it holds only the one point afterwards, so FindPath
            // replaces the earlier contents.
            Assert.Equal(new[] { cove.Point(0) }, path);
        }

        /// <summary>
        /// Threat 0.25 flees, but 0.24 with fatigue 0.5 rests, so the flee cut lies between those
        /// values. High threat while sheltered gives Observe. Fatigue 0.5 wins over hunger 0.5.
        /// Hunger 0.8 forages, and hunger 0.2 with the other needs low explores.
        /// </summary>
        [Theory]
        [InlineData(0.25f, 0f, 0f, 0f, false, WildlifeBehaviour.Flee)]
        [InlineData(0.9f, 1f, 1f, 1f, true, WildlifeBehaviour.Observe)]
        [InlineData(0.24f, 0.2f, 0.3f, 0.5f, false, WildlifeBehaviour.Rest)]
        [InlineData(0f, 0.5f, 0.5f, 0.5f, false, WildlifeBehaviour.Rest)]
        [InlineData(0f, 0.8f, 0.3f, 0.1f, false, WildlifeBehaviour.Forage)]
        [InlineData(0f, 0.2f, 0.3f, 0.1f, false, WildlifeBehaviour.Explore)]
        public void DecisionPutsThreatThenFatigueThenNeedThenExploration(
            float threat, float hunger, float curiosity, float fatigue, bool sheltered, WildlifeBehaviour expected)
        {
            Assert.Equal(expected, WildlifeDecision.Choose(threat, hunger, curiosity, fatigue, sheltered));
        }

        [Theory]
        [InlineData(0f, WildlifeMotion.Anticipate)]
        [InlineData(0.2f, WildlifeMotion.Takeoff)]
        [InlineData(0.5f, WildlifeMotion.Airborne)]
        [InlineData(0.64f, WildlifeMotion.Land)]
        [InlineData(0.8f, WildlifeMotion.Settle)]
        public void HopPhasesFollowTheirOrder(float phase, WildlifeMotion expected)
        {
            // The phases move from Anticipate at 0 through Takeoff, Airborne and Land to Settle at
            // 0.8.
            Assert.Equal(expected, WildlifeDecision.HopState(phase));
        }

        [Fact]
        public void HopTravelHoldsThroughAnticipationAndEndsBeforeSettling()
        {
            // Travel is still 0 at phase 0.2 and already 1 at 0.72, before Settle begins.
            Assert.Equal(0f, WildlifeDecision.HopProgress(0.2f));
            Assert.Equal(1f, WildlifeDecision.HopProgress(0.72f));
        }

        [Fact]
        public void RefugeScoreAddsDistanceHeightAndCoverLessTravel()
        {
            // The expected score is compared to four decimal places.
            Assert.Equal(11.4f, WildlifeDecision.RefugeScore(10f, 4f, 3f, 0.5f, 1f, 2f), 4);
        }
    }
}
