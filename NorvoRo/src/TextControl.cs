using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// Form control for a one-line value (text, number, date and the read-only system fields): the
    /// last pending edit of the field replaces the record value, and a changed value, or any
    /// non-empty value on a new or re-edited feature, is written back.
    /// </summary>
    public class TextControl : ValueControl
    {
        public MR.Gestures.Label m_today;

        private Entry m_entry;

        public TextControl(FeatureForm form, StackLayout parent, FieldDef fld, string val,
            bool isReadOnly, List<FormEdit> edits)
            : base(form, parent, fld, val, edits)
        {
            m_entry = new Entry
            {
                Text = m_initialVal,
                IsReadOnly = isReadOnly,
                TextColor = Colors.Black,
                BackgroundColor = isReadOnly ? FeatureForm.roColor : Colors.White,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            if (fld.type == FieldTypes.NUMBER.ToString())
            {
                m_entry.Keyboard = Keyboard.Numeric;
            }
            m_entry.TextChanged += EntryTextChanged;
            m_cells.Children.Add(m_entry);
        }

        public void EntryTextChanged(Object sender, TextChangedEventArgs ea)
        {
            m_form.showApply();
        }

        /// <summary>
        /// Sets the value as if typed, e.g. by the "today" shortcut.
        /// </summary>
        public void ChangeValue(string val)
        {
            m_entry.Text = val;
        }

        /// <summary>
        /// Adds a cell to the right of the value.
        /// </summary>
        public void AddCell(View cell)
        {
            m_cells.Children.Add(cell);
        }

        public override void PresetValue(string val)
        {
            m_entry.Text = val;
        }

        protected override void showValue(string val)
        {
            m_entry.Text = val;
        }

        /// <summary>
        /// Dates are stored as yyyy-mm-dd hh:mm:ss, as far as given; an invalid date becomes "".
        /// </summary>
        protected override string getValue()
        {
            if (m_fld.type == FieldTypes.DATE.ToString())
            {
                return FieldDef.conformDate(m_entry.Text);
            }
            return m_entry.Text;
        }

        // what was typed counts as the change, not its conformed date
        protected override bool isChanged(string val)
        {
            return m_entry.Text != m_initialVal;
        }

        public override void Close()
        {
            m_entry.TextChanged -= EntryTextChanged;
            m_today = null;
            base.Close();
        }
    }
}
