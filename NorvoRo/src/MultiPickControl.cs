/*
 * Builds a vertical list of checkbox rows, one for each pick-list item and one for each stored
 * item missing from the list, and turns the checked rows back into a comma-joined value. The item
 * texts and their checkboxes sit in two lists kept in the same order, so getValue and showValue
 * walk them by index. Each checkbox change calls the form's showApply, and Close detaches those
 * handlers before the base class closes.
 */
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
    public class MultiPickControl : ValueControl
    {
        private StackLayout m_list;
        /// <summary>
        /// Index i here belongs to the checkbox at index i in m_boxes; addItem is the only method
        /// that adds to either list, so the two stay the same length.
        /// </summary>
        private List<string> m_items;
        private List<CheckBox> m_boxes;

        public MultiPickControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, List<FormEdit> edits)
            : base(form, parent, fld, val, edits)
        {
            m_list = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Colors.White,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };
            m_items = new List<string>();
            m_boxes = new List<CheckBox>();
            // An empty stored value splits to one empty string, which the Length check below keeps
            // from becoming a checkbox.
            string[] vals = m_initialVal.Split(',');
            foreach (string item in fld.pickList)
            {
                addItem(item, Array.IndexOf(vals, item) >= 0);
            }
            // Stored items outside the pick list are added after the list items, already checked;
            // a repeated stored item gets only one box because m_items then contains it.
            foreach (string item in vals)
            {
                if (item.Length > 0 && !m_items.Contains(item))
                {
                    addItem(item, true);
                }
            }
            // With list A,B,C and stored "C,A,X", the boxes are A,B,C,X with A, C and X checked,
            // so m_initialVal becomes "A,C,X" and matches what getValue returns until a box
            // changes.
            m_initialVal = getValue();
            m_cells.Children.Add(m_list);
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

        /// <summary>
        /// With no box checked, the result is the empty string.
        /// </summary>
        protected override string getValue()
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

        /// <summary>
        /// Only existing boxes are set, so a name with no box is dropped from the display; any box
        /// whose state changes raises CheckedChanged and so calls showApply.
        /// </summary>
        protected override void showValue(string val)
        {
            string[] vals = val.Split(',');
            for (int i = 0; i < m_items.Count; i++)
            {
                m_boxes[i].IsChecked = Array.IndexOf(vals, m_items[i]) >= 0;
            }
        }

        public override void Close()
        {
            foreach (CheckBox box in m_boxes)
            {
                box.CheckedChanged -= BoxCheckedChanged;
            }
            base.Close();
        }
    }
}
