/*
 * Exposes an untyped chart object and a handler delegate taking the chart plus
 * ListChangedEventArgs.
 */
using System.ComponentModel;

namespace FenreRix.Interfaces
{
    public delegate void ChartChangedHandler(IChart chart, ListChangedEventArgs e);

    public interface IChart
    {
        object Chart { get; }
    }
}
