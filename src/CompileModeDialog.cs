/*
 * Shows a modal form with two mutually exclusive radio buttons and Start and Cancel buttons. It
 * turns the result into a CompileMode, or into null when the form ends in any way other than OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obdalor.CobolCompiler.Starter
{
    internal static class CompileModeDialog
    {
        // Asks for the mode in a modal dialog. Null when the user cancels or closes it.
        public static CompileMode? SelectMode()
        {
            // Only the JIT button is kept in a variable. Single starts checked, and both buttons
            // share one container, so Checked on this button alone decides the mode.
            var jitButton = new RadioButton { Text = "Just-in-time-Kompilierung (JIT)", Location = new Point(16, 40), AutoSize = true };
            var startButton = new Button { Text = "Starten", DialogResult = DialogResult.OK, Location = new Point(96, 80) };
            var cancelButton = new Button { Text = "Abbrechen", DialogResult = DialogResult.Cancel, Location = new Point(184, 80) };
            // AcceptButton and CancelButton bind Enter and Escape to the two buttons. The buttons'
            // DialogResult values close the form and become ShowDialog's return value.
            using (var dialog = new Form { Text = "Cobol-Compiler starten", ClientSize = new Size(272, 116), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, AcceptButton = startButton, CancelButton = cancelButton })
            {
                dialog.Controls.AddRange(new Control[]
                {
                    new RadioButton { Text = "Einzelkompilierung (Single)", Location = new Point(16, 12), AutoSize = true, Checked = true },
                    jitButton,
                    startButton,
                    cancelButton
                });
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                return jitButton.Checked ? CompileMode.Jit : CompileMode.Single;
            }
        }
    }
}
