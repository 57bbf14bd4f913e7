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
    public class TextControl : iFormControl
    {
        public MR.Gestures.Label m_today;

        private FieldDef m_fld;
        private FeatureForm m_form;
        private StackLayout m_row;
        private StackLayout m_cells;
        private Entry m_entry;
        private string m_initialVal;
        private bool m_locked;
        private MR.Gestures.Image m_lockImg;

        public TextControl(FeatureForm form, StackLayout parent, FieldDef fld, string val,
            bool isReadOnly, List<FormEdit> edits)
        {
            m_fld = fld;
            m_form = form;

            if (edits != null)
            {
                foreach (FormEdit edit in edits)
                {
                    if (String.Compare(fld.name, edit.fieldName, true) == 0)
                    {
                        // Edits are in journal order, so the last one is the current value.
                        val = edit.value;
                    }
                }
            }
            m_initialVal = val;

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

            // The value column holds the entry and any cells added later (today, lock).
            m_cells = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = FeatureForm.valColWidth,
                Spacing = FeatureForm.cellSpacing
            };

            m_entry = new Entry
            {
                Text = val,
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

            m_row.Children.Add(m_cells);
            parent.Children.Add(m_row);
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

        public void PresetValue(string val)
        {
            m_entry.Text = val;
        }

        /// <summary>
        /// Shows val and a lock; while locked, apply remembers the value for the next new feature.
        /// </summary>
        public void SetLockable(string val, bool initiallyLocked)
        {
            m_entry.Text = val;
            m_locked = initiallyLocked;
            m_lockImg = new MR.Gestures.Image();
            m_lockImg.Source = m_locked ? "btnLocked.png" : "btnUnlocked.png";
            m_lockImg.Tapped += LockTapped;
            AddCell(m_lockImg);
        }

        private void LockTapped(object sender, MR.Gestures.TapEventArgs e)
        {
            m_locked = !m_locked;
            m_lockImg.Source = m_locked ? "btnLocked.png" : "btnUnlocked.png";
        }

        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            string v = m_entry.Text;
            // Dates are stored as yyyy-mm-dd hh:mm:ss, as far as given; an invalid date becomes "".
            if (m_fld.type == FieldTypes.DATE.ToString())
            {
                v = FieldDef.conformDate(v);
            }
            lockedValue = m_locked ? v : null;

            // On a new feature or a re-edit the whole record is written again, so a non-empty
            // value is written even if unchanged.
            if (m_entry.Text != m_initialVal || ((isNewFtr || isReEdit) && !string.IsNullOrEmpty(v)))
            {
                edits.Add(new FormEdit(m_fld.name, v));
                return true;
            }
            return false;
        }

        public void Cancel()
        {
        }

        public void Close()
        {
            m_entry.TextChanged -= EntryTextChanged;
            if (m_lockImg != null)
            {
                m_lockImg.Tapped -= LockTapped;
            }
            m_fld = null;
            m_form = null;
            m_row = null;
            m_today = null;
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
