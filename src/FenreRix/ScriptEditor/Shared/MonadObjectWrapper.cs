using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Management.Automation;
using FenreRix.Engine.Shell;
using FenreRix.ScriptEditor.Shared.Properties;

namespace FenreRix.ScriptEditor.Shared
{
	/// <summary>
	/// Wraps non-primitive MonadObjects, so that they can be viewed in the PropertyGrid (used in the VariablesForm). Enables pure-walking of MonadObject properties and dealing with exceptions. 
	/// </summary>
    [TypeConverter(typeof(MonadObjectConverter))] //this needs to be here to avoid infinite recursion
    public class MonadObjectWrapper : ICustomTypeDescriptor
    {
        private const int s_strTextSizeLimit = 2048; //size limit for strings (to avoid property grid viewer's crashing problems with heavily long values)

        private MonadObject m_MonadObject; //since 'mo' is re-wrapped in another MonadObject, we need to rely on the internal object instead of the wrapper.
        /// <summary>
        /// Shared by every wrapper, and replaced by GetProperty after a timeout, so a hung getter
        /// never blocks later reads.
        /// </summary>
        private static PropertiesQueue PropertiesQueue;

        /// <summary>
        /// Create instance of MonadObjectWrapper
        /// </summary>
        /// <param name="mo">MonadObject instance to wrap</param>
        public MonadObjectWrapper(MonadObject mo)
        {
            // The first wrapper creates the queue lazily. Later wrappers use whichever queue is
            // current at the time.
            if (null == PropertiesQueue)
                PropertiesQueue = new PropertiesQueue();

            m_MonadObject = mo;
        }

        #region ICustomTypeDescriptor Members

        //We need to implement these because they're all defined in the interface.

        public AttributeCollection GetAttributes()
        {
            // Passing true skips custom type descriptors, so TypeDescriptor does not call back
            // into this class and recurse forever.
            return TypeDescriptor.GetAttributes(this, true);
        }

        public string GetClassName()
        {
            return TypeDescriptor.GetClassName(this, true);
        }

        public string GetComponentName()
        {
            return TypeDescriptor.GetComponentName(this, true);
        }

        public TypeConverter GetConverter()
        {
            return TypeDescriptor.GetConverter(this, true);
        }

        public EventDescriptor GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(this, true);
        }

        public PropertyDescriptor GetDefaultProperty()
        {
            return TypeDescriptor.GetDefaultProperty(this, true);
        }

