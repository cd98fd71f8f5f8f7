// Stand-in for the host program's Torrimex.Toolkit.SettingsPanel module: only the members the PPI
// library calls, and the list the settings panel would show.
using System;
using System.Collections.Generic;

namespace Torrimex.Toolkit.SettingsPanel
{
    /// <summary>
    /// Marks a property that the settings panel shows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
    }

    /// <summary>
    /// Keeps the objects whose [Setting] properties the settings panel shows.
    /// </summary>
    public class SettingsManager
    {
        private static SettingsManager _Instance = new SettingsManager();
        private List<object> _Registered = new List<object>();

        public static SettingsManager Instance
        {
            get { return _Instance; }
        }

        public IList<object> Registered
        {
            get { lock (_Registered) { return _Registered.ToArray(); } }
        }

        public void Register(object settings)
        {
            lock (_Registered)
            {
                _Registered.Add(settings);
            }
        }

        public void Unregister(object settings)
        {
            lock (_Registered)
            {
                _Registered.Remove(settings);
            }
        }
    }
}
