using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorvoRo
{
    /// <summary>
    /// Form control for a multi-pick field: one checkbox per FieldDef.pickList item. The value is
    /// the checked items joined with commas in list order (pick items never contain commas); a
    /// stored item that is not in the list gets its own checkbox so it is kept.
    /// </summary>
    public class MultiPickControl : iFormControl
    {
        private FieldDef m_fld;
        private FeatureForm m_form;
        private StackLayout m_row;
        private StackLayout m_cells;
        private StackLayout m_list;
        private List<string> m_items;
        private List<CheckBox> m_boxes;
        private string m_initialVal;
        private bool m_locked;
        private MR.Gestures.Image m_lockImg;

        public MultiPickControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, List<FormEdit> edits)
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
                Spacing = FeatureForm.cellSpacing
            };

            m_list = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Colors.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            m_items = new List<string>();
            m_boxes = new List<CheckBox>();
            string[] vals = val.Split(',');
            foreach (string item in fld.pickList)
            {
                addItem(item, Array.IndexOf(vals, item) >= 0);
            }
            foreach (string item in vals)
            {
                if (item.Length > 0 && !m_items.Contains(item))
                {
                    addItem(item, true);
                }
            }
            m_initialVal = getValue();
            m_cells.Children.Add(m_list);

            m_row.Children.Add(m_cells);
            parent.Children.Add(m_row);
        }

        private void addItem(string item, bool isChecked)
        {
            StackLayout line = new StackLayout { Orientation = StackOrientation.Horizontal };
            CheckBox box = new CheckBox { IsChecked = isChecked, Color = Colors.Black };
            box.CheckedChanged += BoxCheckedChanged;
            line.Children.Add(box);
            line.Children.Add(new Label { Text = item, TextColor = Colors.Black, VerticalOptions = LayoutOptions.Center });
            m_list.Children.Add(line);
            m_items.Add(item);
            m_boxes.Add(box);
        }

        private string getValue()
        {
            string v = "";
            for (int i = 0; i < m_items.Count; i++)
            {
                if (m_boxes[i].IsChecked)
                {
                    if (v.Length > 0)
                    {
                        v += ",";
                    }
                    v += m_items[i];
                }
            }
            return v;
        }

        private void BoxCheckedChanged(object sender, CheckedChangedEventArgs e)
        {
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
            string[] vals = val.Split(',');
            for (int i = 0; i < m_items.Count; i++)
            {
                m_boxes[i].IsChecked = Array.IndexOf(vals, m_items[i]) >= 0;
            }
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
            if (v != m_initialVal || ((isNewFtr || isReEdit) && v.Length > 0))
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
            foreach (CheckBox box in m_boxes)
            {
                box.CheckedChanged -= BoxCheckedChanged;
            }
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
