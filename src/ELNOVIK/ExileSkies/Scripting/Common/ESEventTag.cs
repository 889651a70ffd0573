namespace ELNOVIK.ExileSkies.Scripting.Common
{
	/// <summary>
	/// Client to server event tags, the byte values of their EXILE_SKIES_EVENT codes.
	/// </summary>
	public static class ESEventTag
	{
		/// <summary>
		/// Each constant is the enum value cast to byte. A constant cast is checked at compile
		/// time, so every event used here must have a value from 0 to 255.
		/// </summary>
		public const byte CLIENT_UPDATE_DYN_DATA =				(byte)EXILE_SKIES_EVENT.USER_INPUT;
		public const byte CLIENT_REQ_BOOST =					(byte)EXILE_SKIES_EVENT.CLIENT_BOOST_STATE_CHANGE;
		public const byte CLIENT_TARGETING_REQUEST =			(byte)EXILE_SKIES_EVENT.TARGET_TAG;
		public const byte CLIENT_OVERHEAT_MANUAL_RECOVERY =		(byte)EXILE_SKIES_EVENT.MANUAL_OVERHEAT_FIX;
		public const byte CLIENT_SHIP_COLLISIONS_PENDING =		(byte)EXILE_SKIES_EVENT.PENDING_COLLISIONS;
		public const byte CLIENT_SHIP_COLLISIONS_LAND_PENDING =	(byte)EXILE_SKIES_EVENT.PENDING_LAND_COLLISIONS;
		public const byte CLIENT_SHOOT_CANNON =					(byte)EXILE_SKIES_EVENT.PLAYER_SHOOT_REQUEST;
		public const byte CLIENT_SHOOT_MISSILE =				(byte)EXILE_SKIES_EVENT.PLAYER_MISSILE_REQUEST;
	}
}
