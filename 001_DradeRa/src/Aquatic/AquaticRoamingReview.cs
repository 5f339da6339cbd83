/*
 * Runs a long, unattended, time-accelerated check of the roaming wildlife and fails loudly if any
 * behaviour criterion is missed. It expects nine roaming agents, six of them not dolphin-profiled,
 * plus three dolphin controllers. Every frame it samples turtle heading against motion and dolphin
 * yaw, slip, pitch and airborne turning. Once per game second it logs a CSV row per agent and
 * measures ground clearance of baked skin meshes, pod spread, goal independence and fish use,
 * taking one-off screenshots of notable moments. A review component on a new GameObject shares its
 * camera fields with the coroutine through CaptureState, and its LateUpdate keeps placing the
 * camera until the finally block destroys it and restores time scale, animator culling and camera
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DradeRa.Atmosphere;
using DradeRa.Creatures.Dragonettes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DradeRa.Aquatic
{
    /// <summary>
    ///     Unattended runtime evidence for the scene-owned bounded roaming route.
    /// </summary>
    [DefaultExecutionOrder(32002)]
    public sealed class AquaticRoamingReview : MonoBehaviour
    {
        /// <summary>
        /// Camera moved by PlaceCamera every LateUpdate; nulling it in RestoreState makes
        /// PlaceCamera return early.
        /// </summary>
        private Camera cameraView;
        /// <summary>
        /// Animal the camera frames when showPod is false; switched by CaptureSubject.
        /// </summary>
        private Transform subject;
        /// <summary>
        /// Dolphins whose centroid and spread PlaceCamera frames while showPod is true.
        /// </summary>
        private DolphinBayController[] pod;
        private bool showPod;

        /// <summary>
        /// Points the camera at one animal and saves a single screenshot under the given label. A
        /// null or destroyed animal, or a label already in the captured set, does nothing. Each
        /// label is therefore written at most once per run. After the shot, showPod stays false, so
        /// LateUpdate keeps following this animal until another capture switches the view.
        /// </summary>
        private static void CaptureSubject( AquaticRoamingAgent animal , string label, ref CaptureState state )
        {
            if( !animal || state.captured.Contains( label ) ) return;
            state.owner.showPod = false;
            state.owner.subject = animal.Body;
            // Sets the time of day to 11 on the first day-night controller found, if any, before
            // the shot.
            Object.FindFirstObjectByType<FantasyDayNightController>()?.SetTimeOfDay( 11 );
            state.owner.PlaceCamera();
            CaptureImage( state.camera , state.directory , label );
            state.captured.Add( label );
        }

        /// <summary>
        /// Must be driven as a coroutine, since it yields once per frame. At the 5x time scale set
        /// below, the default 2400 game seconds take about 480 real seconds when the frame rate
        /// keeps pace. Passing quit closes the application two real seconds after a passing run.
        /// </summary>
        public static IEnumerator Capture( string directory , bool quit , float seconds = 2400f )
        {
            CaptureState state = default;
            state.directory = directory;
            Directory.CreateDirectory( state.directory );
            // Sorting by name fixes the order of CSV rows and keeps each agent's index into
            // previous stable across frames.
            AquaticRoamingAgent[] agents = FindObjectsByType<AquaticRoamingAgent>( FindObjectsSortMode.None )
                .OrderBy( a => a.name )
                .ToArray();
            DolphinBayController[] dolphins = FindObjectsByType<DolphinBayController>( FindObjectsSortMode.None );
            AquaticRoamingAgent[] turtles = agents.Where( ani => !ani.Profile.dolphin).ToArray();
            // The counts must be exact, so extra or missing animals in the scene abort the run
            // before any state is changed.
            if( agents.Length != 9 || dolphins.Length != 3 || turtles.Length != 6 )
                throw new InvalidOperationException( "Expected six turtles and three dolphins." );

            // Adding the component starts its LateUpdate camera placement on the next frame,
            // initially framing the pod.
            state.owner = new GameObject( "Aquatic Roaming Review" )
                .AddComponent<AquaticRoamingReview>();
            state.owner.cameraView = Camera.main;
            state.owner.pod = dolphins;
            state.owner.showPod = true;
            state.camera = state.owner.cameraView;
            // These original values are restored by RestoreState in the finally block.
            Vector3 originalCamera = state.camera.transform.position;
            Quaternion originalRotation = state.camera.transform.rotation;
            float originalField = state.camera.fieldOfView;
            float originalNear = state.camera.nearClipPlane;
            float originalTimeScale = Time.timeScale;
            state.camera.fieldOfView = 55f;
            state.camera.nearClipPlane = 0.025f;
            // Both resets happen before the baseline positions and headings below are read, so the
            // first frame's deltas start from the reset poses.
            foreach( DolphinBayController dolphin in dolphins ) dolphin.ResetForReview();
            foreach( AquaticRoamingAgent turtle in turtles ) turtle.ResetForReview();
            Vector3[] previous = agents.Select( a => a.Body.position ).ToArray();
            StringBuilder csv = new StringBuilder(
                "seconds,animal,x,y,z,activity,destinationX,destinationZ,travel,arrivals,beachLandings,waterReturns\n" );
            float start = Time.time;
            float nextLog = start;
            // The clearance minimums start at 100 and the shortest values at 100000 so that the
            // first real sample replaces them.
            float minimumLandClearance = 100f;
            float minimumRootClearance = 100f;
            float longestSegment = 0f;
            float shortestSegment = 100000f;
            float longestChord = 0f;
            float shortestChord = 100000f;
            float nextProgress = 12f;
            string forwardDetail = string.Empty;
            string landDetail = string.Empty;
            int decisionSamples = 0;
            int independentGoalSamples = 0;
            int nonlinearSamples = 0;
            int landSamples = 0;
            int habitatsMask = 0;
            bool finite = true;
            bool forwardMotion = true;
            bool permittedLanding = true;
            bool fishConsumed = false;
            bool fishReplenished = false;
            // Headings are flattened onto the horizontal plane and normalised, so per-frame yaw
            // ignores pitch changes.
            Vector3[] podHeadings = dolphins.Select( d =>
                Vector3.ProjectOnPlane( d.Swimmer.forward, Vector3.up ).normalized ).ToArray();
            Vector3[] podHeadPositions = dolphins.Select( d => d.Swimmer.position ).ToArray();
            bool[] wasAirborne = dolphins.Select( d => d.Airborne ).ToArray();
            float maximumCleanYawPerMetre = 0f;
            float maximumCleanSlip = 0f;
            float maximumPitch = 0f;
            float maximumAirborneYaw = 0f;
            float minimumSkinClearance = 100f;
            string dolphinSkinDetail = string.Empty;
            // These frame-based counts are overwritten after the loop by the roaming components'
            // own step counts.
            int stationaryPivots = 0;
            int observedTurns = 0;
            Vector3[] podMovementPosition = dolphins.Select( d => d.Swimmer.position ).ToArray();
            // Per dolphin, the accumulated game seconds spent nearly motionless; maximumStop keeps
            // the longest run seen.
            float[] stopwatch = new float[dolphins.Length];
            float maximumStop = 0f;
            float stopwatchTime = start;
            // Turn-sequence capture state per dolphin: frames taken so far, the earliest time for
            // the next frame, and the camera pose fixed at the first frame.
            int[] capturedTurnFrames = new int[dolphins.Length];
            float[] nextTurnCapture = new float[dolphins.Length];
            Vector3[] turnCameraOffset = new Vector3[dolphins.Length];
            Quaternion[] turnCameraRotation = new Quaternion[dolphins.Length];
            state.captured = new HashSet<string>();
            HashSet<RespawningCatchableFish> trackedFish = new HashSet<RespawningCatchableFish>();
            // Each turtle needs an Animator in its children. Culling is forced to AlwaysAnimate so
            // turtles the camera is not looking at still update their skinned pose before BakeMesh
            // samples it.
            Animator[] animators = turtles.Select( t => t.Body.GetComponentInChildren<Animator>() ).ToArray();
            AnimatorCullingMode[] originalAnimatorCulling =
                animators.Select( a => a.cullingMode ).ToArray();
            foreach( Animator animator in animators )
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // One mesh is reused for every bake to avoid allocating per sample; it is destroyed in
            // RestoreState.
            Mesh snapshot = new Mesh();
            Time.timeScale = 5f;
            try
            {
            while( Time.time - start < seconds )
            {
                // A zero time scale would stop Time.time from advancing and stall the loop, so the
                // run aborts instead.
                if( Time.timeScale <= 0f )
                    throw new InvalidOperationException( "Wildlife review was paused by gameplay UI; use a completed-mission isolated fixture." );
                for( int i = 0; i < agents.Length; i++ )
                {
                    AquaticRoamingAgent agent = agents[ i ];
                    Vector3 position = agent.Body.position;
                    Vector3 delta = position - previous[ i ];
                    delta.y = 0f;
                    Vector3 heading = agent.Body.forward;
                    heading.y = 0f;
                    // A dot below -0.02 means horizontal motion more than about 91 degrees from
                    // the nose, that is, moving backward. Frames that moved less than about 0.003
                    // units are ignored because their direction is noise.
                    if( delta.sqrMagnitude > 0.00001f &&
                        Vector3.Dot( delta.normalized, heading.normalized ) < -0.02f )
                    {
                        forwardMotion = false;
                        // Only the first backward case is kept, as the detail line in Result.txt.
                        if( forwardDetail.Length == 0 )
                            forwardDetail = $"{agent.name} t={Time.time - start} p={position} delta={delta} nose={heading}";
                    }
                    finite &= float.IsFinite( position.sqrMagnitude );
                    previous[ i ] = position;
                }
                for( int i = 0; i < dolphins.Length; i++ )
                {
                    DolphinBayController dolphin = dolphins[ i ];
                    Vector3 forward = Vector3.ProjectOnPlane( dolphin.Swimmer.forward, Vector3.up )
                        .normalized;
                    Vector3 positionDelta = dolphin.Swimmer.position - podHeadPositions[ i ];
                    positionDelta.y = 0f;
                    float step = positionDelta.magnitude;
                    // Vector3.Angle gives the unsigned heading change since last frame, from 0 to
                    // 180 degrees.
                    float signedYaw = Vector3.Angle( podHeadings[ i ], forward );
                    // Counted only when the dolphin was airborne both last frame and this frame,
                    // so yaw during a jump shows up here.
                    if( wasAirborne[ i ] && dolphin.Airborne )
                        maximumAirborneYaw = Mathf.Max( maximumAirborneYaw, signedYaw );
                    wasAirborne[ i ] = dolphin.Airborne;
                    // A heading change over 0.15 degrees while moving less than 0.0001 units
                    // counts as turning on the spot.
                    if( signedYaw > 0.15f && step < 0.0001f )
                        stationaryPivots++;
                    if( step > 0.001f )
                    {
                        // Yaw per metre of travel; for example, a 1 degree turn over a 0.05 unit
                        // step gives 20 degrees per metre.
                        maximumCleanYawPerMetre = Mathf.Max( maximumCleanYawPerMetre, signedYaw / step );
                        // Slip is the angle between the actual horizontal movement and the
                        // flattened nose direction.
                        maximumCleanSlip = Mathf.Max( maximumCleanSlip,
                            Vector3.Angle( positionDelta, forward ) );
                        if( signedYaw > 0.2f ) observedTurns++;
                    }
                    // Pitch comes from the vertical component of the nose; forward.y of 0.5 gives
                    // asin(0.5) = 30 degrees. The clamp keeps Asin inside its domain.
                    float pitch = Mathf.Abs( Mathf.Asin(
                        Mathf.Clamp( dolphin.Swimmer.forward.y, -1f, 1f ) ) * Mathf.Rad2Deg );
                    maximumPitch = Mathf.Max( maximumPitch, pitch );
                    podHeadings[ i ] = forward;
                    podHeadPositions[ i ] = dolphin.Swimmer.position;
                    // A sequence starts when the roaming yaw rate exceeds 12 in magnitude, then
                    // continues regardless of yaw until 20 frames are saved. Frames are spaced at
                    // least 0.12 game seconds apart.
                    if( capturedTurnFrames[ i ] < 20 &&
                        (capturedTurnFrames[ i ] > 0 ||
                         Mathf.Abs( dolphin.Roaming.SwimYawRate ) > 12f) &&
                        Time.time >= nextTurnCapture[ i ] )
                    {
                        nextTurnCapture[ i ] = Time.time + 0.12f;
                        Vector3 position = state.camera.transform.position;
                        Quaternion rotation = state.camera.transform.rotation;
                        // The first frame chooses a side-on camera offset at a distance of at
                        // least 1.8, or 1.6 times the skin bounds diagonal, pulled back along the
                        // heading by a fifth. A bounds diagonal of 2.5 gives distance 4.
                        if( capturedTurnFrames[ i ] == 0 )
                        {
                            Bounds skin = dolphin.Swimmer
                                .GetComponentInChildren<SkinnedMeshRenderer>().bounds;
                            float distance = Mathf.Max( 1.8f,
                                skin.size.magnitude * 1.6f );
                            Vector3 offset = dolphin.Swimmer.right * distance -
                                             dolphin.Roaming.Heading * (distance * 0.2f);
                            // The side whose GroundAt value is lower is used by flipping the
                            // offset.
                            if( dolphin.Roaming.GroundAt( dolphin.Swimmer.position + offset ) >
                                dolphin.Roaming.GroundAt( dolphin.Swimmer.position - offset ) )
                                offset = -offset;
                            state.camera.transform.position =
                                dolphin.Swimmer.position + offset;
                            state.camera.transform.LookAt( dolphin.Swimmer.position );
                            // Later frames reuse this offset and rotation, so the sequence follows
                            // the dolphin from a fixed relative viewpoint.
                            turnCameraOffset[ i ] = offset;
                            turnCameraRotation[ i ] = state.camera.transform.rotation;
                        }
                        else
                        {
                            state.camera.transform.SetPositionAndRotation(
                                dolphin.Swimmer.position + turnCameraOffset[ i ],
                                turnCameraRotation[ i ] );
                        }
                        // Files are named Turn-<dolphin>-00 through Turn-<dolphin>-19; the
                        // post-increment advances the count after the name is built.
                        CaptureImage( state.camera , state.directory,
                            $"Turn-{dolphin.name}-{capturedTurnFrames[ i ]++:D2}" );
                        // The camera pose is put back so other captures and LateUpdate start from
                        // where they were.
                        state.camera.transform.SetPositionAndRotation( position , rotation );
                    }
                }
                if( Time.time >= nextLog )
                {
                    // The sampling block runs about once per game second, which also sets the unit
                    // of decisionSamples.
                    nextLog = Time.time + 1f;
                    decisionSamples++;
                    for( int i = 0; i < dolphins.Length; i++ )
                    {
                        Vector3 delta = dolphins[ i ].Swimmer.position - podMovementPosition[ i ];
                        delta.y = 0f;
                        // Time still under 0.02 units of horizontal movement since the last sample
                        // adds the elapsed interval, and larger movement resets it. Three
                        // consecutive still one-second samples give about 3.
                        stopwatch[ i ] = delta.magnitude < 0.02f ?
                            stopwatch[ i ] + Time.time - stopwatchTime : 0f;
                        maximumStop = Mathf.Max( maximumStop, stopwatch[ i ] );
                        podMovementPosition[ i ] = dolphins[ i ].Swimmer.position;
                    }
                    stopwatchTime = Time.time;
                    foreach( AquaticRoamingAgent agent in agents )
                    {
                        Vector3 position = agent.Body.position;
                        float ground = agent.GroundAt( position );
                        minimumLandClearance = Mathf.Min( minimumLandClearance,
                            position.y - ground );
                        // Habitat bits from every agent are OR-ed together; the pass check
                        // requires all five low bits.
                        habitatsMask |= agent.HabitatsSeen;
                        // Invariant formatting keeps decimal points as dots, so the CSV parses the
                        // same on any locale.
                        csv.AppendLine( FormattableString.Invariant(
                            $"{Time.time - start:F1},{agent.name},{position.x:F3},{position.y:F3},{position.z:F3},{agent.Activity},{agent.Destination.x:F2},{agent.Destination.z:F2},{agent.DistanceTravelled:F1},{agent.DestinationsReached},{agent.BeachLandings},{agent.WaterReturns}" ) );
                        // A non-dolphin agent counts as on land when the ground beneath it is more
                        // than 0.1 above water level. There the navigation cell under it must
                        // allow the Land route kind.
                        if( !agent.Profile.dolphin && ground > agent.Navigation.waterLevel + 0.1f )
                        {
                            landSamples++;
                            permittedLanding &= agent.Navigation.CanUse(
                                agent.Navigation.Index( position ),
                                AquaticNavigation.RouteKind.Land );
                            SkinnedMeshRenderer selectedSkin = agent.Body
                                .GetComponentInChildren<SkinnedMeshRenderer>();
                            selectedSkin.BakeMesh( snapshot , false );
                            Vector3[] vertices = snapshot.vertices;
                            // Every 53rd baked vertex is checked in world space against the
                            // ground, and the lowest one is recorded with context in landDetail.
                            for( int stride = 0; stride < vertices.Length; stride += 53 )
                            {
                                Vector3 w = selectedSkin.transform.TransformPoint( vertices[ stride ] );
                                float clearance = w.y - agent.GroundAt( w );
                                if( clearance < minimumRootClearance )
                                {
                                    minimumRootClearance = clearance;
                                    landDetail = $"{agent.name} t={Time.time - start} root={position} vertex={w} bounds={selectedSkin.bounds} state={agent.Activity}";
                                }
                            }
                        }
                    }
                    // Progress.txt is overwritten every 12 game seconds with a per-agent snapshot,
                    // so a long run can be watched from outside.
                    if( Time.time - start >= nextProgress )
                    {
                        nextProgress += 12f;
                        File.WriteAllText( Path.Combine( state.directory , "Progress.txt" ) ,
                            $"seconds={Time.time - start}\n" + string.Join( "\n" ,
                                agents.Select( a => $"{a.name} {a.Body.position} goal={a.Destination} {a.Activity} travel={a.DistanceTravelled:F1} arrivals={a.DestinationsReached} replans={a.Replans} speed={a.SwimSpeed:F2} yaw={a.SwimYawRate:F1} obstruction={a.SwimObstruction} beach={a.BeachLandings}/{a.WaterReturns}" ) ) );
                    }
                    // The pod shape uses dolphins 0, 1 and 2 in the order Find returned them,
                    // flattened to the horizontal plane.
                    Vector3 first = dolphins[ 0 ].Swimmer.position;
                    Vector3 second = dolphins[ 1 ].Swimmer.position;
                    Vector3 third = dolphins[ 2 ].Swimmer.position;
                    first.y = second.y = third.y = 0f;
                    // Half the cross product magnitude is the triangle area; points (0,0), (4,0)
                    // and (0,3) give 12 * 0.5 = 6.
                    float area = Vector3.Cross( second - first , third - first ).magnitude * 0.5f;
                    float longest = Mathf.Max(
                        Vector3.Distance( first , second ) ,
                        Vector3.Distance( first , third ) ,
                        Vector3.Distance( second , third ) );
                    // longestSegment and shortestSegment track the largest and smallest pod area,
                    // and the two chord values track the largest and smallest longest side.
                    longestSegment = Mathf.Max( longestSegment , area );
                    shortestSegment = Mathf.Min( shortestSegment , area );
                    longestChord = Mathf.Max( longestChord , longest );
                    shortestChord = Mathf.Min( shortestChord , longest );
                    // Area over the square of the longest side is 0 for three points in a line and
                    // about 0.433 for an equilateral triangle. The example above gives 6 / 25 =
                    // 0.24, which counts as non-linear.
                    if( longest > 1f && area / (longest * longest) > 0.06f ) nonlinearSamples++;
                    // Only the pairs 0-1 and 1-2 are compared; both destinations must be more than
                    // 4 apart for the sample to count.
                    if( Vector3.Distance( dolphins[ 0 ].Roaming.Destination ,
                        dolphins[ 1 ].Roaming.Destination ) > 4f &&
                        Vector3.Distance( dolphins[ 1 ].Roaming.Destination ,
                            dolphins[ 2 ].Roaming.Destination ) > 4f )
                        independentGoalSamples++;
                    foreach( DolphinBayController dolphin in dolphins )
                    {
                        SkinnedMeshRenderer skin =
                            dolphin.Swimmer.GetComponentInChildren<SkinnedMeshRenderer>();
                        skin.BakeMesh( snapshot , false );
                        Vector3[] dolphinVertices = snapshot.vertices;
                        // Every 31st baked dolphin vertex is tested; a negative clearance means
                        // part of the skin is below the ground.
                        for( int stride = 0; stride < dolphinVertices.Length; stride += 31 )
                        {
                            Vector3 world = skin.transform.TransformPoint( dolphinVertices[ stride ] );
                            float ground = dolphin.Roaming.GroundAt( world );
                            float clearance = world.y - ground;
                            if( clearance < minimumSkinClearance )
                            {
                                minimumSkinClearance = clearance;
                                dolphinSkinDetail =
                                    $"{dolphin.name} seconds={Time.time - start:F3} root={dolphin.Swimmer.position:F3} forward={dolphin.Swimmer.forward:F3} vertex={world:F3} ground={ground:F5} airborne={dolphin.Airborne}";
                            }
                        }
                    }
                    // Every fish any dolphin last caught is remembered. Depletion is recorded if
                    // any of them is unavailable at a sample.
                    foreach( DolphinBayController dolphin in dolphins )
                    {
                        if( dolphin.LastCaughtFish )
                        {
                            trackedFish.Add( dolphin.LastCaughtFish );
                            fishConsumed |= !dolphin.LastCaughtFish.IsAvailable;
                        }
                    }
                    // Replenishment is set once any tracked fish reports itself available at a
                    // sample.
                    foreach( RespawningCatchableFish fish in trackedFish )
                        if( fish && fish.IsAvailable ) fishReplenished = true;
                    // One pod shot is taken the first time the pod triangle area exceeds 20.
                    if( !state.captured.Contains( "Pod spread" ) && area > 20f )
                    {
                        state.owner.showPod = true;
                        state.owner.PlaceCamera();
                        CaptureImage( state.camera , state.directory , "Pod spread" );
                        state.captured.Add( "Pod spread" );
                    }
                    if( !state.captured.Contains( "Breach" ) )
                    {
                        if( dolphins.Any( d => d.Airborne ) )
                        {
                            state.owner.showPod = true;
                            state.owner.PlaceCamera();
                            CaptureImage( state.camera , state.directory , "Breach" );
                            state.captured.Add( "Breach" );
                        }
                    }
                    // Candidates for the turtle shots: resting; on land above water plus 0.15
                    // while not resting; back in water deeper than 1 after a return; within 18
                    // horizontal units of a fixed point.
                    AquaticRoamingAgent sleeping = turtles.FirstOrDefault( t => t.Resting );
                    AquaticRoamingAgent beach = turtles.FirstOrDefault(
                        t => t.GroundAt( t.Body.position ) >
                            t.Navigation.waterLevel + 0.15f && !t.Resting );
                    AquaticRoamingAgent returned = turtles.FirstOrDefault(
                        t => t.WaterReturns > 0 &&
                            t.GroundAt( t.Body.position ) < t.Navigation.waterLevel - 1f );
                    AquaticRoamingAgent moat = turtles.FirstOrDefault(
                        t => Vector3.Distance( new Vector3( t.Body.position.x , 0f ,
                                t.Body.position.z ) ,
                            new Vector3( -366f , 0f , -84f ) ) < 18f );
                    CaptureSubject( beach, $"Beach crawl", ref state );
                    CaptureSubject( sleeping, $"Beach rest", ref state );
                    CaptureSubject( returned , "Water return" , ref state );
                    CaptureSubject( moat , "Moat visit" , ref state );
                }
                yield return null;
            }
            // Totals across the six turtles; at least two landings and one return are required.
            int landings = turtles.Sum( t => t.BeachLandings );
            int returns = turtles.Sum( t => t.WaterReturns );
            // The frame-sampled curvature and slip are kept only for reporting. Pass decisions use
            // the per-step maxima and counts from each dolphin's roaming component, which replace
            // the local values.
            float frameTurnCurvature = maximumCleanYawPerMetre;
            float frameTurnSlip = maximumCleanSlip;
            maximumCleanYawPerMetre = dolphins.Max( d => d.Roaming.MaximumStepCurvature );
            maximumCleanSlip = dolphins.Max( d => d.Roaming.MaximumStepSlip );
            stationaryPivots = dolphins.Sum( d => d.Roaming.StationaryPivotSteps );
            observedTurns = dolphins.Sum( d => d.Roaming.TurningSteps );
            // Turning passes only with no skin below ground, no yaw while airborne, no stop of 6
            // seconds or more and no pivots. It also needs more than 100 turning steps and
            // curvature, slip and pitch under their limits.
            bool turningPassed = minimumSkinClearance >= 0f &&
                                 maximumAirborneYaw < 0.1f &&
                                 maximumStop < 6f && stationaryPivots == 0 &&
                                 observedTurns > 100 && maximumCleanYawPerMetre < 53f &&
                                 maximumCleanSlip < 18f && maximumPitch < 56f;
            // The overall result also requires finite positions, forward motion, permitted
            // landings, clearance limits and travel and arrival minimums. Pod shape variation,
            // goal independence, two exits and entries per dolphin, fish eaten and restored, and
            // all five habitat bits are required as well.
            bool passed = turningPassed && finite &&
                          permittedLanding && forwardMotion &&
                          minimumLandClearance > -0.08f &&
                          minimumRootClearance > -0.1f && landings >= 2 &&
                          returns >= 1 &&
                          agents.All( a => a.DistanceTravelled >
                              (a.Profile.dolphin ? 250 : 80) ) &&
                          agents.All( a => a.DestinationsReached >= 2 ) &&
                          longestSegment - shortestSegment > 20f &&
                          longestChord - shortestChord > 6f &&
                          nonlinearSamples > decisionSamples * 0.12f &&
                          independentGoalSamples > decisionSamples * 0.5f &&
                          dolphins.All( d => d.Exits >= 2 && d.Entries >= 2 ) &&
                          fishConsumed && fishReplenished && (habitatsMask & 31)==31;
            string result = FormattableString.Invariant( $"AQUATIC_ROAMING_RUNTIME pass={passed} seconds={seconds} actors=9 finite={finite} forward={forwardMotion} permittedLand={permittedLanding} rootGroundClearance={minimumLandClearance:F3} landVertexClearance={minimumRootClearance:F3} beachLandings={landings} waterReturns={returns} podArea={shortestSegment:F1}..{longestSegment:F1} podSpan={shortestChord:F1}..{longestChord:F1} nonLinearFraction={(float)nonlinearSamples / decisionSamples:F2} independentGoalFraction={(float)independentGoalSamples / decisionSamples:F2} habitatsMask={habitatsMask} fishEaten={trackedFish.Count} depleted={fishConsumed} replenished={fishReplenished}\n" );
            result +=
                $"DOLPHIN_NATURAL_TURNS pass={turningPassed} pivotFrames={stationaryPivots} turnSamples={observedTurns} maxYawDegreesPerMetre={maximumCleanYawPerMetre:F3} maxSlipDegrees={maximumCleanSlip:F3} maxPitchDegrees={maximumPitch:F3} longestStopSeconds={maximumStop:F3} maxAirborneYawDegrees={maximumAirborneYaw:F3} skinGroundClearance={minimumSkinClearance:F3} acceleratedFrameChordCurvature={frameTurnCurvature:F3} acceleratedFrameChordSlip={frameTurnSlip:F3}\n";
            result += $"Dolphin skin detail: {dolphinSkinDetail}\n";
            result += $"Forward detail: {forwardDetail}\nLand detail: {landDetail}\n";
            foreach( AquaticRoamingAgent agent in agents )
                result += $"{agent.name}: travel={agent.DistanceTravelled:F1}, arrivals={agent.DestinationsReached}, visits={agent.HabitatVisits}, habitats={agent.HabitatsSeen}, landings={agent.BeachLandings}, returns={agent.WaterReturns}, replans={agent.Replans}, activity={agent.Activity}\n";
            foreach( DolphinBayController dolphin in dolphins )
                result += $"{dolphin.name}: exits={dolphin.Exits}, entries={dolphin.Entries}, fishEaten={dolphin.FishEaten}\n";
            // Result and trajectory files are written before the failure throw, so evidence
            // survives a failed run.
            File.WriteAllText( Path.Combine( state.directory , "Result.txt" ) , result );
            File.WriteAllText( Path.Combine( state.directory , "Trajectories.csv" ) , csv.ToString() );
            Debug.Log( result );
            if( !passed ) throw new InvalidOperationException( result );
            }
            finally
            {
                // Runs whether the loop finishes or throws, so the scene's time scale and camera
                // are restored either way.
                RestoreState();
            }
            // Reached only after a passing run, because a failure throws out of the coroutine
            // first; the realtime wait still works with any time scale.
            if( quit )
            {
                yield return new WaitForSecondsRealtime( 2f );
                Application.Quit( 0 );
            }

            // Local function so it can reach the saved originals, animators and snapshot captured
            // by the iterator.
            void RestoreState()
            {
                for( int i = 0; i < animators.Length; i++ )
                    if( animators[ i ] ) animators[ i ].cullingMode = originalAnimatorCulling[ i ];
                Time.timeScale = originalTimeScale;
                state.owner.subject = null;
                state.owner.cameraView = null;
                // Destroying the review component stops its LateUpdate from moving the camera; the
                // restored pose below then remains.
                Destroy( state.owner );
                Destroy( snapshot );
                state.camera.transform.SetPositionAndRotation( originalCamera , originalRotation );
                state.camera.fieldOfView = originalField;
                state.camera.nearClipPlane = originalNear;
            }
        }


        /// <summary>
        /// Placing the camera in LateUpdate, with this late execution order, frames the animals
        /// after they have moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            PlaceCamera();
        }

        /// <summary>
        /// In pod mode the camera looks at the dolphins' centroid from a fixed diagonal. That
        /// offset is (1, 0.8, -1) scaled by at least 12 or 1.4 times the farthest dolphin's
        /// distance, so an extent of 10 gives (14, 11.2, -14). In subject mode it sits forward,
        /// right and above the first child renderer's bounds centre.
        /// </summary>
        private void PlaceCamera()
        {
            if( !cameraView ) return;
            if( showPod )
            {
                Vector3 center = Vector3.zero;
                foreach( DolphinBayController dolphin in pod )
                    center += dolphin.Swimmer.position;
                center /= pod.Length;
                float extent = pod.Max( d =>
                    Vector3.Distance( center , d.Swimmer.position ) );
                cameraView.transform.position =
                    center + new Vector3( 1f , 0.8f , -1f ) * Mathf.Max( 12f , extent * 1.4f );
                cameraView.transform.LookAt( center );
            }
            else if( subject )
            {
                Vector3 focus = subject.GetComponentInChildren<Renderer>().bounds.center;
                cameraView.transform.position = focus + subject.forward * 1.8f +
                                               subject.right * 1.7f + Vector3.up * 0.75f;
                cameraView.transform.LookAt( focus );
            }

            cameraView.enabled = true;
        }

        /// <summary>
        /// Renders the camera once into a temporary 1600x900 target with a 24-bit depth buffer and
        /// saves it as a PNG named after the label. The previous target and active texture are
        /// restored afterward.
        /// </summary>
        private static void CaptureImage( Camera camera , string directory , string name )
        {
            RenderTexture target = new RenderTexture( 1600 , 900 , 24 );
            RenderTexture previousActive = RenderTexture.active;
            RenderTexture previousTarget = camera.targetTexture;
            camera.targetTexture = target;
            camera.Render();
            RenderTexture.active = target;
            Texture2D image = new Texture2D( 1600 , 900 , TextureFormat.RGB24 , false );
            // ReadPixels copies from RenderTexture.active, which is why the target is made active
            // first.
            image.ReadPixels( new Rect( 0 , 0 , 1600 , 900 ) , 0 , 0 );
            image.Apply();
            File.WriteAllBytes( Path.Combine( directory , $"{name}.png" ) , image.EncodeToPNG() );
            camera.targetTexture = previousTarget;
            RenderTexture.active = previousActive;
            Destroy( target );
            Destroy( image );
        }

        /// <summary>
        /// Shared state passed by ref to CaptureSubject: labels already saved, the review
        /// component, the camera and the output directory.
        /// </summary>
        private struct CaptureState
        {
            public HashSet<string> captured; public AquaticRoamingReview owner;
            public Camera camera; public string directory;
        }
    }
}
