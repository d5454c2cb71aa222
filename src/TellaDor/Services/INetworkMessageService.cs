/*
 * Puts the server side of UNET messaging behind an interface. Handlers are registered with
 * NetworkServer, and a message goes to every client connection except the host's own. The two type
 * numbers are the ids of the free route arrow's settings request and response.
 */
namespace TellaDor.Services
{
	using UnityEngine.Networking;

	public static class NetMessageType
	{
		public const short FREEROUTEARROW_INITSETTINGS_REQUEST = 1001;
		public const short FREEROUTEARROW_INITSETTINGS_RESPONSE = 1002;
	}

	public interface INetworkMessageService
	{
		void RegisterServerMessageHandler(short msgType, NetworkMessageDelegate handler);
		void ServerSendMessageToOthers(short msgType, MessageBase message);
	}

	public class NetworkMessageService : INetworkMessageService
	{
		public void RegisterServerMessageHandler(short msgType, NetworkMessageDelegate handler)
		{
			NetworkServer.RegisterHandler(msgType, handler);
		}

		// Every client connection but the host's own and the empty slots of clients that have gone.
		public void ServerSendMessageToOthers(short msgType, MessageBase message)
		{
			foreach (var connection in NetworkServer.connections)
			{
				if (connection != null && connection.hostId != -1)
					connection.Send(msgType, message);
			}
		}
	}
}
