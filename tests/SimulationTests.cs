/*
 * Drives FreeRouteRuntimeManager through routes that Host authors, saves and reloads, then moves
 * time on with Run and checks positions, speeds, nodes, lights and network state. Speeds passed to
 * or returned by the manager are in km/h, and node data keeps m/s: SetInititalSpeed(36) stores 10.
 * The default route starts at 30 km/h with a 50 km/h limit. Play puts the user car at (-10, 0, 0)
 * and starts the route; Simulate alone leaves the entity in the pool.
 */
using System.Collections.Generic;
using RouteCreator;
using TellaDor.Services;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Tests.Host;

namespace Tests {
    public class SimulationTests {
        [Fact]
        public void TheRuntimeManagerCreatesTheSavedRoutesWithTheirEntitiesInTheDisabledPool() {
            var manager = Simulate(null, new Vector3(-10, 0, 0));
            var route = manager._freeRoutes[Name];

            // The mask must equal 7 << 8, that is 1792.
            Assert.Equal(7 << 8, manager.groundLayerMask);
            Assert.True(manager.UserVehicleReady && manager.FrEntitiesReady);
            Assert.Same(route, manager._freeRoutesList[0]);
            Assert.Equal(3, route.routeData.nodes.NodeCount);
            Assert.True(route._isClosed);
            // Until it is enabled, the entity waits at PoolPos, inactive.
            Assert.Equal(manager.PoolPos, route._character.transform.position);
            Assert.False(route._character.gameObject.activeInHierarchy);
            Assert.NotNull(route._character.gameObject.GetComponent<BraveTia.SmartObjects.SmartFreeRoute>());
        }

        [Fact]
        public void ARoutePlaysStopsResumesEndsAndResetsByName() {
            var manager = Play();
            var entity = manager._freeRoutes[Name]._character.transform;
            // From 30 km/h (8.33 m/s), 50 frames cover a little more than 8.33 m, and the range
            // allows for some acceleration.
            Run(1);
            Assert.InRange(entity.position.z, 8.5f, 9.2f);
            manager.StopRoute(Name);
            var stoppedAt = entity.position;
            Run(1);
            // A stopped route holds the entity still through a full second of frames.
            Assert.Equal(stoppedAt, entity.position);
            Assert.False(manager.IsPlaying(Name));

            manager.ResumeRoute(Name);
            Run(1);
            Assert.True(entity.position.z > stoppedAt.z + 8);
            // Ten more seconds carry the entity past the 100 m end, where it stops at the last
            // node with speed 0.
            Run(10);
            Assert.False(manager.IsPlaying(Name));
            Assert.Equal(new Vector3(0, 0, 100), entity.position);
            Assert.Equal(0, manager.GetEntitySpeed(Name));

            // Reset puts the entity back on node 0, at the origin.
            manager.ResetRoute(Name);
            Assert.Equal(Vector3.zero, entity.position);
        }

        [Fact]
        public void ALoopingRouteStartsAgainAfterTheEnd() {
            var manager = Play(route => route.routeData.loop = true);
            // Eleven seconds run past the 100 m end, so a looping route has begun again and is
            // back within its first 60 m.
            Run(11);

            Assert.True(manager.IsPlaying(Name));
            Assert.InRange(manager._freeRoutes[Name]._character.transform.position.z, 0, 60);
        }

        [Fact]
        public void TheEntityLooksAheadAlongThePathAndItsCurrentNodeFollowsIt() {
            // The path runs straight to node 1 and then bends toward +x.
            var manager = Play(null, new Vector3(0, 0, 0), new Vector3(0, 0, 50), new Vector3(50, 0, 100));
            var route = manager._freeRoutes[Name];
            Run(4);
            // After 4 s the entity has not reached z = 50 and still faces +z.
            Assert.Equal(0, route.CurrentNode);
            Assert.True(route._character.transform.forward.z > 0.95f);
            // By 6.5 s it has passed node 1 and turned toward node 2.
            Run(2.5f);
            Assert.Equal(1, route.CurrentNode);
            Assert.True(route._character.transform.forward.x > 0.3f);
        }

