/*
 * Binds one control id to its optional press and rotate action assignments, plus nested
 * assignments. A control matches an action name if either of its own assignments does.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
	using System.Collections.Generic;

	public class DeviceState72ControlAssignment
	{
		public int ControlId { get; set; }

		public DeviceState72ControlActionAssignment PressActionAssignment { get; set; }

		public DeviceState72ControlActionAssignment RotateActionAssignment { get; set; }

		/// <summary>
		/// Neither constructor sets this, so it stays null unless assigned.
		/// </summary>
		public List<DeviceState72ControlAssignment> NestedControlAssignments { get; set; }

		public DeviceState72ControlAssignment()
		{
		}

		public DeviceState72ControlAssignment(int controlId, DeviceState72ControlActionAssignment pressActionAssignment, DeviceState72ControlActionAssignment rotateActionAssignment)
		{
			this.ControlId = controlId;
			this.PressActionAssignment = pressActionAssignment;
			this.RotateActionAssignment = rotateActionAssignment;
		}

		/// <summary>
		/// A missing assignment counts as no match, because null compared with true is false.
		/// </summary>
		public bool ContainsActionName(string actionName) => this.PressActionAssignment?.ContainsActionName(actionName) == true || this.RotateActionAssignment?.ContainsActionName(actionName) == true;
	}
}
