/*
 * Shows one of two WinForms ErrorProvider icons beside one control: a help bubble while its value
 * is valid, or an error icon with a time-range message when it is not. The constructor loads both
 * icons from the command list control's resources and starts in the valid state. Callers set Range
 * before reporting invalid input, then call ControlErrorMessage after each validation.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TORSANO.PA800PlusResources.Properties;

namespace Mivotor.DDK.V2.PA800Plus.EditorPlugIn;

internal class PA800IconErrorPresenter : Component
{
    private readonly ErrorProvider m_errorProvider = new();
    private readonly ErrorProvider m_helpProvider = new();
    private string m_methodTimeRange;
    private Control m_control;
    private Icon ErrorIcon { get; }
    private Icon HelpIcon { get; }
    public string Range { set => m_methodTimeRange = value; }
    private string HelpMessage { get; }
    /// <summary>
    /// Puts the current Range in place of each "$" in the resource text; Range starts empty, so
    /// without it the placeholders just vanish.
    /// </summary>
    private string ErrorMessage => Resources.Error_TimeStepIsExceededMethodRunTime.Replace("$", m_methodTimeRange);

    public PA800IconErrorPresenter(Control control, string propertyHelpMessage = null)
    {
        m_control = control;
        var resources = new ComponentResourceManager(typeof(PA800CommandListControl));
        ErrorIcon = (Icon) resources.GetObject("ErrorProvider");
        HelpIcon = (Icon) resources.GetObject("InfoBubble");
        Range = string.Empty;
        HelpMessage = propertyHelpMessage ?? Resources.TimeProgram_TimeStep_Help;

        m_errorProvider.Icon = ErrorIcon;
        m_errorProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        // An empty message hides the provider's icon, so only the help bubble shows at first.
        m_errorProvider.SetError(control, string.Empty);
        m_helpProvider.Icon = HelpIcon;
        m_helpProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        m_helpProvider.SetError(control, HelpMessage);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            m_control = null;
            m_errorProvider.Dispose();
            m_helpProvider.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets one provider's message and clears the other's, so only one icon is visible at a time.
    /// </summary>
    public void ControlErrorMessage(bool valueIsValid)
    {
        if (valueIsValid)
        {
            m_errorProvider.SetError(m_control, string.Empty);
            m_helpProvider.SetError(m_control, HelpMessage);
        }
        else
        {
            m_errorProvider.SetError(m_control, ErrorMessage);
            m_helpProvider.SetError(m_control, string.Empty);
        }
    }
}
