/*
 * Forms the read side of the statistics store: an observable collection of entries, a lookup by
 * string key, and an event raised when an entry is added.
 */
using System;
using System.Collections.ObjectModel;
using teltetro.Services;

namespace teltetro.Services
{
    public interface IStatisticValuesLocatorService
    {
        ObservableCollection<StatisticValueEntry> StatisticsValues { get; }
        StatisticValueEntry this[string key] { get; }
        event EventHandler<StatisticValuesLocatorServiceEventArgs> StatisticValueEntryAdded;
    }
}
