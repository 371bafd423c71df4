/*
 * A ribbon button exported through MEF as an action item; executing it clears accumulated safety
 * areas on every robot that SSMPlugin.Robots returns and flags the plugin for an update.
 */
using System.Windows;
using System.ComponentModel.Composition;
using VisualComponents.UX.Shared;
using VisualComponents.Create3D;

namespace ZALDETOR.Ribbon {
    [Export(typeof(IActionItem))]
    class RibbonSSMClear : ActionItem {
        IApplication m_application;

        [ImportingConstructor]
        public RibbonSSMClear([Import]IApplication application) : 
            base("RibbonSSMClearId", "Clear", "rTrashcan", null, "ButtonTool", true, false) {
            m_application = application;
            this.ToolTipVisibility = System.Windows.Visibility.Visible;
            this.ToolTipHeader = "Clear Data";
            this.ToolTipContent = "Clear Accumulated Data for all Robots";
            this.ToolSize = ToolSizingMode.Regular;
        }

        public override void Execute() {
            foreach(var r in SSMPlugin.Robots()) {
                r.ClearAccumulatedSafetyAreas();
                // The flag is set inside the loop, so with no robots it is left unchanged.
                SSMPlugin.SSMNeedsUpdate = true;
            }
        }
    }
}
