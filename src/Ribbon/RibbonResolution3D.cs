/*
 * Ribbon numeric editor for the integer resolution3D field of the shared SSM parameters. Text
 * reads the stored value as is, and the setter parses the edit and saves the whole parameter set
 * back through SSMPlugin.SetSSMParams.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using VisualComponents.UX.Shared;

namespace ZALDETOR.Ribbon
{
    /// <summary>
    /// Template for numeric editor tool.
    /// </summary>
    [Export(typeof(IActionItem))]
    class RibbonResolution3D : ActionItem
    {
        public RibbonResolution3D() : 
            base("RibbonResolution3D", 
            CASdefines.resolution3D, 
            "rMeasure", null, "NumericTextEditorTool", true, true)
        {
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "3D Resolution";
            ToolTipContent = "Depth of ICO Sphere for Spherical Extrusion\nAffects Performance and Visualization";
            ToolTipFooter = "Default: 2";
        }

        public string UnitSuffix
        {
            get { return ""; }
        }

        public object Text
        {
            get
            {
                return (SSMPlugin.GetSSMParams().resolution3D);
            }
            set
            {
                try {
                    // Only whole numbers parse, so "2.0" or "2.5" leave the value untouched, as
                    // does a null value, whose ToString call throws into the catch. Any integer
                    // that parses, including 0 or -1, is accepted here.
                    SSMParams p_ssmParams = SSMPlugin.GetSSMParams();
                
                    // value is a string and needs to be converted into an integer
                    if (!int.TryParse(value.ToString(), out int tmp))
                        return;

                    // Re-entering the stored depth skips the write and the notification.
                    if (tmp != p_ssmParams.resolution3D)
                    {
                        p_ssmParams.resolution3D = tmp;

                        SSMPlugin.SetSSMParams(p_ssmParams);
                        NotifyOfPropertyChange(() => Text);                      
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
