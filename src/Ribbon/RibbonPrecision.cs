/*
 * Ribbon numeric editor for the precision field of the shared SSM parameters, which is held in
 * metres but edited in millimetres. Text converts in both directions, and an edited value goes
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
    class RibbonPrecision : ActionItem
    {
        public RibbonPrecision() : 
            base("RibbonPrecision", 
            CASdefines.precision, 
            "rMeasure", null, "NumericTextEditorTool", true, true)
        {
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "Precision";
            ToolTipContent = "Resolution of Coordinates\nAffects Performance and Accuracy";
            ToolTipFooter = "Default: 1mm";
        }

        public string UnitSuffix
        {
            get { return "mm"; }
        }

        public object Text
        {
            get
            {
                SSMParams p_ssmParams = SSMPlugin.GetSSMParams();
                // The cast truncates rather than rounds, so a stored 0.0025 m shows as 2 and any
                // precision below 0.001 m shows as 0.
                return ((int)(p_ssmParams.precision * 1000));
            }
            set
            {
                try {
                    SSMParams p_ssmParams = SSMPlugin.GetSSMParams();
                
                    // value is a string and needs to be converted into a number
                    if (!double.TryParse(value.ToString(), out double tmp))
                        return;
                    // Typing 5 stores 0.005 m. Fractional input such as 2.5 parses and is kept as
                    // 0.0025 m, even though the getter will then show it as 2.
                    tmp = tmp / 1000; // convert millimeter to meter
                    if (tmp != p_ssmParams.precision)
                    {
                        p_ssmParams.precision = tmp;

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
