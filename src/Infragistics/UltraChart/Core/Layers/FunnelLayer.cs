using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Core.Primitives.Graphs;
using Infragistics.UltraChart.Resources;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Styles;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.UltraChart.Core.Layers
{
	/// <summary>
	/// Viewable layer for Funnel charts.
	/// </summary>
	[ Browsable( false ), ToolboxItem( false ) ]
	public class FunnelLayer : HierarchicalLayer
	{
		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public FunnelLayer( Infragistics.UltraChart.Resources.IChartComponent component, ChartCore core ) 
			: base( component, core ) {}

		#endregion

		#region ForChartType

		/// <summary>
		/// Defines the chart type with which this layer is associated.
		/// </summary>
		protected override ChartType ForChartType
		{
			get
			{
				return ChartType.FunnelChart;
			}
		}

		#endregion

		#region GetAppearance

		/// <summary>
		/// Gets the appearance. If a value has been assigned, that value is returned, otherwise a new value is assigned.
		/// </summary>
		public override ChartAppearance GetAppearance()
		{
			// An assigned appearance is returned as is; the shared funnel appearance is only a
			// fallback when none has been set.
			ChartAppearance appearance = base.GetAppearance();
			if ( appearance != null ) return appearance;

			return this.ChartComponent.GetChartAppearance( ChartAppearanceTypes.Funnel );
		}

		#endregion

		#region GetRadiusMax
		/// <summary>
		/// This value is used to determine the maximum size ( percentage of radius ) that the pie can become.
		/// </summary>
		protected override double GetRadiusMax()
		{
			// The cast throws if GetAppearance returns a non-funnel appearance, so any appearance
			// assigned to this layer must be a FunnelChartAppearance.
			FunnelChartAppearance appearance = (FunnelChartAppearance)this.GetAppearance();
			// Unlike the pyramid, the widest size comes from the appearance, so changing RadiusMax
			// changes the funnel's top width.
			return appearance.RadiusMax;
		}

		#endregion

		#region GetRadiusMin
		/// <summary>
		/// This value is used to determine the minimum size ( percentage of radius ) that the pie can become.
		/// </summary>
		protected override double GetRadiusMin()
		{
			// Same cast rule as GetRadiusMax; both limits are read from the same appearance on
			// each call.
			FunnelChartAppearance appearance = (FunnelChartAppearance)this.GetAppearance();
			// Unlike the pyramid's fixed zero, RadiusMin sets the neck width, so the funnel can
			// end in a flat narrow band instead of a point.
			return appearance.RadiusMin;
		}

		#endregion
	}
}
