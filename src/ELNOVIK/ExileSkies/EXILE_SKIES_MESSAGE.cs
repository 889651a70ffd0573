/*
 * Message kinds: acknowledgement steps, client and server info, and event batches.
 */
namespace ELNOVIK.ExileSkies
{
	public enum EXILE_SKIES_MESSAGE
	{
		UNKNOWN = 0,
		ACK_CHL = 10,
		ACK_RESULT	=	11,
		CLIENT_INFO	=	12,
		SERVER_INFO =	13,
		EVENTS		=	50
	}
}
