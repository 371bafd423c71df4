/*
 * Ribbon numeric editor for the samplingAngle field of the shared SSM parameters, shown with a
 * degree suffix. The getter passes the stored value through CAShelper.Rad2Deg, and the setter
 * passes the typed number through CAShelper.Deg2Rad before saving it via SSMPlugin.SetSSMParams.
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
    class RibbonSamplingAngle : ActionItem
    {
        public RibbonSamplingAngle() : 
            base("RibbonSamplingAngleId", 
            CASdefines.samplingAngle, 
            "rMeasure", null, "NumericTextEditorTool", true, true)
        {
            ToolTipVisibility = Visibility.Visible;
            ToolTipHeader = "Sampling Angle";
            ToolTipContent = "Value of Sampling Steps for Joint Angles\nAffects Performance and Accuracy\n(WARNING: can cause tremendous performance issues!)";
            ToolTipFooter = "Default: 15°";
        }

        public string UnitSuffix
        {
            get { return "°"; }
        }

        public object Text
        {
            get
            {
                return (CAShelper.Rad2Deg(SSMPlugin.GetSSMParams().samplingAngle));
            }
            set
            {
                try
                {
                    // Text that does not parse in the current culture, or a null value whose
                    // ToString throws into the catch, leaves samplingAngle as it is.
                    SSMParams p_ssmParams = SSMPlugin.GetSSMParams();

                    // value is a string and needs to be converted into a number
                    if (!double.TryParse(value.ToString(), out double tmp))
                        return;
                    // The comparison below runs after this conversion, so old and new values are
                    // compared in the stored unit, not in the degrees the user typed.
                    tmp = CAShelper.Deg2Rad(tmp);

                    if (tmp != p_ssmParams.samplingAngle)
                    {
                        p_ssmParams.samplingAngle = tmp;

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
