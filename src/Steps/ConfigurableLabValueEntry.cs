/*
 * Edits a Lab property through its three components. Setting X, Y or Z stores it and writes a new
 * Lab of all three to the property, ignoring the value passed to Value's setter. Reading Value
 * returns the property's current Lab.
 */
using Emgu.CV.Structure;

namespace teltetro.Steps
{
    public class ConfigurableLabValueEntry : ConfigurableValueEntry<object> 
    {
        private double m_x;
        private double m_y;
        private double m_z;

        public double X { get { return m_x; } set { m_x = value; Value = null; } }
        public double Y { get { return m_y; } set { m_y = value; Value = null; } }
        public double Z { get { return m_z; } set { m_z = value; Value = null; } }
                                                                                     
        public override object Value
        {
            get
            {
                return (Lab)Property.GetValue(TargetObject, null);
            }
            set
            {
                Property.SetValue(TargetObject, new Lab(X, Y, Z), null);
            }
        }
    }
}
