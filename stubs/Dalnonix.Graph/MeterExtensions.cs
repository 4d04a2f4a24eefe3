/*
 * Stands in for the Graph client's metric helpers: creating a named meter, registering an
 * observable gauge, and reading how many items a channel holds.
 */
using System.Diagnostics.Metrics;
using System.Threading.Channels;

namespace Dalnonix.Graph.Core.Extensions;

public static class MeterExtensions
{
    public static Meter CreateMeter(this IMeterFactory meterFactory, string name) => meterFactory.Create(name);

    public static ObservableGauge<int> Observe(this Meter meter, string name, Func<int> observeValue, string unit, string description)
        => meter.CreateObservableGauge(name, observeValue, unit, description);

    /// <summary>The reader's item count when the channel can count, else int.MaxValue.</summary>
    public static int GetCountOrMaxInt<T>(this Channel<T> channel) => channel.Reader.CanCount ? channel.Reader.Count : int.MaxValue;
}
