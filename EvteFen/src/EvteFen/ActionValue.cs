namespace EvteFen
{
    using System;

    /// <summary>A value that goes along with an operation (a download's user state, for example), shown by its text.</summary>
    public class ActionValue<T>
    {
        public ActionValue(T value)
        {
            this.Value = value;
        }

        public T Value { get; }

        public override String ToString() => this.Value?.ToString() ?? "";
    }
}
