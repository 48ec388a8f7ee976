/*
 * Binds one property of a target object by reflection: Value reads and writes the property
 * directly, so nothing is cached. Setting TargetObject subscribes to its PropertyChanged when it
 * implements INotifyPropertyChanged, and a change of the bound property is re-raised as a change
 * of Value.
 */
using System.ComponentModel;
using System.Reflection;

namespace teltetro.Steps
{
    public class ConfigurableValueEntry<T> : ConfigurableValueEntry, INotifyPropertyChanged
    {
        private object m_targetObject;

        /// <summary>
        /// Property must be set before the target raises a change, since the handler reads
        /// Property.Name.
        /// </summary>
        public object TargetObject { get { return m_targetObject; } set { m_targetObject = value; RegisterEvents(); } }
        public PropertyInfo Property { get; set; }
        public virtual T Value { get { return (T)Property.GetValue(TargetObject, null); } set { Property.SetValue(TargetObject, value, null); } }
        public string Name { get; set; }
        private string Description { get; set; }

        object ConfigurableValueEntry.Value
        {
            // A value of another type throws InvalidCastException here.
            set { Value = (T) value; }
            get { return Value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;


        private void RegisterEvents()
        {
            if (TargetObject is INotifyPropertyChanged)
            {
                (TargetObject as INotifyPropertyChanged).PropertyChanged += OnPropertyChanged;    
            }
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Property.Name)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                }
            }
        }
    }
}
