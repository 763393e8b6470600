// Stand-in for Rhino's SDK (RhinoCommon): the command and plug-in base classes, not Rhino's own.
// A command registers itself when constructed, and RhinoApp.RunScript finds it by English name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Commands
{
  public enum Result
  {
    Success
  }

  public enum RunMode
  {
    Interactive
  }

  public abstract class Command
  {
    private static readonly List<Command> registered = new List<Command>();

    protected Command()
    {
      registered.Add(this);
    }

    public abstract string EnglishName { get; }

    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    /// <summary>The command registered last under that name, in any case; null when none is.</summary>
    internal static Command Find(string englishName)
    {
      return registered.LastOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }
  }
}

namespace Rhino.PlugIns
{
  public abstract class PlugIn
  {
  }
}
