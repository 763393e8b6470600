/*
 * Defines a Rhino plug-in that stores its constructed instance in a static property for global
 * access.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.PlugIns;


namespace DrataNex
{
    public class DrataNexPlugin : Rhino.PlugIns.PlugIn
    {
        public DrataNexPlugin()
        {
            // Instance stays null until this constructor runs, and any later construction
            // overwrites it.
            Instance = this;
        }

        public static DrataNexPlugin Instance
        {
            get; private set;
        }
    }
}
