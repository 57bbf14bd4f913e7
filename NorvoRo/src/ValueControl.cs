using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// What the editable form controls share: the row with the field's name and a value column of
    /// cells, the field's last pending edit as the value shown, the lock, and what apply writes: a
    /// changed value, or any non-empty value on a new or re-edited feature.
    /// </summary>
    public abstract class ValueControl : iFormControl
    {
        protected FieldDef m_fld;
        protected FeatureForm m_form;
        protected StackLayout m_row;
        protected StackLayout m_cells;
        protected string m_initialVal;
        private bool m_locked;
        private MR.Gestures.Image m_lockImg;

        protected ValueControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, List<FormEdit> edits)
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

            // The value column holds the value and any cells added later (today, lock).
            m_cells = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                WidthRequest = FeatureForm.valColWidth,
                Spacing = FeatureForm.cellSpacing
            };
            m_row.Children.Add(m_cells);
            parent.Children.Add(m_row);
        }

        /// <summary>
        /// The value apply writes.
        /// </summary>
        protected abstract string getValue();

        protected abstract void showValue(string val);

        protected virtual bool isChanged(string val)
        {
            return val != m_initialVal;
        }

        public virtual void PresetValue(string val)
        {
        }

        /// <summary>
        /// Shows val and a lock; while locked, apply remembers the value for the next new feature.
        /// </summary>
        public void SetLockable(string val, bool initiallyLocked)
        {
            showValue(val);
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
            string v = getValue();
            lockedValue = m_locked ? v : null;

            // On a new feature or a re-edit the whole record is written again, so a non-empty
            // value is written even if unchanged.
            if (isChanged(v) || ((isNewFtr || isReEdit) && !string.IsNullOrEmpty(v)))
            {
                edits.Add(new FormEdit(m_fld.name, v));
                return true;
            }
            return false;
        }

        public void Cancel()
        {
        }

        public virtual void Close()
        {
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
