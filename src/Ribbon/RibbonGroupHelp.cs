using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Ribbon;
using VisualComponents.UX.Shared;

namespace ZALDETOR.Ribbon
{
    /// <summary>
    /// Template for a button in a ribbon group.
    /// </summary>
    [Export(typeof(IRibbonGroup))]
    [RibbonGroupMetadata(MinRows = 2, MaxRows = 2)]
    class RibbonGroupHelp : RibbonGroupBase
    {
        /// <summary>
        /// Importing constructor.
        /// Here you may import the services listed in VisualComponents.Create3D.I*Service.
        /// </summary>
        /// <param name="localizationService"></param>
        [ImportingConstructor]
        public RibbonGroupHelp(
            [Import] ILocalizationService localizationService)
            : base(localizationService)
        {
        }

        /// <summary>
        /// Header is a fixed literal, not a lookup through the localization service given to the
        /// base, so it does not change with the UI language.
        /// </summary>
        public override string Header { get { return "Help"; } }
        /// <summary>
        /// The tab finds this group only through its IRibbonGroup export, collected there with
        /// ImportMany.
        /// </summary>
        public override string Id { get { return "RibbonGroupHelpId"; } }
        // There is no Icon for the ribbon group
        public override string Icon { get { return string.Empty; } }
    }
}
