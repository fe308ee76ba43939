/*
 * Placeholder action whose Validate always passes and whose Execute has no effect.
 */
using EWatch.Models;

namespace EWatch.Actions {
    public class ActionNop : BaseAction {
		public const string Name = "nop";

		#region .ctor
		public ActionNop() {
		}
		#endregion

		#region Public Methods
		public override bool Validate() {
			return true;
		}
		public override void Execute(LogData data) {
			// donothing
		}
		#endregion
    }
}
