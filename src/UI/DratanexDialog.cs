/*
 * Shows a two-page modal dialog over the active Rhino document. The summary page scans the layers
 * under a master layer and lists one row per child layer with its type and quantity. The export
 * page writes those same rows to a JSON text file. Both pages are built once in the constructor
 * and swapped into a single host panel. RefreshScan stores a ScanResult in the shared scan field,
 * and the warning panel, grid, totals line, Next gate and export all read it. RowView turns each
 * LayerRow into both the grid text and the exported values, so the two always agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Eto.Drawing;
using Eto.Forms;
using DrataNex.Core;
using Rhino;

namespace DrataNex.UI
{
  /// <summary>
  /// The modal result is true only after a file is written successfully; the Close button returns
  /// false.
  /// </summary>
  public sealed class DratanexDialog : Dialog<bool>
  {
    private const string MasterLayerName = "dratanex";
    private const string DocsUrl = "https://www.docs.example";

    /// <summary>
    /// Holds whichever page is current. The pages are kept alive between swaps, so the grid
    /// contents and the typed file path survive going back and forth.
    /// </summary>
    private Panel host;

    // Pages
    private Control pageSummary;
    private Control pageExport;

    // UI controls (Summary page)
    private Panel warningPanel;
    private Label warningWord;
    private Label warningText;

    private GridView grid;
    private Label totalsLabel;

    private Button refreshBtn;
    private Button nextBtn;
    private Button closeBtn;

    // UI controls (Export page)
    private TextBox fileBox;
    private Button browseBtn;
    private Button exportBtn;
    private Button backBtn;

    /// <summary>
    /// Null until RefreshScan runs with an active document. It is replaced on every refresh and
    /// read by UpdateWarningPanel, OnNext and ExportDratanex.
    /// </summary>
    private ScanResult scan;

    public DratanexDialog()
    {
      Title = "DrataNex layer quantities";
      ClientSize = new Size(1040, 720);
      Padding = 0;
      Resizable = true;

      host = new Panel { BackgroundColor = C_Bg, Padding = 18 };
      Content = host;

      // Both pages must exist before ShowSummaryPage and RefreshScan run. Those calls write to
      // host, grid, totalsLabel and the warning labels, which are created in BuildSummaryPage;
      // running them earlier would dereference null fields.
      pageSummary = BuildSummaryPage();
      pageExport = BuildExportPage();

      ShowSummaryPage();
      RefreshScan();
    }

    /// <summary>
    /// Creates the summary page and assigns the warning, grid, totals and button fields that
    /// RefreshScan and UpdateWarningPanel later update in place rather than rebuilding.
    /// </summary>
    private Control BuildSummaryPage()
    {
      var root = new Panel { BackgroundColor = C_Card, Padding = 0 };

      // Header (description) with desired background
      var header = new Panel { BackgroundColor = C_Header, Padding = 18 };
      var headerLayout = new StackLayout
      {
        Spacing = 10,
        HorizontalContentAlignment = HorizontalAlignment.Stretch
      };

      headerLayout.Items.Add(new Label
      {
        Text = "DrataNex layer scan",
        Font = SystemFonts.Bold(22),
        TextColor = C_Accent
      });

      headerLayout.Items.Add(new Label
      {
        Text =
          "Layer setup - Create a top level master layer named 'dratanex' and place your full layer hierarchy under it. " +
          "Use further parent layers only for category organization (ex: Structure, Envelope) and put its building " +
          "components geometries inside child layers. If geometry is found on a parent layer, it is ignored for quantity results and you will see a warning.",
        Wrap = WrapMode.Word
      });

      headerLayout.Items.Add(new Label
      {
        Text =
          "Geometry rule - Each child layer must contain only one geometry type. Use 'Point' for count, 'Curve' for length, " +
          "'Surface' for area, and 'Polysurface' for volume. If a child layer contains multiple types, or contains open " +
          "polysurfaces, it will be flagged in Comments and must be fixed before export.",
        Wrap = WrapMode.Word
      });

      header.Content = headerLayout;

      // Warning
      warningWord = new Label
      {
        Text = "",
        Font = SystemFonts.Bold(10),
        TextColor = C_Warn,
        VerticalAlignment = VerticalAlignment.Top
      };

      warningText = new Label
      {
        Text = "",
        Font = SystemFonts.Default(10),
        Wrap = WrapMode.Word,
        VerticalAlignment = VerticalAlignment.Top
      };

      // Starts hidden. UpdateWarningPanel shows it on every scan that finds a document, either
      // with a warning or with "No warnings.".
      warningPanel = new Panel
      {
        BackgroundColor = C_Soft,
        Padding = new Padding(14, 10, 14, 10),
        Visible = false,
        Content = new TableLayout
        {
          Padding = 0,
          Spacing = new Size(10, 0),
          Rows =
          {
            new TableRow(
              new TableCell(warningWord, false),
              new TableCell(warningText, true))
          }
        }
      };

      // Table
      grid = BuildGrid();

      // Card
      var card = new Panel { BackgroundColor = Colors.White, Padding = 14 };

      var tableLabel = new Label
      {
        Text = "Child layers",
        Font = SystemFonts.Bold(12),
        TextColor = C_Accent
      };

      // Only the grid row has ScaleHeight, so it takes all extra height when the dialog is resized
      // while the label keeps its natural size.
      card.Content = new TableLayout
      {
        Spacing = new Size(0, 10),
        Padding = 0,
        Rows =
        {
          new TableRow(new TableCell(tableLabel, true)),
          new TableRow(new TableCell(grid, true)) { ScaleHeight = true }
        }
      };

      // Totals
      totalsLabel = new Label
      {
        Text = "",
        TextColor = C_Accent
      };

      // Buttons
      closeBtn = new Button { Text = "Close", Width = 180, Height = 44 };
      nextBtn = new Button { Text = "Next", Width = 180, Height = 44 };
      refreshBtn = new Button { Text = "Refresh", Width = 180, Height = 44 };

      StyleSecondaryButton(closeBtn);
      StylePrimaryButton(nextBtn);
      StyleSecondaryButton(refreshBtn);

      // Close(false) ends the modal run with a false result, the same as dismissing without
      // exporting.
      closeBtn.Click += (s, e) => Close(false);
      nextBtn.Click += (s, e) => OnNext();
      refreshBtn.Click += (s, e) => RefreshScan();

      // IMPORTANT: button row should not be vertically stretched. Keep it at natural height.
      var actionRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 14,
        HorizontalContentAlignment = HorizontalAlignment.Center,
        Items = { closeBtn, nextBtn, refreshBtn }
      };

      // Center the button row horizontally
      var actionRowCentered = new TableLayout
      {
        Padding = 0,
        Spacing = new Size(0, 0),
        Rows =
        {
          new TableRow(
            new TableCell(new Panel(), true),
            new TableCell(new Panel { Content = actionRow }, false),
            new TableCell(new Panel(), true)
          )
        }
      };

      // Footer container with compact padding
      var footer = new Panel
      {
        BackgroundColor = C_Bg,
        Padding = new Padding(0, 8, 0, 0),
        Content = new StackLayout
        {
          Spacing = 10,
          HorizontalContentAlignment = HorizontalAlignment.Stretch,
          Items =
          {
            totalsLabel,
            actionRowCentered
          }
        }
      };

      // Root layout: DO NOT stretch the footer row vertically
      root.Content = new TableLayout
      {
        Spacing = new Size(0, 12),
        Padding = 0,
        Rows =
        {
          new TableRow(new TableCell(header, true)),
          new TableRow(new TableCell(warningPanel, true)),
          new TableRow(new TableCell(card, true)) { ScaleHeight = true },
          new TableRow(new TableCell(footer, true)) // ScaleHeight stays false (default)
        }
      };

      return root;
    }

    /// <summary>
    /// Builds the export page and returns it wrapped in a three-row table. The empty top and bottom
    /// rows both scale, so the content card sits vertically centred at its natural height.
    /// </summary>
    private Control BuildExportPage()
    {
      var root = new Panel { BackgroundColor = C_Card, Padding = 18 };

      var title = new Label
      {
        Text = "Export .dratanex file",
        Font = SystemFonts.Bold(20),
        TextColor = C_Accent
      };

      var explain = new Label
      {
        Text = "Choose a file name and location, then click Export.",
        Wrap = WrapMode.Word
      };

      // The link text and the opened address are the same constant. Clicks go through
      // OpenInBrowser, so a failure shows a message instead of throwing.
      var docsLink = new LinkButton { Text = DocsUrl };
      docsLink.Click += (s, e) => OpenInBrowser(DocsUrl);

      var docsRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Items =
        {
          new Label { Text = "Further, open this link to continue the analysis.", Wrap = WrapMode.None },
          docsLink
        }
      };

      // ExportDratanex reads this text directly. A path typed by hand works without ever pressing
      // Browse, and whatever is typed here is also offered as the starting name in BrowseSaveFile.
      fileBox = new TextBox { PlaceholderText = "Choose a location and name for the .dratanex file" };

      browseBtn = new Button { Text = "Browse", Width = 160, Height = 44 };
      exportBtn = new Button { Text = "Export", Width = 160, Height = 44 };
      backBtn = new Button { Text = "Back", Width = 160, Height = 44 };

      StyleSecondaryButton(backBtn);
      StyleSecondaryButton(browseBtn);
      StylePrimaryButton(exportBtn);

      browseBtn.Click += (s, e) => BrowseSaveFile();
      exportBtn.Click += (s, e) => ExportDratanex();
      backBtn.Click += (s, e) => ShowSummaryPage();

      // Only the text box is marked to expand, so the Browse button keeps its fixed width while
      // the box absorbs the row's width.
      var fileRow = new StackLayout
      {
        Orientation = Orientation.Horizontal,
        Spacing = 12,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          new StackLayoutItem(fileBox, true),
          browseBtn
        }
      };

      // The outer empty cells scale and the middle one does not, so the Back and Export pair stays
      // horizontally centred at any dialog width.
      var buttonsRowCentered = new TableLayout
      {
        Padding = 0,
        Spacing = new Size(0, 0),
        Rows =
        {
          new TableRow(
            new TableCell(new Panel(), true),
            new TableCell(new Panel
            {
              Content = new StackLayout
              {
                Orientation = Orientation.Horizontal,
                Spacing = 14,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { backBtn, exportBtn }
              }
            }, false),
            new TableCell(new Panel(), true)
          )
        }
      };

      var content = new StackLayout
      {
        Spacing = 10,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items =
        {
          title,
          explain,
          docsRow,
          fileRow,
          new Panel { BackgroundColor = C_Soft, Height = 1 },
          buttonsRowCentered
        }
      };

      root.Content = content;

      var centered = new TableLayout
      {
        Padding = 0,
        Spacing = new Size(0, 0),
        Rows =
        {
          new TableRow(new TableCell(new Panel(), true)) { ScaleHeight = true },
          new TableRow(new TableCell(root, true)),
          new TableRow(new TableCell(new Panel(), true)) { ScaleHeight = true }
        }
      };

      return centered;
    }

    /// <summary>
    /// UseShellExecute = true hands the URL to the operating system's default handler. With it
    /// false, as on .NET Core by default, Process.Start would try to run the URL as an executable
    /// and throw. Any exception is caught and reported, and the dialog stays open.
    /// </summary>
    private static void OpenInBrowser(string url)
    {
      try
      {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
          FileName = url,
          UseShellExecute = true
        });
      }
      catch (Exception ex)
      {
        // If it fails, show a small message box.
        // This keeps behavior safe inside Rhino.
        MessageBox.Show("Could not open the link.\n\n" + ex.Message, "DrataNex", MessageBoxButtons.OK, MessageBoxType.Warning);
      }
    }

    /// <summary>
    /// Each column is bound by property to RowView, so the DataStore assigned in RefreshScan must
    /// contain RowView objects. Any other item type would leave the cells without values.
    /// </summary>
    private GridView BuildGrid()
    {
      var g = new GridView
      {
        ShowHeader = true,
        AllowMultipleSelection = false,
        BackgroundColor = Colors.White,
        RowHeight = 26
      };

      g.Columns.Add(new GridColumn
      {
        HeaderText = "Layer",
        DataCell = new TextBoxCell { Binding = Binding.Property<RowView, string>(r => r.Layer) },
        Width = 280
      });

      g.Columns.Add(new GridColumn
      {
        HeaderText = "Type",
        DataCell = new TextBoxCell { Binding = Binding.Property<RowView, string>(r => r.Type) },
        Width = 140
      });

      g.Columns.Add(new GridColumn
      {
        HeaderText = "Declaration",
        DataCell = new TextBoxCell { Binding = Binding.Property<RowView, string>(r => r.Declaration) },
        Width = 160
      });

      g.Columns.Add(new GridColumn
      {
        HeaderText = "Quantity",
        DataCell = new TextBoxCell { Binding = Binding.Property<RowView, string>(r => r.Quantity) },
        Width = 160
      });

      g.Columns.Add(new GridColumn
      {
        HeaderText = "Comments",
        DataCell = new TextBoxCell { Binding = Binding.Property<RowView, string>(r => r.Comments) },
        Width = 900
      });

      return g;
    }

    /// <summary>
    /// Page switching only replaces host.Content. No rescan happens here, so returning to the
    /// summary shows the last scan until Refresh is pressed.
    /// </summary>
    private void ShowSummaryPage()
    {
      host.Content = pageSummary;
    }

    private void ShowExportPage()
    {
      host.Content = pageExport;
    }

    private void StylePrimaryButton(Button b)
    {
      b.BackgroundColor = C_Accent;
      b.TextColor = Colors.White;
      b.Font = SystemFonts.Bold(10);
    }

    private void StyleSecondaryButton(Button b)
    {
      b.BackgroundColor = C_Card;
      b.TextColor = C_Accent;
      b.Font = SystemFonts.Bold(10);
    }

    /// <summary>
    /// Rescans the active document and refreshes, in order, the warning panel, the grid rows and
    /// the totals line.
    /// </summary>
    private void RefreshScan()
    {
      var doc = RhinoDoc.ActiveDoc;
      // Without an active document nothing is touched. scan keeps its previous value, or stays
      // null on first open, and the grid and labels keep their old contents.
      if (doc == null)
        return;

      // The master layer name is matched as given in MasterLayerName, and LayerScanner decides how
      // it is looked up. Changing the constant also requires changing the user-facing texts that
      // spell out 'dratanex'.
      scan = LayerScanner.Scan(doc, MasterLayerName);

      UpdateWarningPanel();

      // When the master layer is missing, the list stays empty. It is still assigned below, so
      // rows from an earlier successful scan are cleared from the grid.
      var rows = new List<RowView>();
      if (scan.MasterLayerFound)
      {
        foreach (var r in scan.LeafLayerRows)
          rows.Add(new RowView(r));
      }

      grid.DataStore = rows;

      if (!scan.MasterLayerFound)
      {
        totalsLabel.Text = "Totals are not available because master layer named 'dratanex' was not found.";
        return;
      }

      // Numbers use the invariant culture, so the decimal separator is always a dot. "0.###" keeps
      // at most three decimals and drops trailing zeros: 12.3456 shows as "12.346" and 2.50 as
      // "2.5".
      totalsLabel.Text =
        "Totals  " +
        "Points: " + scan.TotalPoints.ToString(CultureInfo.InvariantCulture) + "  |  " +
        "Curves (m): " + scan.TotalCurveMeters.ToString("0.###", CultureInfo.InvariantCulture) + "  |  " +
        "Surface (m2): " + scan.TotalSurfaceSquareMeters.ToString("0.###", CultureInfo.InvariantCulture) + "  |  " +
        "Solid volume (m3): " + scan.TotalSolidCubicMeters.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sets the banner from the stored scan. There are four cases: missing master layer, no issues,
    /// or one of three message variants chosen from two flags, parent-layer objects and mixed
    /// types.
    /// </summary>
    private void UpdateWarningPanel()
    {
      if (scan == null)
        return;

      if (!scan.MasterLayerFound)
      {
        warningPanel.Visible = true;
        warningWord.Text = "Warning:";
        warningText.Text = "Master layer named 'dratanex' not found. Create a top level master layer named 'dratanex' and place your child layers under it.";
        return;
      }

      // A null warnings list is treated the same as an empty one.
      var parentWarnings = scan.ParentLayerWarnings ?? new List<ParentLayerObjectsWarning>();
      bool hasParentObjects = parentWarnings.Count > 0;

      // The category count here matches RowView.CountTypes and GetIssues, with closed solids and
      // open polysurfaces sharing one category. For example, 3 points and 2 curves give a count of
      // 2 and mark the layer as mixed. If the rule changes, all three places must change together.
      bool hasMixedTypes = false;
      foreach (var r in scan.LeafLayerRows)
      {
        int typesCount = 0;
        if (r.PointObjects > 0) typesCount++;
        if (r.CurveObjects > 0) typesCount++;
        if (r.SurfaceObjects > 0) typesCount++;
        if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) typesCount++;

        if (typesCount > 1)
        {
          hasMixedTypes = true;
          break;
        }
      }

      // When nothing needs attention, say so
      var issues = GetIssues(scan);
      // GetIssues also reports open polysurfaces. A scan whose only problem is open polysurfaces
      // therefore skips this branch and reaches the final else below.
      if (!hasParentObjects && issues.Count == 0)
      {
        warningPanel.Visible = true;
        warningWord.Text = "";
        warningText.Text = "No warnings.";
        return;
      }

      warningPanel.Visible = true;
      warningWord.Text = "Warning";

      if (hasParentObjects && !hasMixedTypes)
      {
        warningText.Text =
          "Layer issues detected. Fix these before exporting. " +
          "Geometry placed on parent layers will not be counted in the results. " +
          "If any important geometry is on a parent layer, move it into the correct child layer.";
      }
      else if (!hasParentObjects && hasMixedTypes)
      {
        warningText.Text =
          "Found more than one type of geometry in one or more child layers. Check Comments to fix it before export.";
      }
      else if (hasParentObjects && hasMixedTypes)
      {
        warningText.Text =
          "Geometry placed on parent layers will not be counted in the results. " +
          "Move it into the correct child layer. " +
          "Also found more than one type of geometry in one or more child layers. Check Comments to fix it before export."
          ;
      }
      else
      {
        // Reached when there are issues but neither parent-layer objects nor mixed types, which in
        // practice means open polysurfaces on single-type layers.
        warningText.Text =
          "Layer issues detected. Fix these before exporting. Check Comments to fix it.";
      }
    }


    private static string BuildParentObjectsText(List<ParentLayerObjectsWarning> warnings)
    {
      var sb = new StringBuilder();
      sb.AppendLine("Parent layers with objects");
      sb.AppendLine("These objects are excluded from quantity output");
      sb.AppendLine();

      foreach (var w in warnings)
      {
        sb.AppendLine(w.ParentLayerFullPath + "  Objects " + w.ObjectsOnParentLayer.ToString(CultureInfo.InvariantCulture));
      }

      return sb.ToString();
    }

    /// <summary>
    /// Entry gate to the export page. It applies the same checks as ExportDratanex, so the user is
    /// stopped before choosing a file.
    /// </summary>
    private void OnNext()
    {
      // The scan is recomputed only when it is null. Otherwise this checks the last scan, so edits
      // made in Rhino after it are seen only after Refresh.
      if (scan == null)
        RefreshScan();

      if (scan == null)
        return;

      if (!scan.MasterLayerFound)
      {
        MessageBox.Show(this, "Master layer dratanex not found. Create it first.", "Dratanex", MessageBoxButtons.OK, MessageBoxType.Information);
        return;
      }

      var issues = GetIssues(scan);

      if (issues.Count > 0)
      {
        MessageBox.Show(
          this,
          "Solve the layer issues before proceeding to create the dratanex file.\n\n" + string.Join("\n", issues),
          "DrataNex",
          MessageBoxButtons.OK,
          MessageBoxType.Warning);
        return;
      }

      ShowExportPage();
    }

    /// <summary>
    /// Collects blocking messages. Parent-layer objects add one message in total, however many
    /// layers are involved. Each leaf row can add two: a layer with 4 points and 1 open polysurface
    /// counts two categories, so it gets both the mixed-types and the open-polysurface message.
    /// LeafLayerRows must not be null here.
    /// </summary>
    private static List<string> GetIssues(ScanResult scanResult)
    {
      var issues = new List<string>();

      if (scanResult.ParentLayerWarnings != null && scanResult.ParentLayerWarnings.Count > 0)
      {
        issues.Add("Parent layers contain objects. Move geometry into child layers.");
      }

      foreach (var r in scanResult.LeafLayerRows)
      {
        int typesCount = 0;
        if (r.PointObjects > 0) typesCount++;
        if (r.CurveObjects > 0) typesCount++;
        if (r.SurfaceObjects > 0) typesCount++;
        if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) typesCount++;

        if (typesCount > 1)
        {
          issues.Add("Mixed geometry types in child layer " + SafeLayerName(r) + ". Keep only one type.");
        }

        if (r.OpenPolysurfaceObjects > 0)
        {
          issues.Add("Open polysurfaces in child layer " + SafeLayerName(r) + ". Close them before export.");
        }
      }

      return issues;
    }

    /// <summary>
    /// Used for issue messages. Unlike RowView.Layer it does not cut the name at "::", so a row
    /// falling back to its full path is reported with the whole path.
    /// </summary>
    private static string SafeLayerName(LayerRow r)
    {
      if (!string.IsNullOrWhiteSpace(r.LayerDisplayName))
        return r.LayerDisplayName;
      if (!string.IsNullOrWhiteSpace(r.LayerFullPath))
        return r.LayerFullPath;
      return "(unknown)";
    }

    /// <summary>
    /// Suggests "dratanex_layers_&lt;doc&gt;_&lt;yyyyMMdd_HHmmss&gt;.dratanex" on the desktop, for
    /// example "dratanex_layers_House_20240101_093000.dratanex". If a path is already typed in the
    /// box, it is offered instead.
    /// </summary>
    private void BrowseSaveFile()
    {
      var doc = RhinoDoc.ActiveDoc;
      // An unnamed document falls back to "RhinoDocument". Path.GetFileNameWithoutExtension then
      // strips any extension from the name before it is cleaned for file-name use.
      string docNameOnly = doc != null && !string.IsNullOrWhiteSpace(doc.Name) ? doc.Name : "RhinoDocument";
      string safeDocName = MakeSafeFileName(Path.GetFileNameWithoutExtension(docNameOnly));

      // Local time down to the second. Two suggestions made in the same second get the same name.
      string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
      string defaultName = "dratanex_layers_" + safeDocName + "_" + timestamp + ".dratanex";

      string initial = fileBox != null ? (fileBox.Text ?? "") : "";
      if (string.IsNullOrWhiteSpace(initial))
        initial = Path.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
          defaultName);

      var dlg = new SaveFileDialog
      {
        Title = "Save Dratanex file",
        FileName = initial
      };

      // Keep filter broad, but allow user type whatever. Export will enforce .dratanex.
      dlg.Filters.Add(new FileFilter("Dratanex file", "dratanex"));
      dlg.Filters.Add(new FileFilter("All files", "*"));

      var result = dlg.ShowDialog(this);
      // A cancelled dialog leaves the text box unchanged.
      if (result == DialogResult.Ok)
      {
        fileBox.Text = dlg.FileName ?? "";
      }
    }

    /// <summary>
    /// Repeats the master-layer and GetIssues checks of OnNext against the stored scan. It then
    /// validates the path, writes the file and closes the dialog with true only after a successful
    /// write.
    /// </summary>
    private void ExportDratanex()
    {
      if (scan == null)
        RefreshScan();

      if (scan == null)
        return;

      if (!scan.MasterLayerFound)
      {
        MessageBox.Show(this, "Master layer 'dratanex' not found. Nothing to export.", "DrataNex", MessageBoxButtons.OK, MessageBoxType.Information);
        return;
      }

      var issues = GetIssues(scan);
      if (issues.Count > 0)
      {
        MessageBox.Show(
          this,
          "Solve the layer issues before proceeding to create the dratanex file.\n\n" + string.Join("\n", issues),
          "DrataNex",
          MessageBoxButtons.OK,
          MessageBoxType.Warning);
        return;
      }

      // The path comes straight from the text box, so it may be typed by hand and may lack the
      // extension or a folder.
      string path = fileBox.Text ?? "";

      if (string.IsNullOrWhiteSpace(path))
      {
        MessageBox.Show(this, "Choose a valid file name and location.", "DrataNex", MessageBoxButtons.OK, MessageBoxType.Information);
        return;
      }

      // Always save as .dratanex. Replace whatever extension the user typed.
      if (!path.EndsWith(".dratanex", StringComparison.OrdinalIgnoreCase))
        path = Path.ChangeExtension(path, ".dratanex");

      // A bare name such as "out.dratanex" has an empty directory part and is rejected. The folder
      // must already exist, because it is never created here.
      string folder = Path.GetDirectoryName(path);
      if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
      {
        MessageBox.Show(this, "Choose a valid folder location.", "DrataNex", MessageBoxButtons.OK, MessageBoxType.Information);
        return;
      }

      // The payload is built before the write. Only the write is inside try, so a failed save
      // shows the error and leaves the dialog open on the export page for another path.
      string payload = BuildJsonMinimal(scan);

      try
      {
        // File.WriteAllText replaces an existing file at that path without asking.
        File.WriteAllText(path, payload, Encoding.UTF8);
        MessageBox.Show(this, "Saved\n" + path, "DrataNex", MessageBoxButtons.OK, MessageBoxType.Information);
        Close(true);
      }
      catch (Exception ex)
      {
        MessageBox.Show(this, "Failed to save\n" + ex.Message, "DrataNex", MessageBoxButtons.OK, MessageBoxType.Error);
      }
    }

    /// <summary>
    /// Writes a JSON array with one object per leaf row: layer, type and declaration as strings,
    /// and quantity as a bare number. For example: [ { "layer": "Walls", "type": "Polysurface",
    /// "declaration": "Volume", "quantity": 12.5 } ]. Rows that are empty still appear, with "."
    /// and 0, and totals are not written.
    /// </summary>
    private static string BuildJsonMinimal(ScanResult scanResult)
    {
      var inv = CultureInfo.InvariantCulture;
      var sb = new StringBuilder();
      sb.Append("[\n");

      for (int i = 0; i < scanResult.LeafLayerRows.Count; i++)
      {
        // Going through RowView gives the exported values exactly the same leaf name, type,
        // declaration and quantity rules as the grid.
        var row = new RowView(scanResult.LeafLayerRows[i]);

        sb.Append("  {\n");
        sb.Append("    \"layer\": \"").Append(Escape(row.Layer)).Append("\",\n");
        sb.Append("    \"type\": \"").Append(Escape(row.Type)).Append("\",\n");
        sb.Append("    \"declaration\": \"").Append(Escape(row.Declaration)).Append("\",\n");
        sb.Append("    \"quantity\": ").Append(row.QuantityNumber.ToString("0.###", inv)).Append("\n");
        sb.Append("  }");
        // A comma follows every object except the last, so the array has no trailing comma; with
        // zero rows the output is "[\n]\n".
        if (i < scanResult.LeafLayerRows.Count - 1) sb.Append(",");
        sb.Append("\n");
      }

      sb.Append("]\n");
      return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is not
    /// doubled again: a"b\c becomes a\"b\\c. A null string becomes empty.
    /// </summary>
    private static string Escape(string s)
    {
      return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Removes every character the platform reports as invalid in file names. A name that is blank
    /// before or after removal becomes "doc".
    /// </summary>
    private static string MakeSafeFileName(string s)
    {
      if (string.IsNullOrWhiteSpace(s))
        return "doc";

      foreach (var c in Path.GetInvalidFileNameChars())
        s = s.Replace(c.ToString(), "");

      if (string.IsNullOrWhiteSpace(s))
        return "doc";

      return s;
    }

    // Theme colors
    private static readonly Color C_Bg = Color.FromArgb(0xE9, 0xED, 0xE3, 0xFF);     // #E9EDE3
    /// <summary>
    /// These are static readonly, so they are initialized before the constructor first uses them,
    /// even though they are declared at the end of the class.
    /// </summary>
    private static readonly Color C_Header = Color.FromArgb(0xD8, 0xDC, 0xD1, 0xFF); // #D8DCD1
    private static readonly Color C_Card = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);   // #FFFFFF
    private static readonly Color C_Soft = Color.FromArgb(0xEE, 0xF2, 0xE7, 0xFF);   // #EEF2E7
    private static readonly Color C_Accent = Color.FromArgb(0x2B, 0x43, 0x31, 0xFF); // #2B4331
    private static readonly Color C_Warn = Color.FromArgb(0xB0, 0x00, 0x20, 0xFF);   // #B00020

    /// <summary>
    /// Read-only view of one LayerRow for the grid and the export. Every value is recomputed from
    /// the row's counts on each read.
    /// </summary>
    private sealed class RowView
    {
      private readonly LayerRow r;

      public RowView(LayerRow row) { r = row; }

      public string Layer
      {
        get
        {
          // This falls back to the full path when the display name is blank. Only the segment
          // after the last "::" is kept, so "dratanex::Structure::Walls" is shown as "Walls".
          string txt = !string.IsNullOrWhiteSpace(r.LayerDisplayName) ? r.LayerDisplayName : r.LayerFullPath;

          // For table display, show only the leaf layer name (no parents, no ::)
          if (string.IsNullOrWhiteSpace(txt))
            return "";

          if (txt.Contains("::"))
          {
            // StringSplitOptions.None keeps empty segments, so a path ending in "::" yields an
            // empty last segment and shows as blank.
            var parts = txt.Split(new[] { "::" }, StringSplitOptions.None);
            return parts[parts.Length - 1];
          }

          return txt;
        }
      }

      /// <summary>
      /// Returns "." for an empty layer and "Mixed" when more than one category has objects.
      /// Otherwise it names the single category present; since only one count is non-zero at that
      /// point, the order of the checks does not change the answer.
      /// </summary>
      public string Type
      {
        get
        {
          if (IsEmpty())
            return ".";

          int typesCount = CountTypes();
          if (typesCount > 1) return "Mixed";

          if (r.PointObjects > 0) return "Point";
          if (r.CurveObjects > 0) return "Curve";
          if (r.SurfaceObjects > 0) return "Surface";
          if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) return "Polysurface";

          return "Unknown";
        }
      }

      /// <summary>
      /// Maps the same single category to the measure used for it: Point to Count, Curve to Length,
      /// Surface to Area, Polysurface to Volume.
      /// </summary>
      public string Declaration
      {
        get
        {
          if (IsEmpty())
            return ".";

          int typesCount = CountTypes();
          if (typesCount > 1) return "Mixed";

          if (r.PointObjects > 0) return "Count";
          if (r.CurveObjects > 0) return "Length";
          if (r.SurfaceObjects > 0) return "Area";
          if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) return "Volume";

          return ".";
        }
      }

      /// <summary>
      /// Formatted like the totals: 3.14159 shows as "3.142" and 0 as "0".
      /// </summary>
      public string Quantity
      {
        get { return QuantityNumber.ToString("0.###", Inv); }
      }

      /// <summary>
      /// Returns 0 for empty and mixed layers, so a mixed row never reports a partial sum. Points
      /// report PointsCount, while the category test itself uses PointObjects. A layer holding only
      /// open polysurfaces reports SolidVolumeCubicMeters.
      /// </summary>
      public double QuantityNumber
      {
        get
        {
          if (IsEmpty())
            return 0.0;

          int typesCount = CountTypes();
          if (typesCount > 1)
            return 0.0;

          if (r.PointObjects > 0) return r.PointsCount;
          if (r.CurveObjects > 0) return r.CurveLengthMeters;
          if (r.SurfaceObjects > 0) return r.SurfaceAreaSquareMeters;
          if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) return r.SolidVolumeCubicMeters;

          return 0.0;
        }
      }

      /// <summary>
      /// Joins up to two notes with " | ". For example, points plus 2 open polysurfaces give
      /// "Multiple geometry types found: Points and Polysurfaces. Recommended only one type per
      /// child layer | Open polysurfaces 2. Close before export".
      /// </summary>
      public string Comments
      {
        get
        {
          var parts = new List<string>();

          if (IsEmpty())
            parts.Add("Empty");

          int typesCount = CountTypes();
          if (!IsEmpty() && typesCount > 1)
          {
            var names = new List<string>();
            if (r.PointObjects > 0) names.Add("Points");
            if (r.CurveObjects > 0) names.Add("Curves");
            if (r.SurfaceObjects > 0) names.Add("Surfaces");
            if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) names.Add("Polysurfaces");

            parts.Add("Multiple geometry types found: " + JoinWithAnd(names) + ". Recommended only one type per child layer");
          }

          if (r.OpenPolysurfaceObjects > 0)
          {
            parts.Add("Open polysurfaces " + r.OpenPolysurfaceObjects.ToString(Inv) + ". Close before export");
          }

          return string.Join(" | ", parts);
        }
      }

      /// <summary>
      /// Examples: ["A"] gives "A", ["A","B"] gives "A and B", and ["A","B","C"] gives "A, B, and
      /// C". A null or empty list gives "".
      /// </summary>
      private static string JoinWithAnd(List<string> items)
      {
        if (items == null || items.Count == 0)
          return "";

        if (items.Count == 1)
          return items[0];

        if (items.Count == 2)
          return items[0] + " and " + items[1];

        // 3+: A, B, and C
        return string.Join(", ", System.Linq.Enumerable.Take(items, items.Count - 1)) + ", and " + items[items.Count - 1];
      }

      /// <summary>
      /// True only when all five counts are exactly zero.
      /// </summary>
      private bool IsEmpty()
      {
        return r.PointObjects == 0 &&
               r.CurveObjects == 0 &&
               r.SurfaceObjects == 0 &&
               r.SolidObjects == 0 &&
               r.OpenPolysurfaceObjects == 0;
      }

      /// <summary>
      /// Counts the four categories that have objects, from 0 to 4. Solids and open polysurfaces
      /// together count as one category.
      /// </summary>
      private int CountTypes()
      {
        int typesCount = 0;
        if (r.PointObjects > 0) typesCount++;
        if (r.CurveObjects > 0) typesCount++;
        if (r.SurfaceObjects > 0) typesCount++;
        if (r.SolidObjects > 0 || r.OpenPolysurfaceObjects > 0) typesCount++;
        return typesCount;
      }

      private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
  }
}
