/*
 * Two-state integer enum: VACANT is 0, BUSY is 1.
 */
namespace DRAVOLIN.Networking {
	public enum PARSER_STATE : int {
		VACANT		= 0,
		BUSY		= 1,
	}
}
