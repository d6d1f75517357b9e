/*
 * Abstract base for a device's profile layout: it holds the device type, the profile flags and one
 * ProfileLayoutMode per application mode. Subclasses supply ReplaceAction and ForEachAction, and
 * every public remove, replace and enumerate method here is built on those two. Callers look modes
 * up by name, and AddLayoutMode keeps those names unique. Save and SaveIf raise Modified so that
 * listeners learn which element changed.
 */
namespace EvteFen
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	public abstract class ProfileLayout
	{
		#region Private Fields

		private DeviceType _deviceType;
		private ApplicationProfileFlags _profileFlags;

		private List<ProfileLayoutMode> _layoutModes = new List<ProfileLayoutMode>();

		private EventHandler<ApplicationProfileLayoutModifiedEventArgs> _modified;

		#endregion

		#region Public Events, Properties

		/// <summary>
		/// Add and remove are lock-free. Each reads the current delegate, builds a combined or
		/// reduced copy, and swaps it in with CompareExchange. If another thread changed the field
		/// in the meantime, the exchange returns that thread's value and the loop retries against
		/// it.
		/// </summary>
		public event EventHandler<ApplicationProfileLayoutModifiedEventArgs> Modified
		{
			add
			{
#pragma warning disable CS0420
				EventHandler<ApplicationProfileLayoutModifiedEventArgs> expectedValue;
				EventHandler<ApplicationProfileLayoutModifiedEventArgs> foundValue = this._modified;
				do
				{
					expectedValue = foundValue;
					EventHandler<ApplicationProfileLayoutModifiedEventArgs> newValue;
					newValue = (EventHandler<ApplicationProfileLayoutModifiedEventArgs>)Delegate.Combine(expectedValue, value);
					foundValue = System.Threading.Interlocked.CompareExchange(ref this._modified, newValue, expectedValue);
				} while (foundValue != expectedValue);
#pragma warning restore CS0420
			}
			remove
			{
#pragma warning disable CS0420
				EventHandler<ApplicationProfileLayoutModifiedEventArgs> expectedValue;
				EventHandler<ApplicationProfileLayoutModifiedEventArgs> foundValue = this._modified;
				do
				{
					expectedValue = foundValue;
					EventHandler<ApplicationProfileLayoutModifiedEventArgs> newValue;
					newValue = (EventHandler<ApplicationProfileLayoutModifiedEventArgs>)Delegate.Remove(expectedValue, value);
					foundValue = System.Threading.Interlocked.CompareExchange(ref this._modified, newValue, expectedValue);
				} while (foundValue != expectedValue);
#pragma warning restore CS0420
			}
		}

		public DeviceType DeviceType
		{
			get
			{
				return this._deviceType;
			}
			set
			{
				this._deviceType = value;
			}
		}

		public ApplicationProfileFlags ProfileFlags
		{
			get
			{
				return this._profileFlags;
			}
			set
			{
				this._profileFlags = value;
			}
		}

		public List<ProfileLayoutMode> LayoutModes
		{
			get
			{
				return this._layoutModes;
			}
			set
			{
				this._layoutModes = value;
			}
		}

		#endregion

		#region Public Constructor

		public ProfileLayout()
		{
		}

		/// <summary>
		/// Builds one layout mode per entry in modes through
		/// SupportedDevices.CreateProfileLayoutMode and copies over each mode's parent name. A null
		/// modes array gives a layout with no modes.
		/// </summary>
		public ProfileLayout(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
		{
			this.DeviceType = deviceType;
			this.ProfileFlags = profileFlags;

			if (modes != null)
			{
				for (var i = 0; i < modes.Length; i++)
				{
					var mode = modes[i];
					var modeLayout = SupportedDevices.CreateProfileLayoutMode(deviceType, mode.Name);
					modeLayout.ParentModeName = mode.ParentModeName;
					// Goes through AddLayoutMode, so if two modes share a name, only the first is
					// kept.
					this.AddLayoutMode(modeLayout);
				}
			}
		}

		#endregion

		#region Internal Methods

		internal void Save(Object elementType, String elementName)
		{
			this._modified?.Invoke(this, new ApplicationProfileLayoutModifiedEventArgs(elementType, elementName));
		}

		/// <summary>
		/// Raises Modified only when success is true, then passes success back so callers can
		/// return it directly.
		/// </summary>
		protected Boolean SaveIf(Boolean success, Object elementType, String elementName)
		{
			if (success)
			{
				this.Save(elementType, elementName);
			}
			return success;
		}

		#endregion

		#region Public Methods

		public Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode layoutMode)
		{
			// Returns the first mode whose name matches under EqualsNoCase, or null with false
			// when none matches.
			layoutMode = this._layoutModes.FirstOrDefault(a => a.ModeName.EqualsNoCase(modeName));
			return layoutMode != null;
		}

		public ProfileLayoutMode GetLayoutMode(String modeName)
		{
			return this.TryGetLayoutMode(modeName, out var layoutMode) ? layoutMode : null;
		}

		public Boolean TryGetLayoutMode<TLayoutMode>(String modeName, out TLayoutMode layoutMode) where TLayoutMode : ProfileLayoutMode
		{
			if (this.TryGetLayoutMode(modeName, out var mode))
			{
				// The as cast gives null when the mode exists but is of another type, so that case
				// also returns false.
				layoutMode = mode as TLayoutMode;
				return layoutMode != null;
			}
			layoutMode = null;
			return false;
		}

		public TLayoutMode GetLayoutMode<TLayoutMode>(String modeName) where TLayoutMode : ProfileLayoutMode
		{
			return this.GetLayoutMode(modeName) as TLayoutMode;
		}

		/// <summary>
		/// Keeps mode names unique: a later mode with a name already present is dropped with a
		/// warning, and the existing one is kept.
		/// </summary>
		internal void AddLayoutMode(ProfileLayoutMode profileLayoutMode)
		{
			if (this.TryGetLayoutMode(profileLayoutMode.ModeName, out var _))
			{
				Tracer.Warning($"ProfileLayout: duplicate layout mode \"{profileLayoutMode.ModeName}\"");
				return;
			}

			this._layoutModes.Add(profileLayoutMode);
		}

		public Int32 RemoveExactAction(String actionName)
		{
			var adjustmentActionName = ServiceHelpers.CreateAdjustmentAsCommandActionName(actionName);
			// Runs two passes, one for the plain name and one for its adjustment-as-command form,
			// and returns the sum of both replacement counts.
			return (this.RemoveAction((a) => a.EqualsNoCase(actionName)) + this.RemoveAction((a) => a.EqualsNoCase(adjustmentActionName)));
		}

		public Int32 RemoveActionWithParameter(String actionName, String partialActionParameter)
		{
			// For actionName "X" this matches actions containing ".X." or "\"X\"", and those
			// actions must also contain partialActionParameter.
			var commandActionName = $".{actionName}.";
			var adjustmentActionName = $"\"{actionName}\"";
			return this.RemoveAction((a) => !a.ContainsNoCase(commandActionName) && !a.ContainsNoCase(adjustmentActionName) ? false : a.ContainsNoCase(partialActionParameter));
		}

		public Int32 RemovePluginActions(String pluginName)
		{
			var pluginPrefix = $"{pluginName}.";
			// The second prefix is the plugin's adjustment-as-command form followed by `": {`, so
			// adjustment entries of that plugin are caught too.
			var adjustmentPluginPrefix = ServiceHelpers.CreateAdjustmentAsCommandActionName($"{pluginName}") + $"\": {{";
			return this.RemoveAction(a => a.StartsWithNoCase(pluginPrefix)) + this.RemoveAction(a => a.StartsWithNoCase(adjustmentPluginPrefix));
		}

		private Int32 RemoveAction(Func<String, Boolean> predicate)
		{
			// Removal is a replacement with a null new name; what a null replacement does is left
			// to each ReplaceAction override.
			return this.ReplaceAction(predicate, null);
		}

		public Int32 ReplaceExactAction(String oldActionName, String newActionName)
		{
			return this.ReplaceAction((a) => a.EqualsNoCase(oldActionName), newActionName);
		}

		protected abstract Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName);

		/// <summary>
		/// The base version does nothing and returns false; only overrides clean anything up.
		/// </summary>
		public virtual Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned)
		{
			return false;
		}

		/// <summary>
		/// The callback receives each assigned action name and may return a modified name through
		/// the out parameter.
		/// </summary>
		public delegate Boolean ForEachActionFunc(String actionName, out String modifiedActionName);
		public Int32 ForEachAssignedAction(ForEachActionFunc func)
		{
			return this.ForEachAction(func);
		}

		protected abstract Int32 ForEachAction(ForEachActionFunc func);

		public List<String> GetUsedPluginNames()
		{
			var pluginNames = new HashSetNoCase();
			// The callback returns false and sets a null modified name for every action, so it
			// only collects the plugin name parsed from each action.
			this.ForEachAssignedAction(delegate (String actionName, out String modifiedActionName)
			{
				var plugin = new ActionString(actionName).PluginName;
				pluginNames.Add(plugin);
				modifiedActionName = null;
				return false;
			});
			return pluginNames.ToList();
		}

		public abstract ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName);

		#endregion
	}
}
