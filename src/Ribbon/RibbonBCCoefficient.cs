/*
 * Exported to MEF as an IActionItem, this ribbon numeric editor shows the bcCoefficient field of
 * the shared SSM parameters through Text and writes an edited value back with
 * SSMPlugin.SetSSMParams.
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
    class RibbonBCCoefficient : ActionItem
    {
        public RibbonBCCoefficient() : 
            base("RibbonBCCoefficientId", 
            CASdefines.bcCoefficient, 
            "rMeasure", null, "NumericTextEditorTool", true, true)
        {
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "Scaling Factor for Braking Characteristics";
            ToolTipContent = "Affects Stopping Distance and Stopping Times of Robots";
            ToolTipFooter = "Default: 1.0";
        }

        public string UnitSuffix
        {
            get { return ""; }
        }

        public object Text
        {
            get
            {
                return (SSMPlugin.GetSSMParams().bcCoefficient);
            }
            set
            {
                try
                {
                    // A null value throws at value.ToString() and is absorbed by the catch before
                    // anything is stored. Text that fails to parse in the current culture is
                    // ignored.
                    SSMParams p_ssmParams = SSMPlugin.GetSSMParams();

                    // value is a string and needs to be converted into a number
                    if (!double.TryParse(value.ToString(), out double tmp))
                        return;

                    // Only a changed value is stored and announced, so re-entering the stored 1.0
                    // does nothing.
                    if (tmp != p_ssmParams.bcCoefficient)
                    {
                        p_ssmParams.bcCoefficient = tmp;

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
