/*
 * Holds a button's two action strings, the normal press action and the Fn press action, storing
 * whatever is assigned without checks.
 */
namespace EvteFen
{
	using System;
	public class ProfileLayoutButton: ProfileLayoutControl
	{
		#region Private Fields

		private String _pressAction;
		private String _fnPressAction;

		#endregion

		#region Public Properties

		public String PressAction
		{
			get 
			{
				return this._pressAction;
			}
			set 
			{
				this._pressAction = value;
			}    
		}

		public String FnPressAction
		{
			get
			{
				return this._fnPressAction;
			}
			set
			{
				this._fnPressAction = value;
			}
		}

		#endregion

	}
}
