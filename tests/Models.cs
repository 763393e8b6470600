using System;
using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Xunit;

namespace DrataNex.Tests
{
  /// <summary>Writes millimetre models with Rhino3dm into a new temporary folder.</summary>
  internal static class Models
  {
    /// <summary>
    /// build gets the file and a function that adds the layers of a full path such as
    /// "dratanex::Structure::Walls" where missing and gives attributes placing objects on it.
    /// </summary>
    public static string Write(Action<File3dm, Func<string, ObjectAttributes>> build)
    {
      var file = new File3dm();
      file.Settings.ModelUnitSystem = UnitSystem.Millimeters;
      build(file, fullPath =>
      {
        Layer layer = null;
        foreach (var name in fullPath.Split("::"))
        {
          var parentId = layer == null ? Guid.Empty : layer.Id;
          layer = file.AllLayers.FindName(name, parentId);
          if (layer == null)
          {
            file.AllLayers.Add(new Layer { Name = name, ParentLayerId = parentId });
            layer = file.AllLayers.FindName(name, parentId);
          }
        }
        return new ObjectAttributes { LayerIndex = layer.Index };
      });

      string path = Path.Combine(Directory.CreateTempSubdirectory("dratanex-tests-").FullName, "model.3dm");
      Assert.True(file.Write(path, 8));
      return path;
    }
  }
}
