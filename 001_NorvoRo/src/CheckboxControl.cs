using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// Form control for a checkbox field, stored as "1" (checked) or "0" like FieldDef's own flags;
    /// any other value shows unchecked and is kept until the box is changed.
    /// </summary>
    public class CheckboxControl : iFormControl
    {
        private FieldDef m_fld;
        private FeatureForm m_form;
        private StackLayout m_row;
        private StackLayout m_cells;
        private CheckBox m_box;
        private string m_val;
        private string m_initialVal;
        private bool m_locked;
        private MR.Gestures.Image m_lockImg;

        public CheckboxControl(FeatureForm form, StackLayout parent, FieldDef fld, string val,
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
                        val = edit.value;
                    }
                }
            }
            m_val = val;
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

            m_cells = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = FeatureForm.valColWidth,
                BackgroundColor = isReadOnly ? FeatureForm.roColor : Colors.White,
                Spacing = FeatureForm.cellSpacing
            };

            m_box = new CheckBox
            {
                IsChecked = (val == "1"),
                IsEnabled = !isReadOnly,
                Color = Colors.Black
            };
            m_box.CheckedChanged += BoxCheckedChanged;
            m_cells.Children.Add(m_box);

            m_row.Children.Add(m_cells);
            parent.Children.Add(m_row);
        }

        private void BoxCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            m_val = e.Value ? "1" : "0";
            m_form.showApply();
        }

        public void PresetValue(string val)
        {
        }

        /// <summary>
        /// Shows val and a lock; while locked, apply remembers the value for the next new feature.
        /// </summary>
        public void SetLockable(string val, bool initiallyLocked)
        {
            m_box.IsChecked = (val == "1");
            m_val = val;
            m_locked = initiallyLocked;
            m_lockImg = new MR.Gestures.Image();
            m_lockImg.Source = m_locked ? "btnLocked.png" : "btnUnlocked.png";
            m_lockImg.Tapped += LockTapped;
            m_cells.Children.Add(m_lockImg);
        }

        private void LockTapped(object sender, MR.Gestures.TapEventArgs e)
        {
            m_locked = !m_locked;
            m_lockImg.Source = m_locked ? "btnLocked.png" : "btnUnlocked.png";
        }

        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = m_locked ? m_val : null;
            if (m_val != m_initialVal || ((isNewFtr || isReEdit) && !string.IsNullOrEmpty(m_val)))
            {
                edits.Add(new FormEdit(m_fld.name, m_val));
                return true;
            }
            return false;
        }

        public void Cancel()
        {
        }

        public void Close()
        {
            m_box.CheckedChanged -= BoxCheckedChanged;
            if (m_lockImg != null)
            {
                m_lockImg.Tapped -= LockTapped;
            }
            m_fld = null;
            m_form = null;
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
