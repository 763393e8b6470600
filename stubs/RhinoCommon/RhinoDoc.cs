// Stand-in for Rhino's SDK (RhinoCommon): not Rhino. A document here is a .3dm file read with
// Rhino3dm; its layer and object tables are the file's own. See README.md.
using System.IO;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino
{
  public sealed class RhinoDoc
  {
    private readonly File3dm file;

    private RhinoDoc(string path, File3dm file)
    {
      Name = Path.GetFileName(path);
      this.file = file;
    }

    /// <summary>The document commands run on; the host sets it.</summary>
    public static RhinoDoc ActiveDoc { get; set; }

    /// <summary>Reads a .3dm file; null when it cannot be read.</summary>
    public static RhinoDoc OpenHeadless(string path)
    {
      var file = File3dm.Read(path);
      return file == null ? null : new RhinoDoc(path, file);
    }

    public string Name { get; }

    public UnitSystem ModelUnitSystem => file.Settings.ModelUnitSystem;

    public File3dmLayerTable Layers => file.AllLayers;

    public File3dmObjectTable Objects => file.Objects;
  }

  public static class RhinoApp
  {
    /// <summary>
    /// Runs the registered command of that English name on the active document, as Rhino does when
    /// the name is typed. False when no such command is registered or it does not succeed.
    /// </summary>
    public static bool RunScript(string script, bool echo)
    {
      var command = Command.Find(script.Trim());
      return command != null && command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive) == Result.Success;
    }
  }
}
