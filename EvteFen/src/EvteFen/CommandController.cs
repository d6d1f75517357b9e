/*
 * Exposes shortcut-driven commands as parameters of one dynamic command. UpdateParameters rebuilds
 * the parameter list and a map from action name to key combination from the supplied actions. It
 * keeps only actions for the current operating system that yield a combination from the selector.
 * RunCommand later looks up the chosen parameter in that map and hands it to the application,
 * which must be set by UpdateParameters first.
 */
namespace EvteFen
{
    using Zalbevan;
    using System;
    using System.Collections.Generic;

    //#############################################################################################
    //#############################################################################################
    //#############################################################################################
    // CommandController
    //#############################################################################################
    //#############################################################################################
    //#############################################################################################

    internal class CommandController : PluginDynamicCommand
    {
        //#######################################################################################
        // VARS
        //#######################################################################################

        private VirtualPluginApplication m_application;
        /// <summary>
        /// Keyed by action name; a value may be null when the collection yields none.
        /// </summary>
        private readonly DictionaryNoCase<KeyboardKey[]> m_allShortcuts = new DictionaryNoCase<KeyboardKey[]>();

        //#######################################################################################
        // CONSTRUCTORS
        //#######################################################################################

        //#############################################
        // constructor
        //#############################################

        public CommandController() : base(DeviceType.All)
        {
            this.Name = @"DynamicCommand";
        }

        //#######################################################################################
        // METHODS
        //#######################################################################################

        //#############################################
        // UpdateParameters
        //#############################################

        public void UpdateParameters(VirtualPluginApplication application, List<VirtualPluginCommand> actions, VirtualPluginShortcutSelector shortcutSelector)
        {
            this.m_application = application ?? throw new ArgumentNullException(nameof(application));
            // Clearing parameters and map together keeps them in step, so actions removed from the
            // configuration disappear on reload.
            this.RemoveAllParameters();
            this.m_allShortcuts.Clear();
            foreach (VirtualPluginCommand action in actions)
            {
                // Actions for other operating systems are dropped without a warning.
                if (action.OperatingSystem.HasFlag(Helpers.GetOperatingSystem()))
                {
                    if (action.TryGetAnyShortcuts(shortcutSelector, out KeyboardKeyCollection keyCombination))
                    {
                        this.AddParameter(action.Name, action.DisplayName, action.GroupName).SetDescription(action.Description);
                        this.m_allShortcuts[action.Name] = keyCombination?.ToArray();
                    }
                    else
                    {
                        Tracer.Warning("Ignored action \"" + action.DisplayName + "\" with identifier <" + action.Name + "> due to missing keyboard shortcuts");
                    }
                }
            }
            // The total counts every supplied action, including those skipped by operating system.
            Tracer.Trace("Loaded " + this.m_allShortcuts.Count + "/" + actions.Count + " actions into virtual plugin command");
            // Notified once, after all parameters and shortcuts are in place.
            this.ParametersChanged();
        }

        //#############################################
        // RunCommand
        //#############################################

        protected override void RunCommand(String actionParameter)
        {
            // Sends the combination stored under the parameter name once.
            this.m_application.ExecuteShortcuts(this.m_allShortcuts, actionParameter, 1);
        }
    }
}
