using System.ComponentModel.Composition;
using System.Windows;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace ZALDETOR.Ribbon
{
    /// <summary>
    /// Template for an action item.
    /// </summary>
    [Export(typeof(IActionItem))]
    class RibbonDebugConsole : ActionItem<bool>
    {
        private IApplication m_application;

        /// <summary>
        /// Importing constructor.
        /// Here you may import the services listed in VisualComponents.Create3D.I*Service.
        /// </summary>
        /// <param name="application"></param>
        [ImportingConstructor]
        public RibbonDebugConsole(
            [Import] IApplication application)
            : base("RibbonDebugConsoleId", "Console", "rDebug", null, "ExToggleButton", true, false)
        {
            m_application = application;

            // Tooltip texts are fixed English strings and are not looked up through a localization
            // service.
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "Debug Console";
            ToolTipContent = "Show/Hide Debug Console Window";
            ToolSize = ToolSizingMode.Big;
        }

        /// <summary>
        /// Execution.
        /// </summary>
        public override void Execute(bool show) {
            // The toggle state arrives as the ActionItem<bool> parameter and is forwarded
            // unchanged. This class keeps no copy of it, so every click, on or off, reaches
            // SSM.ShowDebugConsole.
            SSM.ShowDebugConsole(show);
        }
    }
}
