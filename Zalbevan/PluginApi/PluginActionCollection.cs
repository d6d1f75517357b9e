/*
 * Keeps a plugin's actions of one type in a list guarded by a lock, with at most one action per
 * name when names are compared ignoring case. Every read first copies the list to an array under
 * the lock, so lookups and enumeration run on that copy without holding the lock.
 * ActionEditorActionCollection wraps such a list and adds display names and images for an
 * assignment's values, which it asks of the matching action.
 */
namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A plugin's actions of one kind (dynamic commands, action-editor commands ...), by name.
    /// </summary>
    public class PluginActionCollection<T> : IEnumerable<T> where T : PluginAction
    {
        /// <summary>
        /// Guards _actions; every read or write of the list takes this lock.
        /// </summary>
        private readonly Object _lock = new Object();

        private readonly List<T> _actions = new List<T>();

        public void AddAction(T action)
        {
            lock (this._lock)
            {
                // Any action with the same name, ignoring case, is dropped first, so adding
                // "Volume" after "volume" replaces it and the new action goes to the end.
                this._actions.RemoveAll(a => String.Equals(a.Name, action.Name, StringComparison.OrdinalIgnoreCase));
                this._actions.Add(action);
            }
        }

        public void Clear()
        {
            lock (this._lock)
            {
                this._actions.Clear();
            }
        }

        public T[] GetActions()
        {
            lock (this._lock)
            {
                // A copy is returned, so later adds or clears don't change an array a caller
                // already holds.
                return this._actions.ToArray();
            }
        }

        public T[] ToArray() => this.GetActions();

        public Boolean TryGetAction(String actionName, out T action)
        {
            // A linear search over a fresh copy. AddAction keeps names unique, so at most one
            // action can match.
            action = this.GetActions().FirstOrDefault(a => String.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase));
            return action != null;
        }

        /// <summary>
        /// The parameters of a dynamic action; false for an unknown one.
        /// </summary>
        public Boolean TryGetParameterValues(String actionName, ref PluginActionParameter[] parameters)
        {
            // The array passed in by ref is left unchanged when the name is unknown or the action
            // is not a PluginDynamicAction.
            if (!this.TryGetAction(actionName, out T action) || !(action is PluginDynamicAction dynamicAction))
            {
                return false;
            }

            parameters = dynamicAction.InvokeGetParameters();
            return true;
        }

        /// <summary>
        /// Enumerates a copy, so the collection can change during a foreach without breaking the
        /// loop.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)this.GetActions()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}

namespace Zalbevan
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A plugin's action-editor actions of one kind, by name; also gives their names and images
    /// for a set of editor values.
    /// </summary>
    public class ActionEditorActionCollection<T> : IEnumerable<T> where T : ActionEditorAction
    {
        private readonly PluginActionCollection<T> _actions = new PluginActionCollection<T>();

        public void AddAction(T action) => this._actions.AddAction(action);

        public void Clear() => this._actions.Clear();

        public T[] GetActions() => this._actions.GetActions();

        public T[] ToArray() => this._actions.GetActions();

        /// <summary>
        /// On false, the caller's action variable keeps its earlier value.
        /// </summary>
        public Boolean TryGetAction(String actionName, ref T action)
        {
            if (!this._actions.TryGetAction(actionName, out T found))
            {
                return false;
            }

            action = found;
            return true;
        }

        /// <summary>
        /// The name an action shows for an assignment's values (a reset command's that of its
        /// adjustment); false when the action gives none.
        /// </summary>
        public Boolean TryGetCommandDisplayName(String actionName, ActionEditorActionParameters actionParameters, out String displayName)
        {
            // ResetActionPrefix is stripped first, so a reset command gets the name of its
            // adjustment. A null or empty name from the action counts as none.
            displayName = this._actions.TryGetAction(PluginAction.RemoveResetPrefix(actionName), out T action) ? action.InvokeGetDisplayName(actionParameters) : null;
            return !String.IsNullOrEmpty(displayName);
        }

        public Boolean TryGetAdjustmentDisplayName(String actionName, ActionEditorActionParameters actionParameters, out String displayName) => this.TryGetCommandDisplayName(actionName, actionParameters, out displayName);

        public Boolean TryGetCommandImage(String actionName, ActionEditorActionParameters actionParameters, PluginImageSize imageSize, out BitmapImage image)
        {
            // Resolves the name the same way: a reset command gets its adjustment's image. False
            // when the action returns null.
            image = this._actions.TryGetAction(PluginAction.RemoveResetPrefix(actionName), out T action) ? action.InvokeGetImage(actionParameters, imageSize) : null;
            return image != null;
        }

        /// <summary>
        /// The image for a state; actions without states draw one image for all.
        /// </summary>
        public Boolean TryGetCommandImage(String actionName, ActionEditorActionParameters actionParameters, String stateName, PluginImageSize imageSize, out BitmapImage image) => this.TryGetCommandImage(actionName, actionParameters, imageSize, out image);

        /// <summary>
        /// Adjustments share the command path; the action itself makes no distinction between the
        /// two.
        /// </summary>
        public Boolean TryGetAdjustmentImage(String actionName, ActionEditorActionParameters actionParameters, PluginImageSize imageSize, out BitmapImage image) => this.TryGetCommandImage(actionName, actionParameters, imageSize, out image);

        public IEnumerator<T> GetEnumerator() => this._actions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