        public object GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(this, editorBaseType, true);
        }

        public EventDescriptorCollection GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(this, attributes, true);
        }

        public EventDescriptorCollection GetEvents()
        {
            return TypeDescriptor.GetEvents(this, true);
        }

        /// <summary>
        /// Returns a list of available properties for the MonadObject as a Collection of MonadObjectWrapperPropertiesDescriptor instances.
        /// </summary>
        /// <param name="attributes">Ignored</param>
        /// <returns></returns>
        public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            return GetProperties();
        }

        /// <summary>
        /// Returns a list of available properties for the MonadObject as a Collection of MonadObjectWrapperPropertiesDescriptor instances.
        /// </summary>
        /// <returns></returns>
        public PropertyDescriptorCollection GetProperties()
        {
            PropertyDescriptorCollection ret = new PropertyDescriptorCollection(null);

            // A wrapper of a null value (a record added with no value) has no properties.
            if (m_MonadObject == null)
                return ret;

            foreach (string property in m_MonadObject.PropertyNames)
            {
                // Every value is read up front, one property at a time. An object with N slow
                // getters can block for up to N times 3 seconds.
                ret.Add(new MonadObjectWrapperPropertiesDescriptor(this, GetProperty<object>(property, m_MonadObject.InternalObject), property));
            }

            return ret;
        }

        public object GetPropertyOwner(System.ComponentModel.PropertyDescriptor pd)
        {
            return this;
        }

        #endregion

        /// <summary>
        /// Reads one property on the queue thread and waits up to 3 seconds. It returns default(T)
        /// when the property is absent or its value does not cast to T. It returns the exception
        /// message when the getter throws, and the timeout text when the wait runs out.
        /// </summary>
        private static T GetProperty<T>(string name, PSObject obj)
        {
            T res = default(T);

            // The task sets this event on every path after its try/catch, so a getter that returns
            // or throws releases the waiting thread.
            System.Threading.EventWaitHandle propertyReady = new System.Threading.AutoResetEvent(false);

            PropertiesQueue.EnqueueTask(
                delegate()
                {
                    try
                    {
                        PSMemberInfo mi = obj.Properties[name];
                        if (null != mi)                        
                            res = (T)mi.Value; 
                    }
                    catch (InvalidCastException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // The message only casts when T can hold a string. GetProperties always
                        // uses object.
                        res = (T)(object)ex.Message;
                    }

                    propertyReady.Set();                    
                }
            )
            ;

            // If the task has not finished within 3 seconds, the wait gives up and the result
            // below replaces whatever the task may still write.
            if (!propertyReady.WaitOne(new TimeSpan(0,0,3)))            
            {
                // The hung worker is aborted and a fresh queue is installed. Otherwise every later
                // read would wait behind the stuck getter.
                PropertiesQueue.Abort();
                PropertiesQueue = new PropertiesQueue();

                res = (T)(object)Resources.EvaluationTimeout;
            }
            else
            {
                // The task has set the event and touches it no more.
                propertyReady.Close();
            }

            return res;
        }

        /// <summary>
        /// Convert object to string
        /// </summary>
        /// <returns>String that represents the MonadObject</returns>
        public override string ToString()
        {
            // Prefers the underlying base object. It falls back to formatting the MonadObject
            // itself when there is no internal or base object.
            if (m_MonadObject != null)
            {
                PSObject InternalObject = m_MonadObject.InternalObject;
                if (InternalObject != null && InternalObject.BaseObject != null)
                {
                    return FormatObject(InternalObject.BaseObject);
                }
            }

            return FormatObject(m_MonadObject);
        }

        /// <summary>
        /// Convert any object to string for displaying in PropertyGrid
        /// </summary>
        /// <param name="obj">Object to convert</param>
        /// <returns>String representation of the object</returns>
        private string FormatObject(object obj)
        {
            if (obj != null)
            {
                string result = string.Empty;
                // Collections are shown as "{a, b, c}". Each element goes back through
                // FormatObject, so nested collections nest their braces.
                if (obj is System.Collections.ICollection)
                    result = FormatCollection(obj as System.Collections.ICollection);
                else
                    result = obj.ToString();

                // For example, a 5000-character string keeps only its first 2048 characters.
                if (result.Length > s_strTextSizeLimit) 
                    result = result.Substring(0, s_strTextSizeLimit); //avoid Property Grid Viewer's crashing

                return result;
            }
            // Null is shown as "$null", the shell's own spelling of null.
            return "$null";
        }

        /// <summary>
        /// Create string representation of any collection
        /// </summary>
        /// <param name="coll">Collection to process</param>
        /// <returns>String representation of the collection</returns>
        private string FormatCollection(System.Collections.ICollection coll)
        {
            // The builder stays null until the first element is seen, so an empty collection
            // formats as "".
            System.Text.StringBuilder sb = null;

            foreach (object obj in coll)
            {
                if (sb != null)
                {
                    sb.Append(", ");
                    // The limit is checked after the separator and before the next element. The
                    // text can therefore run one element past 2048 before "..." is added, and
                    // FormatObject then cuts the whole result to 2048 characters.
                    if (sb.Length > s_strTextSizeLimit)
                    {
                        sb.Append("...");
                        break;
                    }

                    sb.Append(FormatObject(obj));
                }
                else
                {        
                    sb = new System.Text.StringBuilder("{");
                    sb.Append(FormatObject(obj));
                }
            }

            if (sb != null)
            {
                sb.Append("}");
    
                return sb.ToString();
            }
            else
                return "";
        }
    }

    /// <summary>
    /// Holds a value read once when the descriptor is created. GetValue wraps that stored value
    /// again on every call and never reads the property a second time.
    /// </summary>
    public class MonadObjectWrapperPropertiesDescriptor : PropertyDescriptor
    {
        private MonadObjectWrapper m_MonadObjectWrapper;
        private string m_PorpertyName;  //we need this, in order to get the value to return everytime GetValue is called.
        private object m_PropertyValue;

        /// <summary>
        /// The base name is the wrapper's text followed by the property name. DisplayName shows
        /// only the property name.
        /// </summary>
        public MonadObjectWrapperPropertiesDescriptor(MonadObjectWrapper monadWrapper, object monadPropValue, string monadPropName) : 
            base(monadWrapper.ToString()+monadPropName, null)
        {
            m_MonadObjectWrapper = monadWrapper;
            m_PropertyValue = monadPropValue;
            m_PorpertyName = monadPropName;
        }

        public override bool CanResetValue(object component)
        {
            return true;
        }

        public override Type ComponentType
        {
            get
            {
                return m_MonadObjectWrapper.GetType();
            }
        }

        public override string DisplayName
        {
            get
            {
                return m_PorpertyName;
            }
        }

        public override string Description
        {
            get
            {
                return m_MonadObjectWrapper.ToString() + "." + m_PorpertyName;
            }
        }

        public override object GetValue(object component)
        {            
            // Collections become a MonadObjectCollection. Every other value, null included, is
            // wrapped again so the grid can expand it another level.
            if (m_PropertyValue is System.Collections.ICollection)
                return new MonadObjectCollection((System.Collections.ICollection)m_PropertyValue);
            else
                return new MonadObjectWrapper(MonadObject.AsMonadObject(m_PropertyValue));

        }

        public override bool IsReadOnly
        {
            get
            {
                return false;
            }
        }

        public override Type PropertyType
        {
            get
            {
                return typeof(MonadObjectWrapper);
            }
        }

        public override void ResetValue(object component)
        {
            return;
        }

        /// <summary>
        /// Sets the value of the property associated with this descriptor and target object.
        /// </summary>
        /// <param name="component"></param>
        /// <param name="value"></param>
        public override void SetValue(object component, object value)
        {
        }

        /// <summary>
        /// Returning false keeps the PropertyGrid from drawing values in bold as changed from their
        /// defaults.
        /// </summary>
        public override bool ShouldSerializeValue(Object component)
        {
            return false;
        }
    }
}
