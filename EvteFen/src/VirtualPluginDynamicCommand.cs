/*
 * Exposes keyboard-shortcut commands as parameters of one dynamic command. UpdateParameters must
 * run before any command executes. It stores the client application, rebuilds the parameters and
 * the name-to-keys table for the current operating system, then signals the change. RunCommand
 * looks up the parameter in that table and sends its keys with a count of 1.
 */
using System;
using System.Collections.Generic;
using Zalbevan;
using EvteFen;

internal class VirtualPluginDynamicCommand : PluginDynamicCommand
{
    #region Private Fields

    private VirtualPluginApplication _clientApplication;
    /// <summary>
    /// Keyed by command name, ignoring case, and rebuilt on every UpdateParameters call.
    /// </summary>
    private readonly DictionaryNoCase<KeyboardKey[]> _shortcuts = new DictionaryNoCase<KeyboardKey[]>();

    #endregion Private Fields

    #region Constructors

    public VirtualPluginDynamicCommand()
    {
        this.Name = "Dynamic Command";
    }

    #endregion Constructors

    #region Public and internal methods

    public void UpdateParameters(VirtualPluginApplication clientApplication, List<VirtualPluginCommand> commands, VirtualPluginShortcutSelector virtualPluginShortcutSelector)
    {
        this._clientApplication = clientApplication ?? throw new ArgumentNullException(nameof(clientApplication));
        // Remove all of the parameters and re-add them.
        this.RemoveAllParameters();
        this._shortcuts.Clear();
        foreach (var command in commands)
        {
            // Commands whose OS flags exclude this system are dropped silently, while ones without
            // shortcuts log a warning.
            if (command.OperatingSystem.HasFlag(Helpers.GetOperatingSystem()))
            {
                if (command.TryGetAnyShortcuts(virtualPluginShortcutSelector, out var keyboardKeys))
                {
                    this.AddParameter(command.Name, command.DisplayName, command.GroupName).SetDescription(command.Description);
                    // A later command with the same name overwrites the earlier keys.
                    this._shortcuts[command.Name] = keyboardKeys?.ToArray();
                }
                else
                {
                    Tracer.Warning($"Dynamic command: {command.Name}, display name: {command.DisplayName}, skipped because it has no shortcuts.");
                }
            }
        }

        Tracer.Trace($"{this._shortcuts.Count} dynamic commands added out of {commands.Count}.");

        this.ParametersChanged();
    }

    #endregion Public and internal methods

    #region Protected and private methods

    protected override void RunCommand(String actionParameter)
    {
        this._clientApplication.ExecuteShortcuts(this._shortcuts, actionParameter, 1);
    }

    #endregion Private methods
}
