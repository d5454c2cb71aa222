/*
 * A network message that pairs a chase arrow's network id with the id of the entity it stands
 * over, plus that entity's asset type and whether it is a bicycle; the constructor only copies the
 * four values.
 */
using UnityEngine.Networking;

namespace RouteCreator {
    // Tells the second player which entity a chase arrow stands over.
    public class FreeRouteArrowNetMessage : MessageBase {
        public NetworkInstanceId arrowId;
        public NetworkInstanceId entityId;
        public AssetType type;
        public bool isBicycle;

        public FreeRouteArrowNetMessage(NetworkInstanceId arrowId, NetworkInstanceId entityId, AssetType type, bool isBicycle) {
            this.arrowId = arrowId;
            this.entityId = entityId;
            this.type = type;
            this.isBicycle = isBicycle;
        }
    }
}
