/*
 * Stores a wheel page as a template name plus case-insensitive string parameters. Adjustment and
 * action names live under fixed parameter keys. Action names are packed into one string, and
 * TryGetActionNames splits that string back into a list.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class ProfileLayoutWheelPage : ProfileLayoutItem
    {
        /// <summary>
        /// Starts as an empty dictionary, so the constructors and setters can add keys at once.
        /// </summary>
        private StringDictionaryNoCase parameters = new StringDictionaryNoCase();

        public ProfileLayoutWheelPage(String templateName, IReadOnlyDictionary<String, String> parameters, String displayName)
        {
            this.TemplateName = templateName;
            // The entries are copied into this page's own dictionary.
            this.Parameters.AddRange(parameters);
            this.DisplayName = displayName;
        }

        /// <summary>For the JSON reader: the entries come from the Parameters property (a copy that keeps references can't pass them to the constructor).</summary>
        [Newtonsoft.Json.JsonConstructor]
        private ProfileLayoutWheelPage()
        {
        }

        public String TemplateName { get; set; }

        public StringDictionaryNoCase Parameters { get => this.parameters; set => this.parameters = value; }

        public void SetParameter(String parameterName, String parameterValue) => this.Parameters[parameterName] = parameterValue;

        public Boolean IsWheelToolGeneric()
        {
            // Matches case-insensitively on the prefix, so a template name of "genericDial" also
            // counts.
            return this.TemplateName.StartsWithNoCase("Generic");
        }

        public Boolean TryGetAdjustmentName(out String adjustmentName)
        {
            return this.Parameters.TryGetValueSafe("adjustmentName", out adjustmentName);
        }

        public void SetAdjustmentName(String adjustmentName)
        {
            this.Parameters["adjustmentName"] = adjustmentName;
        }

        public Boolean TryGetActionNames(out String[] actionNames)
        {
            if (this.Parameters.TryGetValueSafe("actionNames", out var actionNamesString))
            {
                // Splits on either of two separator characters and drops empty pieces; one name,
                // the U+20AC separator, then a second name gives two names, and doubled separators
                // add no empty names.
                actionNames = actionNamesString.Split(new Char[] { (Char)0x1e, (Char)0x20AC }, StringSplitOptions.RemoveEmptyEntries);

                return true;
            }

            actionNames = null;

            return false;
        }

        public void SetActionNames(IEnumerable<String> actionNames)
        {
            // Joins with U+20AC, one of the two characters TryGetActionNames splits on, so the
            // names read back the same unless a name contains a separator or is empty.
            var actionNamesString = actionNames == null ? null : String.Join("\u20ac", actionNames);
            this.Parameters["actionNames"] = actionNamesString;
        }
    }
}
