// The host's part, which Rhino plays for the plug-in: the Eto application on the console platform,
// the model named on the command line as the active document, the plug-in and its command, and the
// command run as if typed. See README.md.
using DrataNex;
using DrataNex.Commands;
using Eto.Forms;
using Rhino;
using Rhino.UI;

new Application(new ConsolePlatform());
RhinoDoc.ActiveDoc = RhinoDoc.OpenHeadless(args[0]);
new DrataNexPlugin();
new DrataNexCommand();
RhinoApp.RunScript("DrataNex", true);
