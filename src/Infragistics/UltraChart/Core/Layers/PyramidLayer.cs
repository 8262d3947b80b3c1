using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Core.Primitives.Graphs;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Styles;
using System.ComponentModel;
using System.Windows.Forms;

namespace Infragistics.UltraChart.Core.Layers
{
	/// <summary>
	/// Viewable layer for Pyramid charts.
	/// </summary>
	[ Browsable( false ), ToolboxItem( false ) ]
	public class PyramidLayer : HierarchicalLayer
	{
		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		public PyramidLayer( Infragistics.UltraChart.Resources.IChartComponent component, ChartCore core ) 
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
				return ChartType.PyramidChart;
			}
		}

		#endregion

		#region GetAppearance

		/// <summary>
		/// Gets the appearance. If a value has been assigned, that value is returned, otherwise a new value is assigned.
		/// </summary>
		public override ChartAppearance GetAppearance()
		{
			// A value already assigned on the base layer wins; the shared pyramid appearance is
			// used only when none has been set.
			ChartAppearance appearance = base.GetAppearance();
			if ( appearance != null ) return appearance;

			return this.ChartComponent.GetChartAppearance( ChartAppearanceTypes.Pyramid );
		}

		#endregion

		#region GetRadiusMax
		/// <summary>
		/// This value is used to determine the maximum size ( percentage of radius ) that the pie can become.
		/// </summary>
		protected override double GetRadiusMax()
		{
			// The widest band spans the full radius, so the pyramid base always reaches full width
			// regardless of appearance settings.
			return 1.0d;
		}

		#endregion

		#region GetRadiusMin
		/// <summary>
		/// This value is used to determine the minimum size ( percentage of radius ) that the pie can become.
		/// </summary>
		protected override double GetRadiusMin()
		{
			// Zero makes the top band narrow to a point, which gives the pyramid its apex.
			return 0.0d;
		}

		#endregion
	}
}
