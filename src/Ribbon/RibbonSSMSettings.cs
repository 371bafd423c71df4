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
    class RibbonSSMSettings : ActionItem
    {
        private IApplication m_application;

        /// <summary>
        /// Importing constructor.
        /// Here you may import the services listed in VisualComponents.Create3D.I*Service.
        /// </summary>
        /// <param name="application"></param>
        [ImportingConstructor]
        public RibbonSSMSettings(
            [Import] IApplication application)
            : base("RibbonSSMSettingsId", "Settings", "rSettings", null, "CustomContentMenuTool", true, false)
        {
            // This class derives from non-generic ActionItem, unlike the toggle items, so Execute
            // takes no state argument.
            m_application = application;

            // Tooltip header and content are fixed English strings, not routed through a
            // localization service.
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "Settings for SSM Algorithm";
            ToolTipContent = "Configure Parameters for Speed and Separation Monitoring";
            // Every ribbon item here uses Big sizing, so the buttons render at one size.
            ToolSize = ToolSizingMode.Big;
        }

        /// <summary>
        /// Execution.
        /// </summary>
        public override void Execute()
        {
        }
    }
}
