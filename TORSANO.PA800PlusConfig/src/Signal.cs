/*
 * Models one signal for data binding, holding a type string, a name string and an XML node. Each
 * setter raises PropertyChanged only when the stored value actually changes. Bound views ask the
 * IDataErrorInfo indexer for per-property errors, which dispatches to the static Validate methods.
 * Only the name gets a real check; type and node are logged and accepted.
 */
using TORSANO.PA800PlusResources;
using TORSANO.PA800PlusResources.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

namespace TORSANO.PA800PlusConfig
{
    internal class Signal : INotifyPropertyChanged, IDataErrorInfo
    {
        public Signal()
        {
        }

        public string Type
        {
            get
            {
                return m_typeProperty;
            }
            set
            {
                // The setter compares before assigning, so assigning an equal value raises no
                // event. String comparison is by value, so assigning "a" over an existing "a"
                // stays silent.
                if (m_typeProperty != value)
                {
                    m_typeProperty = value;
                    RaisePropertyChanged("Type");
                }
            }
        }

        public string Name
        {
            get
            {
                return m_nameProperty;
            }
            set
            {
                if (m_nameProperty != value)
                {
                    m_nameProperty = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        public XmlNode Node
        {
            get
            {
                return m_nodeProperty;
            }
            set
            {
                // XmlNode comparison here is by reference, so a different node object with
                // identical XML still counts as a change and raises the event.
                if (m_nodeProperty != value)
                {
                    m_nodeProperty = value;
                    RaisePropertyChanged("Node");
                }
            }
        }

        /// <summary>
        /// An empty string means valid, and any other text is the error message for that property.
        /// Property names not matched here are reported as valid.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                switch (propertyName)
                {
                    case "Type":
                        return ValidateType(this);
                    case "Name":
                        return ValidateName(this);
                    case "Node":
                        return ValidateNode(this);
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// The object-level error is always empty, so errors surface only per property through the
        /// indexer.
        /// </summary>
        public string Error
        {
            get
            {
                return String.Empty;
            }
        }

        private void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, and this check skips raising the event.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private static string ValidateName(Signal signal)
        {
            Logger.LogInfo(DebugLevel.High, "Name=" + signal.Name);
            // A failing name returns the localized message saying only letters, digits or
            // underscore are allowed.
            if (Util.IsValidName(signal.Name))
            {
                return string.Empty;
            }
            else
            {
                return Resources.Signal_ValidateName_Signal_name_can_only_contain_letters__digits_or_underscore;
            }
        }

        /// <summary>
        /// Type and node are logged but any value passes, since both return an empty string.
        /// </summary>
        private static string ValidateType(Signal signal)
        {
            Logger.LogInfo(DebugLevel.High, "Type=" + signal.Type);
            return string.Empty;
        }

        private static string ValidateNode(Signal signal)
        {
            Logger.LogInfo(DebugLevel.High, "Type=" + signal.Node.OuterXml);
            return string.Empty;
        }

        [Conditional("DEBUG")]
        private void VerifyProperty(string propertyName)
        {
            var myType = this.GetType();
            if (myType.GetProperty(propertyName) == null)
            {
                string error = "RaisePropertyChanged was invoked with invalid property name " + propertyName + ": " +
                                string.Format("{0} is not a public property of {1}.", propertyName, myType);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Backing fields start null, so a new Signal reports null for all three properties until
        /// they are set.
        /// </summary>
        private string m_typeProperty;
        private string m_nameProperty;
        private XmlNode m_nodeProperty;
    }
}
