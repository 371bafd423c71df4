/*
 * Ribbon numeric editor, exported to MEF as an IActionItem, for the v_human field of the shared
 * SSM parameters. Text reads the field unconverted, and the setter stores the parsed number as
 * given, with m/s appearing only as the suffix.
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
    class RibbonHumanSpeed : ActionItem
    {
        public RibbonHumanSpeed() : 
            base("RibbonHumanSpeedId", 
            CASdefines.v_human, 
            "rMeasure", null, "NumericTextEditorTool", true, true)
        {
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "Human Speed";
            ToolTipContent = "Approach Speed of Human";
            ToolTipFooter = "Default: 1.6m/s";
        }

        public string UnitSuffix
        {
            get { return "m/s"; }
        }

        public object Text
        {
            get
            {
                return (SSMPlugin.GetSSMParams().v_human);
            }
            set
            {
                try {
                    // Parsing follows the current culture and applies no range limit, so "0" or
                    // "-2" is stored as typed. Unparsable text, or a null value whose ToString
                    // throws into the catch, leaves v_human unchanged.
                    SSMParams p_ssmParams = SSMPlugin.GetSSMParams();
                
                    // value is a string and needs to be converted into a number
                    if (!double.TryParse(value.ToString(), out double tmp))
                        return;

                    if (tmp != p_ssmParams.v_human)
                    {
                        p_ssmParams.v_human = tmp;

                        // The full parameter set is written back, then Text raises a change
                        // notification.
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
