using System.ComponentModel.Composition;
using System.Windows;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using ZALDETOR.Dialogs;

namespace ZALDETOR.Ribbon
{
    /// <summary>
    /// Template for an action item.
    /// </summary>
    [Export(typeof(IActionItem))]
    class RibbonAboutDialog : ActionItem<bool>
    {
        private IApplication m_application;

        /// <summary>
        /// Importing constructor.
        /// Here you may import the services listed in VisualComponents.Create3D.I*Service.
        /// </summary>
        /// <param name="application"></param>
        [ImportingConstructor]
        public RibbonAboutDialog(
            [Import] IApplication application)
            : base("RibbonAboutDialogId", "About", "MessageBox/Information", null, "BigToggleButton", true, true)
        {
            m_application = application;

            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "About Dialog";
            ToolTipContent = "Show About Dialog";
            ToolSize = ToolSizingMode.Big;
        }

        /// <summary>
        /// Execution.
        /// </summary>
        public override void Execute()
        {
            // A new dialog is built on every click, so nothing carries over from an earlier
            // showing. The initializer runs after the constructor, so this Title overrides any
            // title the dialog sets itself.
            var v_dialog = new AboutDialog() { Title = "SSM Plugin" };
            // ShowDialog is modal: Execute does not return until the user closes the window.
            v_dialog.ShowDialog();
        }
    }
}
