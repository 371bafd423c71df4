using System.Collections.Generic;
using System.ComponentModel.Composition;
using VisualComponents.Create3D;
using VisualComponents.UX.Ribbon;
using VisualComponents.UX.Shared;

namespace ZALDETOR.Ribbon
{
	/// <summary>
	/// MEF exports this as an IRibbonTab titled "ZALDETOR". The importing constructor receives
	/// every exported IRibbonGroup through ImportMany and hands them to RibbonTabBase.
	/// </summary>
	[Export(typeof(IRibbonTab))]
	class ZALDETORRibbonTab : RibbonTabBase
	{
		[ImportingConstructor]
		public ZALDETORRibbonTab(
			[Import] ILocalizationService localizationService,
			[ImportMany] IEnumerable<IRibbonGroup> groups)
			: base(localizationService, groups)
		{
		}

		public override string Header { get { return "ZALDETOR"; } }
		public override string Id { get { return "ZALDETORRibbonTabId"; } }
		public override string Name { get { return Id; } }
		public override string ContextualTabGroupKey { get { return string.Empty; } }
		/// <summary>
		/// Returns the largest double, so when tabs are ordered ascending by this value, any tab
		/// with a finite Order comes before this one.
		/// </summary>
		public override double Order { get { return double.MaxValue; } }
	}
}