        [Fact]
        public void ABrakingNodeStopsTheEntityWithItsBrakeLightsOn() {
            var manager = Play(route => route.SetBrakeIntensity(0, 1));
            var entity = manager._freeRoutes[Name]._character;
            // Braking at 7 m/s² from 8.33 m/s stops the entity in about 1.2 s after 8.33² / 14 ≈
            // 4.96 m, within the 4.5 to 5.5 m range.
            Run(2);

            Assert.False(manager.IsPlaying(Name));
            Assert.Equal(-7, manager.GetEntityAccel(Name));
            Assert.InRange(entity.transform.position.z, 4.5f, 5.5f);
            Assert.True(entity.graphicsDescriptor.BrakeLights.activeSelf);
        }

        [Fact]
        public void TheEntityKeepsUnderTheMaxSpeedAndDrivesAtAForcedSpeed() {
            var manager = Play(route => {
                route.SetMaxSpeed(0, 10);
                route.SetMaxSpeed(1, 10);
            });
            Run(4);
            // Node max speed is in m/s: 10 m/s shows as 36 km/h once four seconds of acceleration
            // reach the limit.
            Assert.InRange(manager.GetEntitySpeed(Name), 35.5f, 36.1f);

            // The forced speed applies at once: 72 km/h is 20 m/s, so half a second covers about
            // 10 m.
            manager.SetRouteToForcedSpeed(Name, 72);
            var entity = manager._freeRoutes[Name]._character.transform;
            var from = entity.position.z;
            Run(0.5f);
            Assert.Equal(72, manager.GetEntitySpeed(Name));
            Assert.InRange(entity.position.z - from, 9.5f, 10.5f);
            Assert.True(manager.GetEntityIsForcedSpeed(Name));
        }

        [Fact]
        public void ABackwardsNodeTurnsTheEntityAroundAsItGoesOn() {
            var manager = Play(route => route.SetBackwards(0, true));
            var entity = manager._freeRoutes[Name]._character.transform;
            Run(1);

            // The entity faces -z but still moves forward along the route, past z = 5 after one
            // second.
            Assert.True(entity.forward.z < -0.9f);
            Assert.True(entity.position.z > 5);
        }

        [Fact]
        public void AVehicleShowsTheLightsAndBlinkersOfItsNode() {
            var manager = Play(route => {
                route.SetLights(0, true);
                route.SetBlinkerLights(0, (int) LightsOption.left);
            });
            var graphics = manager._freeRoutes[Name]._character.graphicsDescriptor;
            // Run totals of 0.3, 0.7 and 1.2 s find the left blinker on, off and on again, with
            // the right blinker off throughout.
            Run(0.3f);
            Assert.True(graphics.HeadLights.activeSelf);
            Assert.Equal((true, false), (graphics.LeftBlinker.activeSelf, graphics.RightBlinker.activeSelf));
            Run(0.4f);
            Assert.False(graphics.LeftBlinker.activeSelf);
            Run(0.5f);
            Assert.True(graphics.LeftBlinker.activeSelf);
        }

        [Fact]
        public void ScenarioCommandsChangeTheCurrentNodeAndCarryItToTheFollowingOnes() {
            var manager = Play(route => route.SetLights(1, true));
            var nodes = manager._freeRoutes[Name].routeData.nodes;
            // After 0.1 s the entity is still on node 0 when the commands arrive.
            Run(0.1f);
            manager.SetRouteMaxSpeed(Name, 40);
            manager.SetInititalSpeed(Name, 36);
            manager.SetLoop(Name, true);
            manager.SetEntity(Name, "FreeRoutePedestrian");

            Assert.Equal(40, manager.getEntityMaxSpeed(Name), 3);
            // Node 1's authored lights are gone, while its max speed still holds the default 50
            // km/h, stored as 50/3.6 m/s.
            Assert.False(nodes[1].Lights);
            Assert.Equal(50 / 3.6f, nodes[1].MaxSpeed, 3);
            // The 36 km/h command is kept as 10 m/s in the route data.
            Assert.Equal(10, manager._freeRoutes[Name].routeData.initialSpeed, 3);
            Assert.Equal(36, manager.GetInitialSpeed(Name), 3);
            Assert.True(manager.GetLoop(Name));
            Assert.Equal("FreeRoutePedestrian", manager.GetEntitiy(Name));
            Assert.True(manager._freeRoutes[Name]._character.isPedestrian);

            // Setting the acceleration after a stop sets the route playing again.
            manager.StopRoute(Name);
            manager.SetRouteAcceleration(Name, 2);
            Assert.True(manager.IsPlaying(Name));
        }

