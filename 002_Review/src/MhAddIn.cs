/*
 * Implements the add-in interface by passing initialization, teardown, display name and enabled
 * state through to one private AddIn instance, while Execute does no work of its own.
 */
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils2;

namespace Review
{
    public class MhAddIn: IAddIn
    {
        /// <summary>
        /// Created with this object, so every call below reaches the same wrapped instance.
        /// </summary>
        readonly AddIn _addIn = new AddIn(); 
            
        #region IAddin Members
        /// <summary>
        /// Initialing Add-in, no special args
        /// </summary>
        public void Initialize(object state)
        {
            _addIn.Initialize(state);
        }

        /// <summary>
        /// Un-Init Add-in, no spec. Args again
        /// </summary>
        public void Uninitialize(object state)
        {
            _addIn.Uninitialize(state);
        }

        /// <summary>
        /// Ignores all parameters and returns null without calling the wrapped instance.
        /// </summary>
        public object Execute(params object[] parameters) 
        {
            return null;
        }

        public string DisplayName
        {
            get { return _addIn.DisplayName; }
        }
            
        public bool Enabled
        {
            get { return _addIn.Enabled; }
        }

        #endregion
    }
}
