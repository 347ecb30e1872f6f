/*
 * Attribute that carries one string key, set by its constructor and read-only afterwards.
 */
using System;

namespace EvteTo.Horizon.Agent.Performance
{
    class SessionDataAttribute : Attribute
    {
        public SessionDataAttribute(string key)
        {
            this.Key = key;
        }

        public String Key { get; }
    }
}
