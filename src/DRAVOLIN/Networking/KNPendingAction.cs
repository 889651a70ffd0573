/*
 * Holds a two-argument callback with its two arguments so the call can run later; Execute passes
 * the stored arguments unchanged.
 */
namespace DRAVOLIN.Networking
{
	using System;

	/// <summary>
	/// COMMON public.<br/>
	/// Saves general purpose delayed execution event.
	/// </summary>
	public sealed class KNPendingAction
	{
		private readonly Action<object, object> action;
		private readonly object actionObject1;
		private readonly object actionObject2;

		public KNPendingAction(Action<object, object> action, object actionObject1 = null, object actionObject2 = null)
		{
			this.action = action;
			this.actionObject1 = actionObject1;
			this.actionObject2 = actionObject2;
		}

		public void Execute()
		{
			// Arguments left out of the constructor arrive here as null, so the callback must
			// accept null.
			this.action(this.actionObject1, this.actionObject2);
		}
	}
}
