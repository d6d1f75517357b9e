/*
 * Declares what a plugin host must supply: the native API and the EvteFen object, plus
 * notifications of control value and property value changes.
 */
namespace EvteFen
{
    using System;

    public partial class PluginManager
    {
        // -- TYPES

        internal interface IPluginHost
        {
            INativeApi GetNativeApi();

            EvteFen GetEvteFen();

            void ControlValueChanged(String folderName, String actionType, String commandName, String paramsAndId);

            /// <summary>
            /// Takes the same four identifying strings as ControlValueChanged.
            /// </summary>
            void ControlPropertyValueChanged(String folderName, String actionType, String commandName, String paramsAndId);
        }
    }
}
