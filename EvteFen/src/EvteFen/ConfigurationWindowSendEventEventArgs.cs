/*
 * Pairs a name with an object payload as event data. Both are fixed at construction, and neither
 * argument is checked, so either may be null.
 */
namespace EvteFen
{
    using System;

    public class ConfigurationWindowSendEventEventArgs : EventArgs
    {
        private readonly string _name;
        private readonly Object _data;

        public String Name => this._name;

        public Object Data => this._data;

        public ConfigurationWindowSendEventEventArgs(String name, Object data)
        {
            this._name = name;
            this._data = data;
        }
    }
}
