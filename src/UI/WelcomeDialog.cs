/*
 * Builds a fixed-size modal welcome dialog. A header holds a logo loaded from an embedded
 * resource, a centred title and a justified tagline; below it come a tip panel and two buttons.
 * Continue closes the dialog with a true result. The documentation button opens the link through
 * the shell and shows a warning box if that fails. The tagline is drawn by a nested Drawable that
 * wraps and justifies the text itself at paint time, measuring each word with the control's font.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace DrataNex.UI
{
    public sealed class WelcomeDialog : Dialog<bool>
    {
        /// <summary>
        /// The documentation button passes this to OpenInBrowser.
        /// </summary>
        private const string DocsUrl = "https://www.plugin-docs.example/template";
        /// <summary>
        /// TryLoadLogoBitmap matches this against the end of each embedded resource name, so the
        /// resource's namespace prefix does not matter.
        /// </summary>
        private const string LogoFileName = "Logo_border.png";

        // Normalized palette
        private static readonly Color C_Bg = Color.FromArgb(233, 237, 227, 255);   // #E9EDE3
        private static readonly Color C_Header = Color.FromArgb(216, 220, 209, 255);   // #D8DCD1
        private static readonly Color C_Soft = Color.FromArgb(238, 242, 231, 255);   // #EEF2E7
        private static readonly Color C_Accent = Color.FromArgb(43, 67, 49, 255);    // #2B4331
        private static readonly Color C_White = Color.FromArgb(255, 255, 255, 255);   // #FFFFFF

        public WelcomeDialog()
        {
            Title = "DrataNex";
            Resizable = false;
            // The size is fixed because Resizable is false. The header, tagline height, tip and
            // 40-pixel buttons all have to fit within it.
            ClientSize = new Size(600, 270);

            var root = new Panel
            {
                BackgroundColor = C_Bg,
                Padding = new Padding(12, 12, 12, 8)
            };

            // Card
            var card = new Panel
            {
                BackgroundColor = C_White,
                Padding = new Padding(12, 12, 12, 10)
            };

            // Header
            var header = new Panel
            {
                BackgroundColor = C_Header,
                Padding = new Padding(10)
            };

            // Logo (right)
            var logo = new ImageView
            {
                Image = TryLoadLogoBitmap(),
                Size = new Size(80, 80)
            };

            // Brand + tagline column (center-aligned)
            var brandLabel = new Label
            {
                Text = "Welcome to DrataNex",
                Font = SystemFonts.Bold(16),
                TextColor = C_Accent
            };

            // Two spacer cells with scaleWidth split the leftover width equally, and the middle
            // cell shrinks to the label's width. Together these centre the title above the
            // tagline.
            var centeredInner = new TableLayout
            {
                Padding = 0,
                Spacing = new Size(0, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Panel(), scaleWidth: true),     // left spacer
                        new TableCell(brandLabel, scaleWidth: false),     // keep column shrink-wrapped
                        new TableCell(new Panel(), scaleWidth: true)      // right spacer
                    )
                }
            };

            // Tagline paragraph (justified, max 3 lines)
            var taglineParagraph = new JustifiedTextBlock
            {
                Text = "This tool bridges your Rhino model quantities with the online DrataNex LCA tool. " +
                       "Use the .dratanex file export to analyse the project's carbon impact in our online tool. " +
                       "Read the documentation page before starting to have consistent results.",
                Font = SystemFonts.Default(),
                TextColor = Eto.Drawing.Colors.Black,
                MaxLines = 3,
                Height = 54
            };

            // Header row content
            header.Content = new TableLayout
            {
                Spacing = new Size(12, 0),
                Padding = 0,
                Rows =
                {
                    new TableRow(
                        new TableCell(logo, scaleWidth: false),
                        new TableCell(new StackLayout
                        {
                            Spacing = 6,
                            HorizontalContentAlignment = HorizontalAlignment.Stretch,
                            Items = { centeredInner, taglineParagraph }
                        }, scaleWidth: true)
                    )
                }
            };

            // Tip block
            var tip = new Panel
            {
                BackgroundColor = C_Soft,
                Padding = 8
            };
            // Word wrap lets the tip grow onto extra lines inside the card's width instead of
            // being cut off.
            tip.Content = new Label
            {
                Text = "Tip:  Keep every parent layer for categorization only. Create child layers for real geometries.",
                Wrap = WrapMode.Word
            };

            // Buttons
            var btnDocs = new Button
            {
                Text = "Open documentation",
                Width = 200,
                Height = 40
            };
            StyleSecondaryButton(btnDocs);
            // The lambda keeps the dialog open, so the user can return and press Continue
            // afterwards.
            btnDocs.Click += (s, e) => OpenInBrowser(DocsUrl);

            var btnOk = new Button
            {
                Text = "Continue",
                Width = 200,
                Height = 40
            };
            StylePrimaryButton(btnOk);
            // Close(true) ends the blocking ShowModal call and sets the dialog result to true.
            btnOk.Click += (s, e) => Close(true);

            // Centered button row
            var buttonsRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 30,
                Padding = new Padding(25, 0, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Items = { btnDocs, btnOk }
            };

            // To center the row inside the panel, wrap it in a horizontal stack with expanded panels
            var centeredRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 0,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(new Panel(), expand: true),
                    new StackLayoutItem(buttonsRow, expand: false),
                    new StackLayoutItem(new Panel(), expand: true)
                }
            };

            // The white background matches the card, so the padding above reads as a gap after the
            // tip rather than as a separate band.
            var buttons = new Panel
            {
                BackgroundColor = C_White,
                Padding = new Padding(0, 14, 0, 0),          // adds top padding to separate from tip
                Content = centeredRow
            };

            // Assemble card contents
            card.Content = new StackLayout
            {
                Spacing = 10,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { header, tip, buttons }
            };

            root.Content = card;
            // The controls nest as root, then card, then header, tip and buttons. The root's
            // padding lets its background show as a frame around the white card.
            Content = root;
        }

        /// <summary>
        /// Filled with the accent colour and white bold text, this marks the main action.
        /// </summary>
        private static void StylePrimaryButton(Button b)
        {
            b.BackgroundColor = C_Accent;
            b.TextColor = Colors.White;
            b.Font = SystemFonts.Bold(10);
        }

        /// <summary>
        /// Uses the inverse colours of the primary style, so the two buttons differ while sharing
        /// the same font.
        /// </summary>
        private static void StyleSecondaryButton(Button b)
        {
            b.BackgroundColor = C_White;
            b.TextColor = C_Accent;
            b.Font = SystemFonts.Bold(10);
        }

        private static void OpenInBrowser(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler. Without it, .NET
                // Core and later, where it defaults to false, would try to run the URL as an
                // executable.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any launch failure is shown as a warning that includes the exception message,
                // and the welcome dialog stays open.
                MessageBox.Show(RhinoEtoApp.MainWindow, "Could not open the link. " + ex.Message, "DrataNex", MessageBoxButtons.OK, MessageBoxType.Warning);
            }
        }

        private static Bitmap TryLoadLogoBitmap()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                var names = asm.GetManifestResourceNames();
                // A name ending in "." plus the file name is preferred, for example
                // "DrataNex.Resources.Logo_border.png". The second search accepts any name that
                // ends with the file name at all.
                var resName = names.FirstOrDefault(n => n.EndsWith("." + LogoFileName, StringComparison.OrdinalIgnoreCase))
                           ?? names.FirstOrDefault(n => n.EndsWith(LogoFileName, StringComparison.OrdinalIgnoreCase));
                // With no matching resource the method returns null, and the ImageView simply
                // shows no image.
                if (string.IsNullOrWhiteSpace(resName)) return null;

                using (var s = asm.GetManifestResourceStream(resName))
                {
                    if (s == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        // After CopyTo the memory stream sits at its end. Rewinding it lets the
                        // Bitmap read the image bytes from the start.
                        ms.Position = 0;
                        return new Bitmap(ms);
                    }
                }
            }
            catch
            {
                // Any failure while finding, reading or decoding the resource yields null, so a
                // bad logo never stops the dialog from being built.
                return null;
            }
        }

        /// <summary>
        /// Simple Drawable that paints fully justified text lines (no wrapping controls).
        /// Justifies every line except the last. Caps lines to MaxLines and redistributes the overflow.
        /// Splits on spaces only (keeps hyphenated words intact).
        /// </summary>
        private sealed class JustifiedTextBlock : Drawable
        {
            public string Text { get; set; }
            public Font Font { get; set; }
            public Color TextColor { get; set; } = Colors.Black;
            /// <summary>
            /// Any value of zero or less skips the capping step below.
            /// </summary>
            public int MaxLines { get; set; } = 0; // 0 = unlimited

            /// <summary>
            /// Lays text out on every paint from the control's own size, so line breaks follow its
            /// current width rather than a cached layout, and a partial repaint draws the same lines.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);

                var g = e.Graphics;
                if (g == null) return;

                var text = Text ?? string.Empty;
                // normalize whitespace: remove line breaks and collapse multiple spaces
                text = text.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                // Splitting with RemoveEmptyEntries and rejoining collapses runs of spaces. For
                // example, "a  b\n c" becomes "a b c".
                text = string.Join(" ", text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); // collapse

                if (string.IsNullOrWhiteSpace(text)) return;

                var font = Font ?? SystemFonts.Default();
                var rect = new RectangleF(0, 0, Width, Height);
                // Clamped to at least 1 so a zero width still gives a positive limit; a word
                // wider than the limit then sits alone on its own line.
                float maxWidth = Math.Max(1f, rect.Width);

                g.AntiAlias = true;

                // The space width is measured once. It is used for the wrap test and as the base
                // gap when drawing.
                float spaceW = g.MeasureString(font, " ").Width;

                // split on spaces only; preserves hyphen-tied words
                var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var lines = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

                var cur = new System.Collections.Generic.List<string>();
                float curWidth = 0f;

                // Wrapping is greedy: a word joins the current line if the line width plus a space
                // plus the word still fits. For example, with a width of 100 and a space of 4,
                // words of 40 and 40 give 84, which fits. Adding a word of 30 would give 118, so
                // that word starts a new line.
                for (int i = 0; i < words.Length; i++)
                {
                    var w = words[i];
                    float wWidth = g.MeasureString(font, w).Width;

                    // The first word of a line is always placed, even when it alone is wider than
                    // maxWidth.
                    if (cur.Count == 0)
                    {
                        cur.Add(w);
                        curWidth = wWidth;
                    }
                    else
                    {
                        float candidate = curWidth + spaceW + wWidth;
                        if (candidate > maxWidth)
                        {
                            // push current line, start new one with this word
                            lines.Add(cur);
                            cur = new System.Collections.Generic.List<string>() { w };
                            curWidth = wWidth;
                        }
                        else
                        {
                            cur.Add(w);
                            curWidth = candidate;
                        }
                    }
                }
                // The final partial line is only added here, after the loop ends.
                if (cur.Count > 0) lines.Add(cur);

                // cap lines if needed: collapse overflow into the last line
                if (MaxLines > 0 && lines.Count > MaxLines)
                {
                    var capped = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();
                    for (int i = 0; i < MaxLines - 1; i++) capped.Add(lines[i]);

                    var lastMerged = new System.Collections.Generic.List<string>();
                    for (int i = MaxLines - 1; i < lines.Count; i++)
                        lastMerged.AddRange(lines[i]);

                    capped.Add(lastMerged);
                    lines = capped;
                }

                // Measuring "Ag" covers both ascender and descender height, and 2 pixels are added
                // as leading between lines.
                float lineHeight = g.MeasureString(font, "Ag").Height + 2f;
                float y = 0f;

                for (int li = 0; li < lines.Count; li++)
                {
                    var lineWords = lines[li];
                    if (lineWords.Count == 0) continue;

                    bool isLast = (li == lines.Count - 1);

                    // total natural width of words (without spaces)
                    float wordsTotalWidth = 0f;
                    for (int i = 0; i < lineWords.Count; i++)
                        wordsTotalWidth += g.MeasureString(font, lineWords[i]).Width;

                    // stretch to full width for justified lines (all but last)
                    int gaps = Math.Max(1, lineWords.Count - 1);
                    // The slack is spread evenly over the gaps. For example, with a width of 100,
                    // three words totalling 70 and a space of 4, the natural width is 78, so each
                    // of the 2 gaps gains 11. The Max calls stop a single-word line from dividing
                    // by zero and stop an over-wide line from squeezing its gaps.
                    float spaceAddedPerGap = isLast ? 0f : Math.Max(0f, (maxWidth - (wordsTotalWidth + spaceW * (lineWords.Count - 1))) / gaps);

                    float x = 0f;
                    for (int wi = 0; wi < lineWords.Count; wi++)
                    {
                        var w = lineWords[wi];
                        g.DrawText(font, TextColor, x, y, w);
                        // Each word is measured again here. The x position advances by that width,
                        // and then, except after the last word, by a normal space plus the extra
                        // justification gap.
                        x += g.MeasureString(font, w).Width;
                        if (wi < lineWords.Count - 1) x += spaceW + spaceAddedPerGap;
                    }

                    y += lineHeight;
                    // Stops drawing once the next line would start below the control's height, so
                    // Height 54 limits how many lines are visible whatever MaxLines is.
                    if (y > rect.Height) break; // clip to control height
                }
            }
        }
    }
}
