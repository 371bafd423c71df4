/*
 * A ribbon button exported through MEF as an action item that asks for a target path in a save
 * dialog and passes the chosen path to SSMPlugin.Instance.ExportScene.
 */
using System;
using System.IO;
using System.Windows;
using System.ComponentModel.Composition;
using VisualComponents.UX.Shared;
using VisualComponents.Create3D;

namespace ZALDETOR.Ribbon {
    [Export(typeof(IActionItem))]
    class RibbonSSMExport : ActionItem {
        IApplication m_application;

        [ImportingConstructor]
        public RibbonSSMExport([Import]IApplication application) : 
            base("RibbonSSMExportId", "Export...", "rgExportGeneral", null, "ButtonTool", true, false) {
            m_application = application;
            this.ToolTipVisibility = System.Windows.Visibility.Visible;
            this.ToolTipHeader = "Export Scene";
            this.ToolTipContent = "Export data for Automated Safety Approval (ASA)";
            this.ToolSize = ToolSizingMode.Regular;
        }

        public override void Execute() {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "ASA files (*.asa)|*.asa|All files (*.*)|*.*";

            Uri u = m_application.LayoutUri;
            // Only a layout stored as a local file seeds the dialog, so C:\work\cell.x proposes
            // folder C:\work and name cell.asa.
            if (u.IsFile) {
                dlg.InitialDirectory = Path.GetDirectoryName(u.LocalPath);
                dlg.FileName = Path.GetFileNameWithoutExtension(u.LocalPath) + ".asa";
            }

            // ShowDialog returns a nullable bool, so cancelling or closing (false or null) skips
            // the export.
            if (dlg.ShowDialog() == true) {
                SSMPlugin.Instance.ExportScene(dlg.FileName);
            }
        }
    }
}
