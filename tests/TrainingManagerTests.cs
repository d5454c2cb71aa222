/*
 * Checks route authoring in the Training Manager editor: naming, entity placement, closing a route
 * onto the ground, inserting and deleting nodes, node and entity settings, the XML round trip,
 * preview playback and gizmos. Each test starts from TrainingManager(), a fresh install with
 * Ground on the ground layer. Author closes a route by setting EditionStatus to false, which
 * builds its floor points and its line renderer.
 */
using System.Linq;
using RouteCreator;
using UnityEngine;
using Xunit;
using static Tests.Host;

namespace Tests {
    public class TrainingManagerTests {
        [Fact]
        public void CreatingARouteNamesItAndSpawnsTheDefaultEntityAtItsFirstNode() {
            var manager = TrainingManager();
            var route = manager.CreateFreeRoute(new Vector3(3, 0, 4));

            Assert.Equal(Name, route.routeData.name);
            // The new route's first node becomes the manager's selected node.
            Assert.Same(route.routeData.nodes[0], manager._selectedNode);
            Assert.Equal(new Vector3(3, 0, 4), route.routeData.nodes[0].NodePos);
            Assert.Equal(AssetType.car, route._character.type);
            Assert.Equal("FreeRoute_2", manager.CreateFreeRoute(Vector3.zero).routeData.name);
        }

        [Fact]
        public void WithTheSecondNodeTheEntityStandsOnTheGroundBeforeNodeZeroFacingIt() {
            // The nodes sit at y = 2 while the ground is at y = 0.
            var route = TrainingManager().CreateFreeRoute(new Vector3(0, 2, 0));
            route.CreateFreeRouteNode(new Vector3(0, 2, 20));

            // A car 4.5 m long stands its length and 2 m behind the node, on the ground at 0.
            Assert.Equal(new Vector3(0, 0, -6.5f), route._character.transform.position);
            Assert.True(route._character.transform.forward.z > 0.9f);
        }

        [Fact]
        public void ClosingProjectsTheRouteOntoTheGroundEvenWhenItsColliderIsOff() {
            var manager = TrainingManager();
            var ground = Ground.GetComponent<TerrainCollider>();
            ground.enabled = false;
            var route = Author(manager, new Vector3(0, 2, 0), new Vector3(0, 2, 20), new Vector3(20, 2, 40));

            Assert.True(route._isClosed);
            // Closing still hits the disabled collider, and the collider is left disabled
            // afterwards.
            Assert.False(ground.enabled);
            // 41 floor points make 40 segments: the mesh has two vertices per point (82) and two
            // triangles per segment, 40 × 2 × 3 = 240 indices.
            Assert.Equal(41, route.routeData.floorPoints.Count);
            Assert.All(route.routeData.floorPoints, point => Assert.Equal(0, point.y));
            var line = manager._lineRenderers[route.routeData.id];
            Assert.Equal(41, line._unityEngineLineRender.positionCount);
            Assert.Equal(82, line._meshCollider.sharedMesh.vertices.Length);
            Assert.Equal(240, line._meshCollider.sharedMesh.triangles.Length);
            // Projection changes only the floor path; the node objects stay at y = 2.
            Assert.Equal(new Vector3(20, 2, 40), route.routeData.nodes[2].transform.position);
        }

        [Fact]
        public void ARouteThatNeverMeetsTheGroundIsReportedAndKeepsNoFloorPath() {
            var manager = TrainingManager();
            Object.Destroy(Ground);
            FreeRouteController route = null;
            var errors = Errors(() => route = Author(manager, new Vector3(0, 0, 0), new Vector3(0, 0, 20)));

            // With no ground, the failed raycast is logged, and the route keeps no floor points.
            Assert.Contains("Raycast did not hit", errors);
            Assert.Empty(route.routeData.floorPoints);
        }

        [Fact]
        public void InsertingOnTheLineAddsAPassiveNodeWithTheSettingsOfTheNodeBefore() {
            var route = Author(TrainingManager(), Straight);
            route.SetMaxSpeed(0, 5);
            route.EditionStatus = true;
            // A point on an existing node adds nothing, so the count stays at 3.
            route.InsertNodeInPoint(new Vector3(0, 0, 50));
            Assert.Equal(3, route.routeData.nodes.NodeCount);

            // An off-line point snaps onto the line, to (0, 0, 25), and goes in after node 0.
            route.InsertNodeInPoint(new Vector3(0.3f, 0, 25.2f));
            route.EditionStatus = false;

            var inserted = route.routeData.nodes[1];
            Assert.Equal(new[] {0, 1, 2, 3}, route.routeData.nodes.Select(node => node.Id));
            Assert.Equal(new Vector3(0, 0, 25), inserted.NodePos);
            Assert.True(inserted.IsPasiveNode);
            Assert.False(inserted.IsPartOfLineRenderPath);
            // The inserted node copies node 0's max speed of 5; the later nodes get new ids.
            Assert.Equal(5, inserted.MaxSpeed);
            Assert.Equal($"InsertedNode_1_fromRoute_{route.routeData.id}", inserted.name);
            // Sprites follow the role: first node, passive inserted node, active node.
            Assert.Equal(new[] {Settings.firstNodeSprite, Settings.passiveNodeSprite, Settings.activeNodeSprite},
                route.routeData.nodes.Take(3).Select(node => node.GetComponent<SpriteRenderer>().sprite));
        }