        [Fact]
        public void QueriesAnswerForTheRouteByNameAndId() {
            var manager = Play(route => route.SetAcceleration(0, 2));
            var route = manager._freeRoutes[Name];
            Run(1);

            Assert.Same(route, manager.GetFrcFromRouteId(route.routeData.id));
            Assert.Equal(2, manager.GetEntityAccel(Name));
            // A 2 m/s² node acceleration for one second adds 2 × 3.6 = 7.2 km/h to the 30 km/h
            // start, which gives 37.2.
            Assert.InRange(manager.GetEntitySpeed(Name), 36.5f, 37.5f);
            Assert.False(manager.GetEntityHasCollided(Name));
            Assert.False(manager.GetEntityIsPasive(Name));
        }

        [Fact]
        public void TheSavedSettingsComeBackAfterScenarioCommands() {
            var manager = Play();
            // The snapshot holds the defaults of 50 and 30 km/h, so the changes that follow are
            // undone by the reset.
            manager.StoreInitSettingsForAllRoutes();
            manager.SetRouteMaxSpeed(Name, 20);
            manager.SetInititalSpeed(Name, 10);
            manager.ResetRouteToSavedSettings(Name);

            Assert.Equal(50, manager.getEntityMaxSpeed(Name), 3);
            Assert.Equal(30, manager.GetInitialSpeed(Name), 3);
        }

        [Fact]
        public void AnEntityIsShownAndHidden() {
            var manager = Simulate(null, new Vector3(-10, 0, 0));
            var entity = manager._freeRoutes[Name]._character.gameObject;
            manager.Enable(Name, true);
            Assert.True(entity.activeInHierarchy);
            // Enabling places the entity on node 0, at the origin.
            Assert.Equal(Vector3.zero, entity.transform.position);

            manager.Enable(Name, false);
            Assert.False(entity.activeInHierarchy);
            // A hidden entity reports 0 for both distances.
            Assert.Equal(0, manager.GetDistanceToUserVehicle(Name));
            Assert.Equal(0, manager.GetOvertakeDistance(Name));
        }

        [Fact]
        public void AHitStopsTheRouteAndItsPedestrianAnimation() {
            var manager = Play(route => route.SetEntity("FreeRoutePedestrian"));
            var entity = manager._freeRoutes[Name]._character;
            Run(0.5f);
            // The hit is matched by the entity's transform, not by the route name.
            manager.StopRouteOnHit(entity.transform);

            Assert.False(manager.IsPlaying(Name));
            Assert.False(entity.animator.enabled);
            manager.PlayRoute(Name);
            // Playing again turns the pedestrian's animator back on.
            Assert.True(entity.animator.enabled);
        }

