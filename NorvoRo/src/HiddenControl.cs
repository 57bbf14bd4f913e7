using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;

namespace NorvoRo
{
    /// <summary>
    /// Form control for a field that is not shown (the feature id slot and types without a
    /// control); it shows nothing and writes no edits.
    /// </summary>
    public class HiddenControl : iFormControl
    {
        private FieldDef m_fld;

        public HiddenControl(FeatureForm form, StackLayout parent, FieldDef fld, string val)
        {
            m_fld = fld;
        }

        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            return false;
        }

        public void PresetValue(string val)
        {
        }

        public void SetLockable(string val, bool initiallyLocked)
        {
        }

        public void Cancel()
        {
        }

        public void Close()
        {
            m_fld = null;
        }

        public string GetName()
        {
            return m_fld.name;
        }

        public FieldDef GetFieldDef()
        {
            return m_fld;
        }
    }
}
