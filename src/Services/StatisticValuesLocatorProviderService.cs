/*
 * Keeps a registry of named statistic values, each held once in a dictionary by id and mirrored in
 * an observable collection for display. Writes run through the dispatcher. A write updates an
 * existing entry in place, or creates a new entry, lists it and announces it. Reads by key look
 * straight into the dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Sebarf.Services.Interfaces;

namespace teltetro.Services
{
  public class StatisticValuesLocatorProviderService : Service, IStatisticValuesLocatorService, IStatisticValuesProviderService
  {
    [ServiceRequest]public IDispatcherLocatorService DispatcherLocatorService{ get; set;}

    private readonly Dictionary<string, StatisticValueEntry> m_entryById = new Dictionary<string, StatisticValueEntry>();
    public StatisticValuesLocatorProviderService()
    {
      StatisticsValues = new ObservableCollection<StatisticValueEntry>();
    }

    public ObservableCollection<StatisticValueEntry> StatisticsValues{ get; set;}

    /// <summary>
    /// Returns null for an unknown key, so callers can test whether a statistic exists before
    /// reading its value.
    /// </summary>
    public StatisticValueEntry this[string key]
    {
      get
      {
        if (m_entryById.ContainsKey(key))
          return m_entryById[key];
        return null;
      }
    }

    public event EventHandler<StatisticValuesLocatorServiceEventArgs> StatisticValueEntryAdded;

    public void SetStatisticValue(string id, object value)
    {
      // The whole update runs inside the dispatcher call, so the collection changes and the added
      // event happen on the dispatcher. DispatcherLocatorService must be set before the first
      // call.
      DispatcherLocatorService.GetDispatcher().Invoke(()=>
      {
        if (m_entryById.ContainsKey(id))
        {
          // For a known id only the value changes, and no event fires.
          m_entryById[id].Value = value;
        }
        else
        {
          var newEntry = new StatisticValueEntry() { Name = id,Value = value};
          m_entryById.Add(id,newEntry);
          StatisticsValues.Add(newEntry);
          if (StatisticValueEntryAdded != null)
            StatisticValueEntryAdded(this, new StatisticValuesLocatorServiceEventArgs(){ Entry = newEntry});
        }
      });
    }
  }
}
