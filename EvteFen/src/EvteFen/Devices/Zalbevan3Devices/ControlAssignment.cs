/*
 * Describes one control by id, with optional press and rotate action assignments; DeviceState30
 * builds it from a layout control and hands it to RequestControlRedraw.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ControlAssignment
    {
        private readonly int controlId;
        private readonly ControlActionAssignment pressActionAssignment;
        private readonly ControlActionAssignment rotateActionAssignment;

        public int ControlId => this.controlId;

        public ControlActionAssignment PressActionAssignment => this.pressActionAssignment;

        public ControlActionAssignment RotateActionAssignment => this.rotateActionAssignment;

        /// <summary>
        /// DeviceState30 uses this when the layout has no entry for the control id, so both
        /// assignments are null and the control shows nothing.
        /// </summary>
        public ControlAssignment(int controlId)
            : this(controlId, null, null)
        {
        }

        public ControlAssignment(int controlId, ControlActionAssignment pressActionAssignment, ControlActionAssignment rotateActionAssignment)
        {
            this.controlId = controlId;
            this.pressActionAssignment = pressActionAssignment;
            this.rotateActionAssignment = rotateActionAssignment;
        }
    }
}
