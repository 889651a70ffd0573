namespace DRAVOLIN.Networking {
	internal static class Errors {
		/// <summary>
		/// This error is when length of the message to Send to the user is bigger than the buffer
		/// </summary>
		public const string MWE0001	= "#MWE0001";
		/// <summary>
		/// This error is when length of the message to Send to the user is bigger than the buffer
		/// </summary>
		public const string MWE0002	= "#MWE0002";

		/// <summary>
		/// Undocumented codes; keep them unique when adding more.
		/// </summary>
		public const string MWP0001	= "#MWP0001";
		public const string MWP0002	= "#MWP0002";

		public const string WS0001	= "#WS0001";
		public const string WS0002	= "#WS0002";
		public const string WS0003	= "#WS0003";

		public const string NH0001	= "#NH0001";
		public const string NH0002	= "#NH0002";
		public const string NH0003	= "#NH0003";
		public const string NH0004	= "#NH0004";
	}
}
