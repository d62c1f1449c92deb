/*
 * Base for settings objects that track unsaved changes and pass them up a tree of child settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using cytaRia;

namespace cymeRo.Recorder.Settings
{
    public class SettingsBase
    {
        private bool isModified;

        [System.Xml.Serialization.XmlIgnore]
        public bool IsModified
        {
            get { return isModified; }
            private set { isModified = value; }
        }

        /// <summary>
        /// Clears the flag depth-first through all ChildSettings without raising any event.
        /// </summary>
        public void MarkAsNonModified()
        {
            IsModified = false;
            foreach (SettingsBase childSetting in ChildSettings)
            {
                childSetting.MarkAsNonModified();
            }
        }

        protected virtual IEnumerable<SettingsBase> ChildSettings
        {
            get
            {
                yield break;
            }
        }

        public event EventHandler Modified;

        protected virtual void OnModified()
        {
            OnModified(false);
        }

        /// <summary>
        /// A change made on this object re-hooks every current child, removing the handler first so
        /// repeated calls never attach it twice. A change reported by a child skips that step; it
        /// only sets the flag and raises Modified, so the change keeps bubbling to any parent that
        /// has hooked this object.
        /// </summary>
        private void OnModified(bool isChildEvent)
        {
            IsModified = true;
            if (!isChildEvent)
            {
                foreach (SettingsBase childSetting in ChildSettings)
                {
                    childSetting.Modified -= child_Modified;
                    childSetting.Modified += child_Modified;
                }
            }
            DelegateHelper.RaiseEvent(this, Modified);
        }

        void child_Modified(object sender, EventArgs e)
        {
            OnModified(true);
        }
    }
}
