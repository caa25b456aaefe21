/*
 * Base for view models that belong to a serie and expose a list of issue links.
 */
using System.Collections.Generic;

namespace MdcuCompanion.Model
{
	public abstract class IssueLinkProviderVM : NotifyPropertyChangedBase
	{
		public SerieVM Serie { get; set; }

		public abstract IEnumerable<IssueLinkVM> Links { get; }
	}
}
