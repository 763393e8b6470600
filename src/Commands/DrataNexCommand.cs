/*
 * Runs the DrataNex command: it shows a welcome dialog and then the main dialog, each modal over
 * Rhino's main window.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace DrataNex.Commands
{
    public sealed class DrataNexCommand : Command
    {
        public DrataNexCommand()
        {
            // Rhino creates the command object, and this stores it in the static Instance
            // property.
            Instance = this;
        }

        public static DrataNexCommand Instance { get; private set; }

        public override string EnglishName => "DrataNex";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Welcome modal first
            var welcome = new UI.WelcomeDialog();
            welcome.ShowModal(RhinoEtoApp.MainWindow);

            // Main dialog
            var dlg = new UI.DratanexDialog();
            // This opens only after the welcome dialog closes, because ShowModal blocks. The
            // welcome result is never read, and Success is returned however either dialog was
            // closed.
            dlg.ShowModal(RhinoEtoApp.MainWindow);

            return Result.Success;
        }
    }
}
