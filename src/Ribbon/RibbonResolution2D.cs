/*
 * Ribbon numeric editor for the integer resolution2D field of the shared SSM parameters. Text
 * returns the stored count unchanged, and the setter parses an edited count and writes it back
 * with SSMPlugin.SetSSMParams.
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
    class RibbonResolution2D : ActionItem
    {
        public RibbonResolution2D() : 
            base("RibbonResolution2D", 
            CASdefines.resolution2D, 
            "rMeasure", null, "NumericTextEditorTool", true, true)
        {
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "2D Resolution";
            ToolTipContent = "Number of Points for Circular Extrusion\nAffects Performance and Visualization";
            ToolTipFooter = "Default: 36";
        }

        public string UnitSuffix
        {
            get { return ""; }
        }

        public object Text
        {
            get
            {
                return (SSMPlugin.GetSSMParams().resolution2D);
            }
            set
            {
                try {
                    // int.TryParse rejects fractional text, so "36.5" is ignored, and a null value
                    // throws and is absorbed by the catch. No range limit is applied here, so 0 or
                    // a negative count is stored as given.
                    SSMParams p_ssmParams = SSMPlugin.GetSSMParams();
                
                    // value is a string and needs to be converted into an integer
                    if (!int.TryParse(value.ToString(), out int tmp))
                        return;

                    if (tmp != p_ssmParams.resolution2D)
                    {
                        p_ssmParams.resolution2D = tmp;

                        // Only a count that differs from the stored one reaches SetSSMParams and
                        // the change notification.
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
