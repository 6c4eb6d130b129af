/*
 * Base for XML-deserialized parameters that decide whether to skip their action for the current
 * WiX bundle launch action. The serialized properties validate their values and pass them to
 * internal properties, whose setters keep only the first accepted value. IsBlocked then checks
 * whether the current action appears in the blocking set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Brimerel.Distribution.Helper
{
    [Serializable]
    public abstract class WixBundleActionParameter
    {
        #region Fields

        /// <summary>
        /// Created empty on first use; holds the actions for which IsBlocked returns true.
        /// </summary>
        private HashSet<LaunchAction> m_WixBlockingBundleActions;
        /// <summary>
        /// Null until set; the getter then reports the enum value for zero.
        /// </summary>
        private LaunchAction? m_WixBundleAction;


        #endregion

        #region Serialization

        // Wix bundle action that blocks the execution of extra packaging.
        // For example, external applications are not required when Wix bundle has been committed for uninstalling.
        [XmlArray(ElementName = "BlockingBundleActions")]
        [XmlArrayItem(ElementName = "BundleAction")]
        public LaunchAction[] XmlBlockingBundleActions
        {
            get { return WixBlockingBundleActions.ToArray(); }
            // A null array gives an empty set. Undefined enum values are dropped silently, and
            // duplicates collapse into one entry.
            set { WixBlockingBundleActions = null == value ? new HashSet<LaunchAction>() : new HashSet<LaunchAction>(value.Where(item => Enum.IsDefined(typeof(LaunchAction), item))); }
        }

        // Wix bundle action currently being executed that is committed to the Burn engine.
        [XmlElement(ElementName = "BundleAction")]
        public LaunchAction XmlWixBundleAction
        {
            get { return WixBundleAction; }
            set
            {
                // Unlike the blocking list, an undefined action here throws instead of being
                // dropped.
                if (!Enum.IsDefined(typeof(LaunchAction), value)) { throw new ArgumentException("value"); }
                WixBundleAction = value;
            }
        }

        #endregion

        #region Serialization Internal

        [XmlIgnore]
        internal HashSet<LaunchAction> WixBlockingBundleActions
        {
            get { return m_WixBlockingBundleActions ?? (m_WixBlockingBundleActions = new HashSet<LaunchAction>()); }
            private set
            {
                Logger.Log(LogLevel.Info, "Setting blocking WiX bundle actions");

                // Replaced only while the current set is null or empty, so the first non-empty
                // list wins and later ones are ignored.
                if (null == m_WixBlockingBundleActions || !m_WixBlockingBundleActions.Any())
                {
                    m_WixBlockingBundleActions = value;
                }

                Logger.Log(LogLevel.Info, "Blocking WiX bundle actions: {0}", string.Join(", ", m_WixBlockingBundleActions));
            }
        }

        [XmlIgnore]
        internal LaunchAction WixBundleAction
        {
            get { return m_WixBundleAction.GetValueOrDefault(); }
            private set
            {
                Logger.Log(LogLevel.Info, "Setting WiX bundle action: {0}", value);

                // Only the first value is stored; later assignments are logged and ignored.
                if (!m_WixBundleAction.HasValue)
                {
                    m_WixBundleAction = value;
                }

                Logger.Log(LogLevel.Info, "WiX bundle action: {0}", m_WixBundleAction);
            }
        }

        #endregion

        #region Methods

        internal bool IsBlocked()
        {
            Logger.Log(LogLevel.Info, "{0}: Looking up blocking WiX bundle actions: {1}", WixBundleAction, string.Join(", ", WixBlockingBundleActions));
            // With no bundle action in the XML, the default value is compared, so a list
            // containing that value still blocks.
            return WixBlockingBundleActions.Any(item => item == WixBundleAction);
        }

        #endregion
    }
}