        [Fact]
        public void DeletingHandsTheActiveStateOnAndRenumbersTheNodes() {
            var route = Author(TrainingManager(), Straight.Append(new Vector3(0, 0, 150)).ToArray());
            var nodes = route.routeData.nodes;
            route.SetPassive(1, true);
            // Deleting node 0 makes the passive node after it, now node 0, active.
            route.DeleteNode(nodes[0]);
            Assert.False(nodes[0].IsPasiveNode);

            route.SetPassive(2, true);
            // The same handoff happens in the middle: the passive old node 3 becomes nodes[1] and
            // turns active, and the names follow the new ids.
            route.DeleteNode(nodes[1]);
            Assert.False(nodes[1].IsPasiveNode);
            Assert.Equal(new[] {0, 1}, nodes.Select(node => node.Id));
            Assert.Equal($"tmFreeRouteNode_1_fromRoute_{route.routeData.id}", nodes[1].name);

            // The last node, active, has none after it to hand the state on to.
            route.DeleteNode(nodes[1]);
            Assert.Equal(new[] {0}, nodes.Select(node => node.Id));
            route.DeleteNode(nodes[0]);
            Assert.Empty(nodes);
        }

        [Fact]
        public void TheRouteNameEntityAndNodeSettingsChange() {
            var route = Author(TrainingManager(), Straight);
            var car = route._character.gameObject;
            route.SetRouteName("Main street");
            route.SetEntity("FreeRoutePedestrian");
            route.SetLights(1, true);
            route.SetBackwardsLights(1, true);
            route.SetBlinkerLights(1, 2);
            route.SetBackwards(1, true);
            route.SetForceSpeedBool(1, true);
            route.SetForcedSpeed(1, 3);
            route.SetAcceleration(1, 2);
            route.SetBrakeIntensity(1, 0.5f);

            Assert.Equal("Main street", route.routeData.name);
            Assert.True(route._character.isPedestrian);
            // The replaced car object has been destroyed, so Unity's bool check on it is false.
            Assert.False(car);
            // Changing node settings marks the node list dirty.
            Assert.True(route.routeData.nodes.IsDirty);
            var node = route.routeData.nodes[1];
            Assert.Equal((true, true, 2, true, true, 3f, 2f, 0.5f), (node.Lights, node.BacwardsLights, node.BlinkerLights,
                node.Backwards, node.ForceVehicleSpeed, node.forcedSpeed, node.AccelerationInms2, node.BrakeIntensity));
        }

        [Fact]
        public void AnUnknownEntityIsReportedAndTheRouteKeepsItsEntity() {
            var route = Author(TrainingManager(), Straight);
            var entity = route._character;

            // An unknown prefab name is logged, and the existing entity stays in place.
            Assert.Contains("Unable to instantantiate", Errors(() => route.SetEntity("Unicorn")));
            Assert.Same(entity, route._character);
            Assert.True(entity.gameObject);
        }

        [Fact]
        public void ARouteReadBackFromXmlKeepsItsSettingsAndNodes() {
            var route = Author(TrainingManager(), new Vector3(0, 0, 0), new Vector3(0, 0, 20), new Vector3(20, 0, 40));
            route.SetEntity("FreeRouteTruck");
            route.routeData.loop = true;
            route.SetMaxSpeed(2, 7);
            route.SetPassive(1, true);

            // The XML is read back into TMFreeRouteData, where the nodes come as nodeSettings.
            var read = Load(Save(route));

            Assert.Equal((route.routeData.id, Name, "FreeRouteTruck", route.routeData.initialSpeed, true),
                (read.id, read.name, read.prefab, read.initialSpeed, read.loop));
            Assert.Equal(route.routeData.characterPosition, read.characterPosition);
            Assert.Equal(route.routeData.floorPoints, read.floorPoints);
            // Only node 1 was made passive, and the flag survives the round trip.
            Assert.Equal(new[] {false, true, false}, read.nodeSettings.Select(node => node.IsPasiveNode));
            Assert.Equal(7, read.nodeSettings[2].MaxSpeed);
            Assert.Equal(new Vector3(20, 0, 40), read.nodeSettings[2].NodePos);
        }

        [Fact]
        public void APreviewPlaysStopsResumesAndShowsTheLineAgainAtTheEnd() {
            var manager = TrainingManager();
            var route = Author(manager, Straight);
            var line = manager._lineRenderers[route.routeData.id].gameObject;
            var entity = route._character.transform;
            route.IsCharacterVisible = true;
            // The preview hides the route line while it plays.
            manager.SetRouteLineRendererEnabled(route, false);
            route.Play();
            Run(1);
            route.Stop();
            var stoppedAt = entity.position;
            Run(1);
            Assert.Equal(stoppedAt, entity.position);
            Assert.False(line.activeSelf);

            route.Resume();
            // Fifteen seconds are enough to reach the 100 m end; finishing shows the line again.
            Run(15);
            Assert.False(route.IsPlaying);
            Assert.True(line.activeSelf);
            Assert.Equal(new Vector3(0, 0, 100), entity.position);
            // Reset puts the entity back on node 0, at the origin.
            route.ResetRoute();
            Assert.Equal(Vector3.zero, entity.position);
        }

        [Fact]
        public void GizmosDrawTheControlAndFloorPaths() {
            var route = Author(TrainingManager(), Straight);
            // Gizmos.Drawn records the lines drawn, and the assertions count them by color: 40
            // with a full blue channel and 800 with a full green channel.
            route.OnDrawGizmos();

            Assert.Equal(40, Gizmos.Drawn.Count(line => line.color.b == 1));
            Assert.Equal(800, Gizmos.Drawn.Count(line => line.color.g == 1));
        }
    }
}
