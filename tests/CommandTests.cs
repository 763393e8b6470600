/*
 * Runs the command end to end on the console platform and checks what it prints. Each test writes
 * or picks a model and hands Run the lines a user would type, then asserts on the printed dialogs.
 * Run swaps the console's input and output around RhinoApp.RunScript and feeds input through
 * Typist, which can also run an Action mid-dialog. The static constructor must run before any
 * test, because RunScript only finds a command that has already been constructed and so
 * registered. Paint and MeasuringGraphics check the welcome tagline's layout with no screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using DrataNex.Commands;
using DrataNex.UI;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;

// The dialogs read and write the process's standard input and output.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrataNex.Tests
{
  /// <summary>The command run as the host runs it, each dialog answered line by line.</summary>
  public class CommandTests
  {
    /// <summary>
    /// The console handler prints "== " plus a dialog's title each time it redraws, so splitting on
    /// this line separates successive views of the main dialog.
    /// </summary>
    private const string Summary = "== DrataNex layer quantities";
    private const string ExportPage = "Export .dratanex file";
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.3dm");
    /// <summary>
    /// The grid as Print writes it: header texts joined by " | ", then one line per row, with an
    /// empty Comments cell leaving a trailing " | ".
    /// </summary>
    private static readonly string SampleRows =
      "Layer | Type | Declaration | Quantity | Comments\n" +
      "Core | Polysurface | Volume | 12 | \n" +
      "Roof | Surface | Area | 24 | \n" +
      "Beams | Curve | Length | 12 | \n" +
      "Columns | Point | Count | 4 | \n" +
      "Totals  Points: 4  |  Curves (m): 12  |  Surface (m2): 24  |  Solid volume (m3): 12\n";

    /// <summary>
    /// Creates the Eto application on the console platform and constructs the plug-in and the
    /// command, so RunScript can find the command by name.
    /// </summary>
    static CommandTests()
    {
      new Application(new ConsolePlatform());
      new DrataNexPlugin();
      new DrataNexCommand();
    }

    [Fact]
    public void WelcomeScreenThenMainDialogHoweverClosed()
    {
      // With no lines, the first ReadLine returns null, which ShowModal treats as the close box;
      // both runs must still reach the main dialog.
      var continued = Run(Sample, "Continue", "Close");
      var dismissed = Run(Sample);

      Assert.NotNull(DrataNexPlugin.Instance);
      Assert.Equal("DrataNex", DrataNexCommand.Instance.EnglishName);
      foreach (var output in new[] { continued, dismissed })
      {
        // The welcome dialog comes first: its title, its image, then its labels.
        Assert.StartsWith("== DrataNex\n[image]\nWelcome to DrataNex\nTip:", output);
        Assert.Contains("[Open documentation] [Continue]\n" + Summary + "\n", output);
      }

      // A partial repaint lays the tagline out as a full one does.
      var tagline = new WelcomeDialog().Children.OfType<Drawable>().Single();
      // The drawable needs a size so the tagline can be laid out; MeasuringGraphics makes each
      // character 10 units wide.
      tagline.Size = new Size(300, 54);
      var full = Paint(tagline, new RectangleF(0, 0, 300, 54));
      Assert.Equal("This 0,0", full[0]);
      // A clip covering only part of the control must produce the same words at the same places as
      // the full repaint.
      Assert.Equal(full, Paint(tagline, new RectangleF(100, 20, 50, 20)));
    }

    [Fact]
    public void SummaryWithoutMasterLayerThenRefreshedOnAnotherDocument()
    {
      // The only layer path has no top-level "dratanex", so the scan finds no master layer.
      var model = Models.Write((file, on) => file.Objects.AddPoint(new Point3d(0, 0, 0), on("Structure::Columns")));

      // Next is refused with a message box and the dialog stays open; the Action then makes the
      // sample the active document, so Refresh rescans a different model.
      var output = Run(model, "Continue", "Next", (Action)(() => RhinoDoc.ActiveDoc = RhinoDoc.OpenHeadless(Sample)), "Refresh", "Close");

      // Everything before this marker is the first scan, and everything after it is the scan
      // redone by Refresh.
      var (missing, refreshed) = SplitAt(output, "[Close] [Next] [Refresh]\nDratanex: Master layer dratanex not found. Create it first.\n");
      Assert.Contains("Warning:\nMaster layer named 'dratanex' not found.", missing);
      Assert.Contains("Layer | Type | Declaration | Quantity | Comments\nTotals are not available because master layer named 'dratanex' was not found.\n", missing);
      Assert.Contains("No warnings.\nChild layers\n" + SampleRows, refreshed);
    }

    [Fact]
    public void SummaryFlagsProblemsAndNextIsBlocked()
    {
      var model = Models.Write((file, on) =>
      {
        file.Objects.AddPoint(new Point3d(0, 0, 0), on("dratanex::Structure"));
        file.Objects.AddPoint(new Point3d(0, 0, 0), on("dratanex::Structure::Mixed"));
        file.Objects.AddLine(new Point3d(0, 0, 0), new Point3d(1000, 0, 0), on("dratanex::Structure::Mixed"));
        var open = Brep.CreateFromBox(new BoundingBox(0, 0, 0, 1000, 1000, 1000));
        // Removing one of the box's six faces leaves an open polysurface.
        open.Faces.RemoveAt(5);
        file.Objects.AddBrep(open, on("dratanex::Envelope::Open"));
      });

      var output = Run(model, "Continue", "Next");

      // The first button row ends the scan page; what follows is Next's message and the redrawn
      // scan page.
      var (summary, afterNext) = SplitAt(output, "[Close] [Next] [Refresh]\n");
      Assert.Contains(
        "Warning\nGeometry placed on parent layers will not be counted in the results. Move it into the correct child layer. " +
        "Also found more than one type of geometry in one or more child layers. Check Comments to fix it before export.\n", summary);
      Assert.Contains(
        "Open | Polysurface | Volume | 0 | Open polysurfaces 1. Close before export\n" +
        "Mixed | Mixed | Mixed | 0 | Multiple geometry types found: Points and Curves. Recommended only one type per child layer\n", summary);
      Assert.StartsWith(
        "DrataNex: Solve the layer issues before proceeding to create the dratanex file.\n\n" +
        "Parent layers contain objects. Move geometry into child layers.\n" +
        "Open polysurfaces in child layer Envelope::Open. Close them before export.\n" +
        "Mixed geometry types in child layer Structure::Mixed. Keep only one type.\n" + Summary, afterNext);
      // Next stays blocked while the model has issues, so the export page is never shown.
      Assert.DoesNotContain(ExportPage, afterNext);
    }

    [Fact]
    public void NextBackThenBrowseCancelledAndWithPath()
    {
      string chosen = Path.Combine(Path.GetTempPath(), "chosen.dratanex");
      // A regular expression: the desktop folder, an optional slash, and a generated name with
      // eight digits, an underscore and six digits.
      string suggested = "Save Dratanex file: " + Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "/?dratanex_layers_sample_\\d{8}_\\d{6}\\.dratanex\n";
      string emptyBox = "Text box: (Choose a location and name for the .dratanex file)\n";

      // An empty line makes the save dialog return Cancel and leaves the file name unchanged; a
      // path returns Ok and is stored as the file name.
      var output = Run(Sample, "Continue", "Next", "Back", "Next", "Browse", "", "Browse", chosen, "Browse", "");

      // Takes the first line after each title line, which is the page heading, one per redraw;
      // each Browse redraws the export page.
      var pages = output.Split(Summary + "\n").Skip(1).Select(page => page.Substring(0, page.IndexOf('\n')));
      Assert.Equal(new[] { "DrataNex layer scan", ExportPage, "DrataNex layer scan", ExportPage, ExportPage, ExportPage, ExportPage }, pages);
      // Pieces 0 and 1 come before the first Browse, so each kept piece starts with one save
      // prompt and ends with the export page redrawn after it.
      var browsed = output.Split("[https://www.docs.example] [Browse] [Back] [Export]\n").Skip(2).ToList();
      Assert.Matches("^" + suggested, browsed[0]);
      Assert.EndsWith(emptyBox, browsed[0]);
      Assert.Matches("^" + suggested, browsed[1]);
      Assert.EndsWith("Text box: " + chosen + "\n", browsed[1]);
      // The path accepted by the second Browse becomes the prompt's default, and cancelling the
      // third Browse keeps it in the text box.
      Assert.StartsWith("Save Dratanex file: " + chosen + "\n", browsed[2]);
      Assert.EndsWith("Text box: " + chosen + "\n", browsed[2]);
    }

    [Fact]
    public void ExportRefusesBadPathsThenWritesDratanexFile()
    {
      string folder = Directory.CreateTempSubdirectory("dratanex-tests-").FullName;
      // A directory named taken.dratanex means the typed name "taken" points at a folder, so no
      // file can be written there.
      Directory.CreateDirectory(Path.Combine(folder, "taken.dratanex"));

      var output = Run(Sample, "Continue", "Next",
        "Export",
        Path.Combine(folder, "missing", "out.json"), "Export",
        Path.Combine(folder, "taken"), "Export",
        Path.Combine(folder, "out.json"), "Export");

      // Contains leaves the order of the messages unchecked; the last assertion shows a .json name
      // is saved with the .dratanex extension.
      Assert.Contains("\nDrataNex: Choose a valid file name and location.\n", output);
      Assert.Contains("\nDrataNex: Choose a valid folder location.\n", output);
      Assert.Contains("\nDrataNex: Failed to save\n", output);
      Assert.EndsWith("\nDrataNex: Saved\n" + Path.Combine(folder, "out.dratanex") + "\n", output);
      var rows = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "out.dratanex"))).RootElement.EnumerateArray()
        .Select(row => row.GetProperty("layer").GetString() + " " + row.GetProperty("type").GetString() + " " +
          row.GetProperty("declaration").GetString() + " " + row.GetProperty("quantity").GetDouble())
        .ToList();
      Assert.Equal(new[] { "Core Polysurface Volume 12", "Roof Surface Area 24", "Beams Curve Length 12", "Columns Point Count 4" }, rows);
    }

    [Fact]
    public void DocumentationLinksThatCannotOpenWarn()
    {
      string path = Environment.GetEnvironmentVariable("PATH");
      // With PATH empty, no program can be found to open a link; the finally block restores it
      // even if an assertion fails.
      Environment.SetEnvironmentVariable("PATH", "");
      try
      {
        var output = Run(Sample, "Open documentation", "Continue", "Next", "https://www.docs.example");

        // One warning from the welcome dialog's documentation button and one from the export
        // page's link button.
        Assert.Equal(2, output.Split("DrataNex: Could not open the link.").Length - 1);
      }
      finally
      {
        Environment.SetEnvironmentVariable("PATH", path);
      }
    }

    /// <summary>
    /// Makes the model the active document and runs the command with the lines as standard input;
    /// an Action among them runs when it is reached. Returns standard output with "\n" line ends.
    /// </summary>
    private static string Run(string model, params object[] lines)
    {
      RhinoDoc.ActiveDoc = RhinoDoc.OpenHeadless(model);
      var stdin = Console.In;
      var stdout = Console.Out;
      // The "\n" line ends let the expected strings match on every platform.
      var output = new StringWriter { NewLine = "\n" };
      Console.SetIn(new Typist(lines));
      Console.SetOut(output);
      try
      {
        // RunScript returns false when no command is registered under the name or the command does
        // not return Success.
        Assert.True(RhinoApp.RunScript("DrataNex", true));
      }
      finally
      {
        // Restores the real console even when the command throws, so later tests are not left
        // reading from an empty queue.
        Console.SetIn(stdin);
        Console.SetOut(stdout);
      }
      return output.ToString();
    }

    /// <summary>Paints the control with the clip rectangle; returns each word drawn and where.</summary>
    private static List<string> Paint(Drawable drawable, RectangleF clip)
    {
      var graphics = DispatchProxy.Create<Graphics.IHandler, MeasuringGraphics>();
      // OnPaint is protected, so it can only be called through reflection.
      var onPaint = typeof(Drawable).GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance);
      onPaint.Invoke(drawable, new object[] { new PaintEventArgs(new Graphics(graphics), clip) });
      return ((MeasuringGraphics)(object)graphics).Drawn;
    }

    private static (string, string) SplitAt(string text, string marker)
    {
      int at = text.IndexOf(marker);
      // Fails with the missing marker rather than slicing at -1.
      Assert.True(at >= 0, "not found: " + marker);
      return (text.Substring(0, at), text.Substring(at + marker.Length));
    }

    private sealed class Typist : TextReader
    {
      private readonly Queue<object> lines;

      public Typist(object[] lines)
      {
        this.lines = new Queue<object>(lines);
      }

      public override string ReadLine()
      {
        // Actions run when the dialog asks for its next line, before that line is answered; once
        // the queue is empty, null signals end of input.
        while (lines.Count > 0 && lines.Peek() is Action action)
        {
          lines.Dequeue();
          action();
        }
        return lines.Count > 0 ? (string)lines.Dequeue() : null;
      }
    }

    /// <summary>A Graphics handler that measures text at 10 units a character and records DrawText.</summary>
    public class MeasuringGraphics : DispatchProxy
    {
      public readonly List<string> Drawn = new List<string>();

      /// <summary>
      /// Records each DrawText as "text x,y" (arguments 4, 2 and 3), so the first word drawn at the
      /// origin reads "This 0,0".
      /// </summary>
      protected override object Invoke(MethodInfo method, object[] args)
      {
        if (method.Name == "MeasureString")
          return new SizeF(10 * ((string)args[1]).Length, 10);
        if (method.Name == "DrawText")
          Drawn.Add(args[4] + " " + args[2] + "," + args[3]);
        var type = method.ReturnType;
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
      }
    }
  }
}
