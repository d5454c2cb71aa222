/*
 * Holds a route's saved attributes for XML, while the live node objects stay out of the XML. Node
 * settings are written from the live nodes and, after a read, are kept aside until nodes exist.
 * createInitDataStruct snapshots copies of the current values so that resetToInitValues can
 * restore them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace RouteCreator {
    // The persistent attributes of one free route, saved as XML in the scenario.
    public class TMFreeRouteData {
        public int id;
        public string name;
        public string prefab;
        public float initialSpeed;
        public bool loop;
        public Vector3 characterPosition;
        public Vector3 characterRotation;
        public List<Vector3> floorPoints = new List<Vector3>();
        [XmlIgnore] public FreeRouteNodeList nodes = new FreeRouteNodeList();
        private FreeRouteNode.Settings[] _readNodeSettings = new FreeRouteNode.Settings[0];
        private (float initialSpeed, bool loop, FreeRouteNode.Settings[] nodeSettings) _initData;

        public TMFreeRouteData() {
        }

        public TMFreeRouteData(Vector3 initPos, int id, RouteDefaultSettings defaults, string name) {
            this.id = id;
            this.name = name;
            initialSpeed = defaults.initialSpeed;
            loop = defaults.loop;
            characterPosition = initPos;
        }

        // Those of the current nodes, or the read ones until nodes are made from them.
        public FreeRouteNode.Settings[] nodeSettings {
            // With no live nodes the getter returns the array that was read, so serializing a
            // loaded route whose nodes are not yet built writes back its read settings unchanged.
            get => nodes.Count > 0 ? nodes.Select(node => node.GetSettings).ToArray() : _readNodeSettings;
            set => _readNodeSettings = value;
        }

        [XmlIgnore] public Transform[] ControlPath => nodes.ControlPath;

        // The placed nodes, not the inserted ones.
        [XmlIgnore]
        public Transform[] LineRendererPath =>
            nodes.Where(node => node.IsPartOfLineRenderPath).Select(node => node.transform).ToArray();

        /// <summary>
        /// Each settings object is copied, so later edits to the nodes leave the snapshot as it
        /// was.
        /// </summary>
        public void createInitDataStruct() =>
            _initData = (initialSpeed, loop, nodes.Select(node => node.GetSettings.Copy()).ToArray());

        public void resetToInitValues() {
            initialSpeed = _initData.initialSpeed;
            loop = _initData.loop;
            // Expects a snapshot with at least as many entries as there are nodes, otherwise this
            // throws. Each entry is copied again so the snapshot survives further edits.
            for (var i = 0; i < nodes.Count; i++) {
                nodes[i].GetSettings = _initData.nodeSettings[i].Copy();
            }
        }
    }

    public class FreeRouteNodeList : List<FreeRouteNode> {
        public int NodeCount => Count;
        public Transform[] ControlPath => this.Select(node => node.transform).ToArray();
        public bool IsDirty { get; private set; }

        public bool NodesInserted() => Exists(node => !node.IsPartOfLineRenderPath);

        // Marks the route changed since it was loaded or saved.
        public void SetDirty() => IsDirty = true;
    }
}
