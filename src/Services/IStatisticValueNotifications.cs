/*
 * Defines a named statistic whose Value setter raises PropertyChanged, plus event data carrying
 * one such entry. Entries compare and hash by Name alone, so two entries with the same name are
 * equal whatever their values.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace teltetro.Services
{
    public class StatisticValuesLocatorServiceEventArgs : EventArgs
    {
        public StatisticValueEntry Entry { get; set; }
    }

    public class StatisticValueEntry : INotifyPropertyChanged
    {
        object m_value;
        public string Name { get; set; }
        public object Value
        {
            get
            {
                return m_value;
            }
            set
            {
                // The event fires on every assignment, even when the new value equals the old one.
                m_value = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                }
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;
        public override bool Equals(object obj)
        {
            if (obj is StatisticValueEntry)
            {
                return string.Equals((obj as StatisticValueEntry).Name, this.Name);
            }
            // Against anything other than an entry, equality falls back to object reference
            // equality.
            return base.Equals(obj);
        }
        public override int GetHashCode()
        {
            // A null Name hashes to 0, which matches Equals treating two null names as equal.
            return Name != null ? Name.GetHashCode() : 0;
        }
        #endregion
    }
}
