namespace Zalbevan
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The value an adjustment shows beside its image: text (e.g. "50 %"), and for adjustments
    /// with limits the number and its range.
    /// </summary>
    public class PluginAdjustmentValue
    {
        public PluginAdjustmentValue(String valueString)
        {
            this.ValueString = valueString;
        }

        public PluginAdjustmentValue(Double value, Double? minValue, Double? maxValue)
            : this(value, minValue, maxValue, value.ToString(CultureInfo.CurrentCulture))
        {
        }

        public PluginAdjustmentValue(Double value, Double? minValue, Double? maxValue, String valueString)
        {
            this.Value = value;
            this.MinValue = minValue;
            this.MaxValue = maxValue;
            this.ValueString = valueString;
        }

        public String ValueString { get; }

        /// <summary>
        /// Null for a value that is only text.
        /// </summary>
        public Double? Value { get; }

        public Double? MinValue { get; }

        public Double? MaxValue { get; }

        public String GetValueString() => this.ValueString;

        public override String ToString() => this.ValueString ?? "";
    }
}