        [Fact]
        public void TheDistanceAndOvertakeDistanceToTheUserCarComeFromTheirBoxes() {
            var manager = Simulate(route => route.SetEntity("FreeRoutePedestrian"), new Vector3(0, 0, 10),
                new Vector3(5, 0, 10), new Vector3(5, 0, 30));
            manager.Enable(Name, true);

            // The car is 1.8 m wide and 4.5 m long: its right side is 4.1 m from the pedestrian beside its middle.
            Assert.Equal(4.1f, manager.GetDistanceToUserVehicle(Name), 2);
            // The car's front is at z = 12.25, so the pedestrian at z = 10 is 2.25 m short of it;
            // moved to z = -10, the front is at -7.75 and the gap is 17.75.
            Assert.Equal(-2.25f, manager.GetOvertakeDistance(Name), 2);
            Car.Model3D.transform.position = new Vector3(0, 0, -10);
            Assert.Equal(17.75f, manager.GetOvertakeDistance(Name), 2);
            // Changed into a car at run time, behind node 0: the distance is between the perimeter points of the two cars.
            manager.SetEntity(Name, "FreeRouteCar");
            Assert.Equal(13.63f, manager.GetDistanceToUserVehicle(Name), 2);

            // A car straight ahead at 20 m, the angle to it past the last perimeter angle: from the front to its back.
            manager = Simulate(null, Vector3.zero, new Vector3(0, 0, 20), new Vector3(0, 0, 60));
            manager.Enable(Name, true);
            // 20 m less the user car's 2.25 m front half and the other car's 2.25 m back half
            // gives 15.5.
            Assert.Equal(15.5f, manager.GetDistanceToUserVehicle(Name), 1);
        }

        [Fact]
        public void AChaseArrowStandsOverTheEntityAndIsSentToTheSecondPlayer() {
            var manager = Play();
            var entity = manager._freeRoutes[Name]._character;
            var secondPlayer = new NetworkClient();
            var received = new List<FreeRouteArrowNetMessage>();
            secondPlayer.RegisterHandler(NetMessageType.FREEROUTEARROW_INITSETTINGS_RESPONSE,
                message => received.Add(message.ReadMessage<FreeRouteArrowNetMessage>()));
            new NetworkClient().Connect();
            // The second player then takes slot 2, and the arrow message goes only to it.
            NetworkServer.connections[1] = null; // A client that has gone leaves its slot empty.
            secondPlayer.Connect();
            var arrowPrefab = Settings.chaseArrowIndication;
            Settings.chaseArrowIndication = new GameObject("NotAnArrow");
            // A prefab without the arrow component is reported with its name, and no arrow is
            // made.
            Assert.Contains("prefab: NotAnArrow", Errors(() => manager.SetChasedGizmosActive(Name, true)));
            Settings.chaseArrowIndication = arrowPrefab;
            manager.SetChasedGizmosActive(Name, true);

            var arrow = entity.transform.GetComponentInChildren<UI.Widgets.InGame.ChasedFreeRouteArrow>();
            // The arrow is a child of the entity, 2 m above it.
            Assert.Equal(2, arrow.transform.position.y, 3);
            // netIdsSync maps the arrow's network id to the entity's.
            Assert.Equal(entity.netId, manager.netIdsSync[arrow.netId]);
            Assert.Single(received);
            Assert.Equal((arrow.netId, entity.netId, AssetType.car, false),
                (received[0].arrowId, received[0].entityId, received[0].type, received[0].isBicycle));

            // Asking again for the init settings sends one more response to the same player.
            secondPlayer.Send(NetMessageType.FREEROUTEARROW_INITSETTINGS_REQUEST, null);
            Assert.Equal(2, received.Count);

            manager.SetChasedGizmosActive(Name, false);
            // Switching the arrow off destroys it, so Unity's bool check on it is false, and the
            // id map is emptied.
            Assert.False(arrow);
            Assert.Empty(manager.netIdsSync);
        }

        [Fact]
        public void TheFakeHeadTrackingServiceGetsReady() {
            IHeadTrackingService service = new FakeHeadTrackingService();
            IHeadTrackingService readied = null;
            service.OnServiceReady += ready => readied = ready;
            Assert.False(service.IsServiceReady);

            // Ready is raised with the service itself; ServiceName is the full type name.
            service.GlobalInitialization();
            service.ResetCentering();
            Assert.True(service.IsServiceReady);
            Assert.Same(service, readied);
            Assert.Equal("TellaDor.Services.FakeHeadTrackingService", service.ServiceName);
        }
    }
}
