/*
 * Carries one ConfigurationWindowType value as event data; the constructor sets it once, and the
 * read-only field keeps it from changing afterwards.
 */
namespace EvteFen
{
    using System;

    public class ConfigurationWindowEventArgs : EventArgs
    {
        private readonly ConfigurationWindowType _configurationWindowType;

        public ConfigurationWindowType ConfigurationWindowType => this._configurationWindowType;

        public ConfigurationWindowEventArgs(ConfigurationWindowType configurationWindowType)
        {
            this._configurationWindowType = configurationWindowType;
        }
    }
}
