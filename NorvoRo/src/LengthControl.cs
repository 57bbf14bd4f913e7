/*
 * Builds one row under the parent layout with two labels: the field name and a fixed measure text.
 * The measure is computed once, from the entity and the field's units, and never changes
 * afterwards. GetEdits reports it only when the form applies a new feature or a re-edit.
 * AreaControl reuses the protected constructor and passes an area instead of a length.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// Read-only form control for a LENGTH field: the entity's length in the field's units, as
    /// Geom.getLength gives it; written on a new or re-edited feature, whose record is rewritten.
    /// </summary>
    public class LengthControl : iFormControl
    {
        private FieldDef m_fld;
        private StackLayout m_row;
        private string m_val;

        /// <summary>
        /// E is measured once here, so a later change to the geometry does not change the value
        /// shown or written.
        /// </summary>
        public LengthControl(FeatureForm form, StackLayout parent, FieldDef fld, Ent E)
            : this(parent, fld, Geom.getLength(E, fld.units))
        {
        }

        /// <summary>
        /// A read-only row showing the measure val, which apply writes on a new or re-edited
        /// feature.
        /// </summary>
        protected LengthControl(StackLayout parent, FieldDef fld, string val)
        {
            m_fld = fld;
            m_val = val;

            m_row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = FeatureForm.cellSpacing
            };

            Label lbl = new Label
            {
                WidthRequest = 125,
                Text = fld.name,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Colors.Black,
                FontAttributes = FontAttributes.Bold,
                BackgroundColor = Colors.LightGray
            };
            m_row.Children.Add(lbl);

            Label valLbl = new Label
            {
                WidthRequest = FeatureForm.valColWidth,
                Text = m_val,
                TextColor = Colors.Black,
                BackgroundColor = FeatureForm.roColor
            };
            m_row.Children.Add(valLbl);
            parent.Children.Add(m_row);
        }

        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            // An existing feature opened without re-editing writes nothing, so its stored measure
            // stays as it is; the method returns true only when it has added an edit.
            if (isNewFtr || isReEdit)
            {
                edits.Add(new FormEdit(m_fld.name, m_val));
                return true;
            }
            return false;
        }

        /// <summary>
        /// There is no user input to preset, lock or undo, so these three methods do nothing.
        /// </summary>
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
            // After Close, m_fld is null, so GetName and GetFieldDef are only meaningful before
            // it.
            m_fld = null;
            m_row = null;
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
