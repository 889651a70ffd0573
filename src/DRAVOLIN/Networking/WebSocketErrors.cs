using System;

namespace DRAVOLIN.Networking {
	static class WebSocketErrors {
		/// <summary>
		/// Cannot join websockets list
		/// <see cref="WebSocketListManager.tryToJoinAvailableWebSocket"/>
		/// </summary>
		public const string WSE0001
			= "WSE0001";

		/// <summary>
		/// Cannot close web sockets, as non of them exists
		/// <see cref="WebSocketListManager.closeWebSocket"/>
		/// </summary>
		public const string WSE0002
			= "WSE0002"; 
		
		/// <summary>
		/// Web Socket specified was not found in the list
		/// <see cref="WebSocketListManager.closeWebSocket"/>
		/// </summary>
		public const string WSE0003
			= "WSE0003";

		/// <summary>
		/// Address specified in the settings is null <see cref="WebSocketListManager.InitializeProperties"/>
		/// </summary>
		public const string WSE0004
			= "WSE0004"; 
		
		/// <summary>
		/// Index is already set for this web socket id <see cref="WebSocketListManager"/>
		/// <see cref="WebSocketListManager.InitializeWebSocketId"/>
		/// </summary>
		public const string WSE0005
			= "WSE0005";
	}
}
