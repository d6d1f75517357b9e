namespace Zalbevan.GenericPlugin
{
    using System;
    using System.Threading;

    /// <summary>
    /// The generic plugin. It declares the generic actions (GenericActions); the service runs
    /// macros, navigation, folders and haptics itself, and the plugin runs keys and pauses, and
    /// its action classes (ProcessActions.cs): opening a path, a keystroke, a text.
    /// </summary>
    public class GenericPlugin : SystemPlugin
    {
        /// <summary>
        /// The longest pause a macro step can ask for, in milliseconds.
        /// </summary>
        public const Int32 MaximumPause = 60 * 1000;

        public GenericPlugin()
            : base()
        {
        }

        public override Boolean IsHiddenPlugin => true;

        /// <summary>
        /// The native layer of the plugin that runs an action class.
        /// </summary>
        internal static INativeMethods GetNativeMethods(Plugin plugin) => ((GenericPlugin)plugin).NativeMethods;

        public override void Load()
        {
            base.Load();
            this.AddActions(GenericActions.GetActions(true), false);
            this.AddActions(GenericActions.GetActions(false), false);
        }

        public override void RunCommand(String commandName, String parameter)
        {
            switch (commandName)
            {
                case GenericActions.KeyboardKeyName:
                    if (!ActionEditorKeyboardKeyParameter.TryParse(parameter, ActionEditorKeyboardKeyBehavior.Key, out var key) || key.IsEmpty)
                    {
                        Tracer.Warning($"{nameof(GenericPlugin)}: invalid keyboard key '{parameter}'");
                        return;
                    }

                    this.NativeMethods.SendKeyboardShortcut(key.KeyboardKey);
                    break;

                case GenericActions.CommandPauseName:
                    if (!Int32.TryParse(parameter, out var milliseconds) || milliseconds < 0)
                    {
                        Tracer.Warning($"{nameof(GenericPlugin)}: invalid pause '{parameter}'");
                        return;
                    }

                    Thread.Sleep(Math.Min(milliseconds, MaximumPause));
                    break;

                default:
                    // The service runs the other generic actions before they reach a plugin.
                    Tracer.Trace($"{nameof(GenericPlugin)}.{nameof(RunCommand)} - {commandName} is run by the service");
                    break;
            }
        }
    }
}
