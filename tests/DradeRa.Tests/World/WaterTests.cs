/*
 * Tests water lookups through LocalWaterSurface's static TryGetSurfaceAt and its per-instance
 * TryGetSurfaceY, setting up a planar surface, the density fade of MarineAbsorptionRegion, and the
 * additive loading of the ocean scene with the shipping scene. Every pool comes from one helper,
 * which sizes a BoxCollider and sets a flat surface height.
 */
using System;
using DradeRa.Water;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace DradeRa.Tests.World
{
    [Collection("Engine")]
    public class WaterTests : WorldEngine
    {
        /// <summary>
        /// The BoxCollider, centred on the object, marks the volume the surface answers for.
        /// surfaceY is the flat water height, which need not be the box's top.
        /// </summary>
        static LocalWaterSurface Pool(Vector3 centre, Vector3 size, float surfaceY)
        {
            var pool = new GameObject("Pool");
            pool.transform.position = centre;
            pool.AddComponent<BoxCollider>().size = size;
            LocalWaterSurface surface = pool.AddComponent<LocalWaterSurface>();
            surface.Configure(surfaceY);
            return surface;
        }

        [Fact]
        public void AWaterSurfaceAnswersAHeightQueryAtAPointOverIt()
        {
            Pool(new Vector3(0f, 10f, 0f), new Vector3(10f, 2f, 10f), 10.25f);
            // The point (2, 9.5, −3) lies within the 10 by 10 footprint around the origin, but x
            // 20 lies outside it, so only the first query finds water.
            Assert.True(LocalWaterSurface.TryGetSurfaceAt(new Vector3(2f, 9.5f, -3f), out float height));
            Assert.Equal(10.25f, height);
            Assert.False(LocalWaterSurface.TryGetSurfaceAt(new Vector3(20f, 9.5f, 0f), out _));
        }

        [Fact]
        public void WhereSurfacesOverlapTheHighestWinsAndADisabledOneIsGone()
        {
            Pool(new Vector3(0f, 10f, 0f), new Vector3(10f, 2f, 10f), 10.25f);
            LocalWaterSurface upper = Pool(new Vector3(1f, 14f, 1f), new Vector3(4f, 2f, 4f), 14.5f);
            // y 12 lies outside both boxes, which span y 9 to 11 and y 13 to 15, yet each still
            // answers. The higher surface, 14.5, is returned first.
            Assert.True(LocalWaterSurface.TryGetSurfaceAt(new Vector3(1f, 12f, 1f), out float height));
            Assert.Equal(14.5f, height);
            upper.enabled = false;
            Assert.True(LocalWaterSurface.TryGetSurfaceAt(new Vector3(1f, 12f, 1f), out height));
            Assert.Equal(10.25f, height);
        }

        [Fact]
        public void AFloorBoundSurfaceGivesNoWaterMoreThanFiveCentimetresBelowItsVolume()
        {
            LocalWaterSurface pool = Pool(new Vector3(0f, 10f, 0f), new Vector3(10f, 2f, 10f), 10.25f);
            // The box's bottom is at y 9. With the floor on, 8.96 is 4 cm below it and still finds
            // water, while 8.9 is 10 cm below it and does not.
            pool.ConfigureQueryFloor(true);
            Assert.True(LocalWaterSurface.TryGetSurfaceAt(new Vector3(0f, 8.96f, 0f), out _));
            Assert.False(LocalWaterSurface.TryGetSurfaceAt(new Vector3(0f, 8.9f, 0f), out _));
        }

        [Fact]
        public void APlanarSurfaceSolvesItsHeightAndAVerticalPlaneIsRefused()
        {
            LocalWaterSurface pool = Pool(new Vector3(0f, 10f, 0f), new Vector3(20f, 8f, 20f), 10f);
            // Origin (0,10,0) with offsets (2,1,0) and (0,0,1) gives y = 10 + x/2: 12 at x = 4.
            pool.ConfigurePlane(new Vector3(0f, 10f, 0f), new Vector3(2f, 11f, 0f), new Vector3(0f, 10f, 1f));
            // x 4 gives y 12 whatever the z, because the third point adds no slope along z.
            Assert.True(pool.TryGetSurfaceY(new Vector3(4f, 0f, 3f), out float y));
            Assert.Equal(12f, y, 4);
            // These three points span the z = 0 plane, whose normal is horizontal, so the plane
            // cannot give a single height over a point.
            Assert.Throws<ArgumentException>(() =>
                pool.ConfigurePlane(Vector3.zero, new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f)));
        }

        [Theory]
        [InlineData(200f, 0.5f)]
        [InlineData(325f, 0.3f)]
        [InlineData(400f, 0.1f)]
        public void MarineAbsorptionFadesFromItsDensityToTheBaseAcrossTheFeather(float x, float expected)
        {
            var region = new GameObject("Bay").AddComponent<MarineAbsorptionRegion>();
            // At x 200, inside the radius, the full density 0.5 applies. At 325 the result is half
            // of 0.5 plus half of the base 0.1, which is 0.3. At 400 the point is past the feather
            // and only the base 0.1 remains.
            region.Configure(new Vector2(260f, 230f), 0.5f, 0.5f);
            // 325 along x is 1.25 of the radius, halfway through the feather.
            Assert.Equal(expected, MarineAbsorptionRegion.EffectiveDensityAt(new Vector3(x, 0f, 0f), 0.1f), 4);
        }

        [Fact]
        public void LoadingTheShippingSceneBringsItsOceanSceneAdditively()
        {
            global::Player.Program.Boot();
            SceneManager.LoadScene(ShippingOceanBootstrap.ShippingSceneName);
            // Five frames give the additive load time to finish, and the shipping scene must still
            // be the active one afterwards.
            PlayerLoopRunner.Step(5);
            Assert.True(SceneManager.GetSceneByName(ShippingOceanBootstrap.OceanSceneName).isLoaded);
            Assert.Equal(ShippingOceanBootstrap.ShippingSceneName, SceneManager.GetActiveScene().name);
        }
    }
}
