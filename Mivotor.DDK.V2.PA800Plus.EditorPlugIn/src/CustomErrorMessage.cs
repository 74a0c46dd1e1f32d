using System;
using System.Windows.Forms;
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Enums;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn
{
    /// <summary>
    /// Tells the user why an edit of the time program was refused: a modal error box with the given
    /// title. <see cref="Display"/> is the box; it can be replaced (for instance by a caller without a
    /// user at the screen).
    /// </summary>
    internal class CustomErrorMessage
    {
        internal static Action<string, string> Display = (title, message) =>
            MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);

        public void ShowMessage(string title, string message)
        {
            Logger.LogInfo(DebugLevel.Normal, $"{title}: {message}");
            Display(title, message);
        }
    }
}
