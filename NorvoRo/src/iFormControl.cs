/*
 * Contract for form field controls. In the controls shown here, GetEdits appends any changes to
 * the list, returns true when it did, and outputs a locked value.
 */
using CommunityToolkit.Maui;
using System;
using System.Collections.Generic;

namespace NorvoRo
{
    public interface iFormControl
    {
        void PresetValue(string val);
        void SetLockable(string val, bool initiallyLocked);
        FieldDef GetFieldDef();
        string GetName();
        void Cancel();
        void Close();
        bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out String lockedValue);
    }
}
