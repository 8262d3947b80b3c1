/*
 * Pairs a fixed name with a replaceable value; MonadObjectCollection stores copies of these as its
 * rows, with the values wrapped.
 */
namespace FenreRix.ScriptEditor.Shared
{
    public class GridRecord
    {
        private string m_Name;
        private object m_Value;

        public GridRecord(string name, object value)
        {
            m_Name = name;
            m_Value = value;
        }

        public string Name
        {
            get { return m_Name; }
        }

        public object Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }
}
