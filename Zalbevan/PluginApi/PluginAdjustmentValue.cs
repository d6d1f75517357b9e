namespace Zalbevan
{
    using System;

    /// <summary>
    /// The value an adjustment shows beside its image (text, e.g. "50 %").
    /// </summary>
    public class PluginAdjustmentValue
    {
        private readonly String _value;

        public PluginAdjustmentValue(String value)
        {
            this._value = value;
        }

        public String GetValueString() => this._value;

        public override String ToString() => this._value ?? "";
    }
}
