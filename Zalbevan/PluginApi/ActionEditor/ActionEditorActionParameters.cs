namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The values an action-editor action was assigned with, by control name.
    /// </summary>
    public class ActionEditorActionParameters
    {
        public ActionEditorActionParameters()
        {
        }

        public ActionEditorActionParameters(IEnumerable<KeyValuePair<String, String>> parameters)
        {
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    this.Parameters[parameter.Key] = parameter.Value;
                }
            }
        }

        public StringDictionaryNoCase Parameters { get; set; } = new StringDictionaryNoCase();

        public Int32 Count => this.Parameters.Count;

        public Boolean TryGetString(String controlName, out String value) => this.Parameters.TryGetValue(controlName, out value);

        /// <summary>
        /// The value of a control; null when it has none.
        /// </summary>
        public String GetString(String controlName) => this.TryGetString(controlName, out var value) ? value : null;
    }
}
