// Stand-in for what Rhino brings to the plug-in's dialogs: its main window (none here) and Eto's
// platform (Wpf or Mac in Rhino, none served here). It is no user interface: every Eto handler is a
// DispatchProxy that keeps the values set on it; a modal dialog, a message box and a save-file dialog
// are printed to standard output and answered from standard input. See README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.UI
{
  public static class RhinoEtoApp
  {
    /// <summary>Null: there is no main window to own the dialogs.</summary>
    public static Window MainWindow => null;
  }

  /// <summary>An Eto platform that answers every handler interface of Eto with a ConsoleHandler.</summary>
  public sealed class ConsolePlatform : Platform
  {
    public ConsolePlatform()
    {
      foreach (var type in typeof(Widget).Assembly.GetExportedTypes())
      {
        if (type.IsInterface && type.Name == "IHandler" && !type.ContainsGenericParameters)
          Add(type, () => DispatchProxy.Create(type, typeof(ConsoleHandler)));
      }
    }

    public override string ID => "Console";
  }

  internal class ConsoleHandler : DispatchProxy
  {
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private bool closed;

    /// <summary>
    /// A setter keeps its value and a getter returns it (Enabled and Visible read true until set);
    /// the dialog methods below do their part, and anything else returns the default value.
    /// </summary>
    protected override object Invoke(MethodInfo method, object[] args)
    {
      string name = method.Name;
      if (name.StartsWith("set_") && args.Length == 1)
      {
        values[name.Substring(4)] = args[0];
        return null;
      }
      if (name.StartsWith("get_") && args.Length == 0)
      {
        if (values.TryGetValue(name.Substring(4), out object value))
          return value;
        if (name == "get_Enabled" || name == "get_Visible")
          return true;
      }
      else if (name == "ShowModal")
        ShowModal();
      else if (name == "Close")
        closed = true;
      else if (name == "ShowDialog" && method.DeclaringType == typeof(MessageBox.IHandler))
      {
        Console.WriteLine(Get("Caption") + ": " + Get("Text"));
        return DialogResult.Ok;
      }
      else if (name == "ShowDialog")
        return AskFileName();

      var type = method.ReturnType;
      return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }

    private object Get(string name)
    {
      values.TryGetValue(name, out object value);
      return value;
    }

    /// <summary>A path is Ok and becomes the file name; an empty line or the end of input is Cancel.</summary>
    private DialogResult AskFileName()
    {
      Console.WriteLine(Get("Title") + ": " + Get("FileName"));
      string line = Console.ReadLine();
      if (string.IsNullOrWhiteSpace(line))
        return DialogResult.Cancel;
      values["FileName"] = line.Trim();
      return DialogResult.Ok;
    }

    /// <summary>
    /// Prints the dialog and takes one line at a time until it is closed: a visible button's text
    /// clicks it, any other line is typed into the visible text box, and the end of input leaves the
    /// dialog as its close box would.
    /// </summary>
    private void ShowModal()
    {
      var dialog = (Window)Get("Widget");
      closed = false;
      while (!closed)
      {
        var controls = new List<Control>();
        AddVisible(dialog.Content, controls);
        Console.WriteLine("== " + dialog.Title);
        foreach (var control in controls)
          Print(control);
        var buttons = controls.Where(c => c is Button || c is LinkButton).Cast<TextControl>().ToList();
        Console.WriteLine(string.Join(" ", buttons.Select(b => "[" + b.Text + "]")));

        string line = Console.ReadLine();
        if (line == null)
          return;
        var button = buttons.FirstOrDefault(b => b.Text == line.Trim());
        if (button is Button pressed)
          pressed.PerformClick();
        else if (button is LinkButton link)
          ((LinkButton.ICallback)((ICallbackSource)link).Callback).OnClick(link, EventArgs.Empty);
        else if (controls.OfType<TextBox>().FirstOrDefault() is TextBox box)
          box.Text = line;
      }
    }

    private static void AddVisible(Control control, List<Control> controls)
    {
      if (control == null || !control.Visible)
        return;
      controls.Add(control);
      if (control is Container container)
        foreach (var child in container.Controls)
          AddVisible(child, controls);
    }

    private static void Print(Control control)
    {
      if (control is Label label && !string.IsNullOrEmpty(label.Text))
        Console.WriteLine(label.Text);
      else if (control is TextBox box)
        Console.WriteLine("Text box: " + (string.IsNullOrEmpty(box.Text) ? "(" + box.PlaceholderText + ")" : box.Text));
      else if (control is ImageView image && image.Image != null)
        Console.WriteLine("[image]");
      else if (control is GridView grid)
      {
        var columns = grid.Columns.ToList();
        Console.WriteLine(string.Join(" | ", columns.Select(c => c.HeaderText)));
        foreach (var row in grid.DataStore ?? Enumerable.Empty<object>())
          Console.WriteLine(string.Join(" | ", columns.Select(c => (c.DataCell as TextBoxCell)?.Binding?.GetValue(row))));
      }
    }
  }
}
