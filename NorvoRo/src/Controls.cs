/*
 * Two form field controls that implement iFormControl. TableControl reads table rows stored as a
 * JSON array of string arrays, which may carry a leading "{+}" marker, from the feature value and
 * any matching pending edits. It shows a two-line preview, a full-screen log sheet and an entry
 * form that appends rows; its GetEdits writes back only the appended rows. LogControl shows the
 * existing log with change-log sections removed, plus an editor for one new note that GetEdits
 * saves behind a header line. After Close clears the field reference, GetName, GetFieldDef and
 * GetEdits can no longer be used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using Plugin.Connectivity;
using Newtonsoft.Json;

namespace NorvoRo
{
    /// <summary>
    /// Field control that shows a table column layout taken from m_fld.tableFields. Rows arrive
    /// from the feature value or from pending edits, and new rows are added through a full-screen
    /// entry form.
    /// </summary>
    public class TableControl : iFormControl
    {
        private FieldDef m_fld;
        private bool m_readOnly;
        private FeatureForm m_form;
        private StackLayout m_parent;
        private bool m_isReEdit;
        private StackLayout m_row;
        private ArrayList m_staticRows;     // a list of string[]
        /// <summary>
        /// Only these rows are written back by GetEdits; m_staticRows are shown but never emitted
        /// again.
        /// </summary>
        private ArrayList m_newRows;        // a list of string[]
        /// <summary>
        /// One Entry per table field, at the field's index, with null where the field name is
        /// empty. The array is rebuilt each time the entry form opens, and AddRowBtn_Clicked reads
        /// it by the same index.
        /// </summary>
        private Entry[] m_entries;
        /// <summary>
        /// Set once a row is added in this session, so GetEdits emits rows even when the feature is
        /// neither new nor being re-edited.
        /// </summary>
        private bool m_hasNewEntries;
        private Label m_preview1;
        private Label m_preview2;

        /// <summary>
        /// Builds the row (name label, preview labels and view button), adds it to parent, and
        /// sorts incoming rows into static and new lists before the first preview is drawn.
        /// </summary>
        public TableControl(
            FeatureForm form, StackLayout parent, FieldDef fld, string val, 
            bool isReadOnly, List<FormEdit> edits, bool isReEdit)
        {
            m_fld = fld;
            m_form = form;
            m_readOnly = isReadOnly;
            m_parent = parent;
            m_isReEdit = isReEdit;
            m_hasNewEntries = false;

            m_row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = FeatureForm.cellSpacing
            };

            // Compile a list of the static rows that came with the feature.
            m_staticRows = parseLogSheetData(val);

            // Turn potential new rows in the form edit into an array of rows.
            m_newRows = new ArrayList();
            if (edits != null)
            {
                foreach (FormEdit edit in edits)
                {
                    // Edits match this field by a case-insensitive name comparison.
                    if (String.Compare(fld.name, edit.fieldName, true) == 0)
                    {
                        ArrayList rows = parseLogSheetData(edit.value);

                        // If the user is re-editing the log sheet, the edited rows are kept as new rows.
                        if (isReEdit)
                        {
                            m_newRows.AddRange(rows);
                        }
                        else
                        {
                            // Outside a re-edit, pending rows count as existing content, so
                            // GetEdits will not write them out a second time.
                            m_staticRows.AddRange(rows);
                        }
                    }
                }
            }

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

            StackLayout subRow = new StackLayout
            {
                WidthRequest = FeatureForm.valColWidth,
                BackgroundColor = Colors.White,
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.End
            };

            m_preview1 = new Label {LineBreakMode=LineBreakMode.NoWrap };
            subRow.Children.Add(m_preview1);

            m_preview2 = new Label { LineBreakMode = LineBreakMode.NoWrap };
            subRow.Children.Add(m_preview2);

            Button viewLogSheetBtn = new Button
            {
                Text = "View Log Sheet" };
            viewLogSheetBtn.Clicked += ViewLogSheetClick;
            subRow.Children.Add(viewLogSheetBtn);
            m_row.Children.Add(subRow);
            parent.Children.Add(m_row);

            // Must run after both preview labels exist, because showPreview sets their Text.
            showPreview();
        }

        /// <summary>
        /// Draws the header and the most recent row in two single-line labels. Every column gets
        /// width 8, and formatRow pads each cell to 10 characters, so fields "pH" and "Note" give
        /// "pH        Note      ". The last new row is preferred over the last static row; with no
        /// rows the second label is empty.
        /// </summary>
        private void showPreview()
        {
            int[] widths = new int[m_fld.tableFields.Length];
            for (int i = 0; i < widths.Length; i++)
            {
                widths[i] = 8;
            }

            string label = formatRow(m_fld.tableFields, widths);

            string val = "";
            if (m_newRows.Count > 0)
            {
                val = formatRow((string[])m_newRows[m_newRows.Count - 1], widths);
            }
            else if (m_staticRows.Count > 0)
            {
                val = formatRow((string[])m_staticRows[m_staticRows.Count - 1], widths);
            }
            // Line breaks are stripped so a multi-line cell still fits the NoWrap preview line.
            val = val.Replace("\n", "");
            val = val.Replace("\r", "");

            m_preview1.Text = label;
            m_preview2.Text = val;
        }

        /// <summary>
        /// Opens a full-screen view of every row in monospace text, which keeps the padded columns
        /// lined up. Static rows come before new rows, and an add button appears unless the form is
        /// read-only.
        /// </summary>
        private void ViewLogSheetClick(object? sender, EventArgs e)
        {
            StackLayout layout = new StackLayout()
            {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 5,
                    Padding = 10,
                    BackgroundColor = Color.FromArgb("BFA68F")
            };

            // Calculate the column widths.
            string fontFamily = "monospace";

            // Each column's width is the longest of its header and its cells, clamped to 4..30.
            // Example: "pH" with cells "7.2" and "6.85" gives 4, while a 45-character comment cell
            // gives 30. A column whose header is empty keeps width 0 and is left out by formatRow.
            int[] widths = new int[m_fld.tableFields.Length];
            for (int i = 0; i < m_fld.tableFields.Length; i++)
            {
                int w = m_fld.tableFields[i].Length;
                if (w > 0)
                {
                    if (w > widths[i])
                    {
                        widths[i] = w;
                    }
                    foreach (string[] row in m_staticRows)
                    {
                        // Rows with fewer cells than there are headers are skipped for the missing
                        // columns.
                        if (i < row.Length)
                        {
                            w = row[i].Length;
                            if (w > widths[i])
                            {
                                widths[i] = w;
                            }
                        }
                    }
                    foreach (string[] row in m_newRows)
                    {
                        if (i < row.Length)
                        {
                            w = row[i].Length;
                            if (w > widths[i])
                            {
                                widths[i] = w;
                            }
                        }
                    }
                    if (widths[i] < 4)
                    {
                        widths[i] = 4;
                    }
                    if (widths[i] > 30)
                    {
                        widths[i] = 30;
                    }
                }
            }

            Label lbl = new Label();
            lbl.FontFamily = fontFamily;
            lbl.FontSize = 12;
            lbl.Text = formatRow(m_fld.tableFields, widths);
            layout.Children.Add(lbl);

            ScrollView scrollView = new ScrollView()
            {
                Orientation = ScrollOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            layout.Children.Add(scrollView);

            StackLayout subLayout = new StackLayout()
            {
                Orientation = StackOrientation.Vertical
            };
            scrollView.Content = subLayout;

            lbl = new Label();
            lbl.FontFamily = fontFamily;
            lbl.FontSize = 12;
            // All rows go into one label, each ending in CRLF, rather than one label per row.
            string allRows = "";
            foreach (string[] row in m_staticRows)
            {
                allRows += formatRow(row, widths) + "\r\n";
            }
            foreach (string[] row in m_newRows)
            {
                allRows += formatRow(row, widths) + "\r\n";
            }
            lbl.Text = allRows;
            subLayout.Children.Add(lbl);

            if (!m_readOnly)
            {
                Button addBtn = new Button { Text = "Add New Entry" };
                addBtn.Clicked += AddBtn_Clicked;
                subLayout.Children.Add(addBtn);
            }

            // The trailing true is passed here but not for the entry form opened by
            // AddBtn_Clicked.
            m_form.m_mainPage.ShowFullScreenForm("Log Sheet", null, layout, FormNames.None, true);
        }

        /// <summary>
        /// Builds one text line by padding each cell to its width plus 2 and then cutting it to
        /// exactly that length. Width 4: "6.85" becomes "6.85  " and "abcdefgh" becomes "abcdef".
        /// Null cells print as blanks, and columns with width 0 are skipped. widths must have at
        /// least as many entries as vals.
        /// </summary>
        private string formatRow(string[] vals, int[] widths)
        {
            string line = "";
            for (int i = 0; i < vals.Length; i++)
            {
                if(widths[i] != 0)
                {
                    string val;
                    if (i < vals.Length)
                    {
                        val = vals[i];
                    }
                    else
                    {
                        val = "";
                    }
                    if (val == null)
                    {
                        val = "";
                    }
                    val = val.PadRight(widths[i] + 2);
                    if (val.Length > widths[i] + 2)
                    {
                        val = val.Substring(0, widths[i] + 2);
                    }
                    line += val;
                }
            }
            return line;
        }

        /// <summary>
        /// Builds the new-entry form: a label and an Entry for each non-empty field name, and a
        /// button that saves the row through AddRowBtn_Clicked.
        /// </summary>
        private void AddBtn_Clicked(object? sender, EventArgs e)
        {
            StackLayout layout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 5,
                Padding = 10,
                BackgroundColor = Color.FromArgb("BFA68F")
            };

            m_entries = new Entry[m_fld.tableFields.Length];

            for (int i = 0; i < m_fld.tableFields.Length; i++)
            {
                if (m_fld.tableFields[i].Length != 0)
                {
                    Label lbl = new Label();
                    lbl.Text = m_fld.tableFields[i];
                    layout.Children.Add(lbl);

                    Entry entry = new Entry()
                    {
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Margin = new Thickness(0, 0, 0, 10),
                        BackgroundColor = Colors.White,
                        TextColor = Colors.Black
                    };
                    // Pressing return in a field moves focus to the next field through
                    // LogSheetFieldCompleted.
                    entry.Completed += LogSheetFieldCompleted;

                    m_entries[i] = entry;
                    layout.Children.Add(entry);
                }
            }

            Button addBtn = new Button { Text = "Add Entry" };
            addBtn.Clicked += AddRowBtn_Clicked;
            layout.Children.Add(addBtn);

            m_form.m_mainPage.ShowFullScreenForm("Log Sheet Entry", null, layout, FormNames.None);
        }

        private void LogSheetFieldCompleted(object? sender, EventArgs? e)
        {
            // When a field is completed, switch focus to the next field.

            // Find the current field.
            for (int i = 0; i < m_entries.Length; i++)
            {
                // Matches the sender by reference. From there it searches forward past null slots;
                // the last Entry has no successor, so focus stays put.
                if (m_entries[i] == sender)
                {
                    for (int j = i+1; j < m_entries.Length; j++)
                    {
                        if (m_entries[j] != null)
                        {
                            m_entries[j].Focus();
                            return;
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Saves the entry form as a row with one cell per table field, using "" for fields without
        /// an Entry or with null text. It then shows Apply, marks the session as changed, closes
        /// the entry form and refreshes the preview.
        /// </summary>
        private void AddRowBtn_Clicked(object? sender, EventArgs e)
        {
            string[] cols = new string[m_fld.tableFields.Length];
            for (int i = 0; i < m_fld.tableFields.Length; i++)
            {
                if (m_entries[i] != null)
                {
                    cols[i] = m_entries[i].Text ?? "";
                }
                else
                {
                    cols[i] = "";
                }
            }
            m_newRows.Add(cols);
            m_form.showApply();
            m_hasNewEntries = true;
            m_form.m_mainPage.CloseMenuForm();
            showPreview();
        }

        /// <summary>
        /// Turns stored text into a list of string[] rows. A leading "{+}" marker, the one GetEdits
        /// writes, is stripped first. Empty text, or text that does not start with '[', counts as
        /// no rows. Example: "{+}[[\"a\",\"b\"]]" gives one row {"a","b"}, while "abc" gives none.
        /// </summary>
        public ArrayList parseLogSheetData(string def)
        {
            string definition = def;
            if (definition.StartsWith("{+}"))
            {
                definition = definition.Substring(3);
            }

            if (definition == "")
            {
                definition = "[]";
            }

            if (definition.Length > 0 && definition[0] != '[')
            {
                definition = "[]";
            }

            // deserialize the JSON rows
            JsonSerializerSettings settings = new JsonSerializerSettings();
            settings.MissingMemberHandling = MissingMemberHandling.Ignore;
            // Newtonsoft throws here if text starting with '[' is not valid JSON for string[][].
            string[][] rows = (string[][])JsonConvert.DeserializeObject(definition, typeof(string[][]), settings);
            ArrayList list = new ArrayList();

            foreach (string[] row in rows)
            {
                list.Add(row);
            }
            return list;
        }

        public void Cancel()
        {
        }

        /// <summary>
        /// Drops the references; the control must not be used afterwards.
        /// </summary>
        public void Close()
        {
            m_fld = null;
            m_form = null;
            m_parent = null;
            m_row = null;
        }

        /// <summary>
        /// Writes the new rows as one edit, "{+}" followed by a JSON array of quoted cell arrays.
        /// Example: rows {"a","b"} and {"c"} give {+}[["a","b"],["c"]]. It returns true only when
        /// an edit was added; lockedValue is always null.
        /// </summary>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            string val = "";
            if (m_hasNewEntries || (isNewFtr && m_newRows.Count > 0) || (isReEdit && m_newRows.Count > 0))
            {
                foreach (string[] row in m_newRows)
                {
                    if (val.Length > 0)
                    {
                        val += ",";
                    }
                    val += "[";
                    for (int i = 0; i < row.Length; i++)
                    {
                        if (i > 0)
                        {
                            val += ",";
                        }
                        val += "\"" + Tools.cleanForJson(row[i]) + "\"";
                    }
                    val += "]";
                }
                val = "{+}[" + val + "]";
                edits.Add(new FormEdit(m_fld.name, val));
                return true;
            }

            return false;
        }

        public FieldDef GetFieldDef()
        {
            return m_fld;
        }

        public string GetName()
        {
            return m_fld.name;
        }

        public void PresetValue(string val)
        {
        }

        public void SetLockable(string val, bool initiallyLocked)
        {
        }
    }


    /// <summary>
    /// Field control for a free-text log. Existing text is shown read-only, and one new note is
    /// typed below it and saved with a header line.
    /// </summary>
    public class LogControl : iFormControl
    {
        private FieldDef m_fld;
        /// <summary>
        /// Editor text at construction; GetEdits compares against it to detect a change.
        /// </summary>
        private string? m_initialVal;
        private Editor? m_editor;
        private bool m_readOnly;
        private FeatureForm m_form;
        private StackLayout m_row;
        private StackLayout m_parent;
        private bool m_lockable;
        private bool m_locked;

        private Image? m_lockImg;
        /// <summary>
        /// First line of the saved note. It is kept from a re-edited edit, otherwise built from the
        /// current time and user.
        /// </summary>
        private string? m_newNoteHeader;
        private bool m_isReEdit;

        /// <summary>
        /// Unhooks TextChanged before dropping the editor, so later text changes no longer call
        /// showApply on the nulled form.
        /// </summary>
        public void Close()
        {
            m_fld = null;
            m_form = null;
            m_parent = null;
            m_row = null;
            if (m_editor != null)
            {
                m_editor.TextChanged -= EditorTextChanged;
            }
            m_editor = null;
        }

        /// <summary>
        /// Sets up the read-only log view and, when editable, the note editor. During a re-edit the
        /// pending note is split back into its header and text so the editor can show it again.
        /// Otherwise pending notes are appended to the displayed log, and the editor starts empty.
        /// </summary>
        public LogControl(FeatureForm form, StackLayout parent, FieldDef fld, string val, 
            bool isReadOnly, List<FormEdit> edits, bool isReEdit)
        {
            m_fld = fld;
            m_form = form;
            m_readOnly = isReadOnly;
            m_parent = parent;
            m_isReEdit = isReEdit;

            string tempLogVal = "";

            if (edits != null)
            {
                foreach (FormEdit edit in edits)
                {
                    if (String.Compare(fld.name, edit.fieldName, true) == 0)
                    {
                        if (isReEdit)
                        {
                            // If the user is re-editing the log, only add to the log (using properties unique to the log) if this isn't a new feature.
                            // If it is a new feature, just make the edit edit the contents of the log, starting with the new log value
                            // that the app store in the property.
                            tempLogVal = edit.value;
                            if (tempLogVal.StartsWith("{+}"))
                            {
                                tempLogVal = tempLogVal.Substring(3);
                            }
                            // When a line break follows at least one character, the first line
                            // becomes the header. Example: "{+}H\r\nnote" gives header "H" and
                            // remainder "\nnote", which the Trim below reduces to "note".
                            int i = tempLogVal.IndexOfAny("\r\n".ToCharArray());
                            if (i > 0 && tempLogVal.IndexOf('/', 0, i) < i && tempLogVal.IndexOf('@', 0, i) < i)
                            {
                                m_newNoteHeader = tempLogVal.Substring(0, i);
                                tempLogVal = tempLogVal.Substring(i + 1);
                            }
                            tempLogVal = tempLogVal.Trim("\r\n ".ToCharArray());
                        }
                        else
                        {
                            tempLogVal = "";
                            string newVal = edit.value;
                            if(newVal.StartsWith("{+}"))
                            {
                                newVal = newVal.Substring(3);
                            }
                            // Each matching pending note is appended after a blank line, so it
                            // shows in the read-only view.
                            val = val + "\r\n\r\n" + newVal;
                        }
                    }
                }
            }
          
            m_initialVal = tempLogVal;

            if(m_newNoteHeader == null)
            {
                // Default header: local time in yyyy-MM-dd HH:mm:ss format, a space, and the user
                // from device settings.
                m_newNoteHeader = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + form.m_mainPage.m_deviceSettings.user;
            }

            m_row = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = FeatureForm.cellSpacing
            };

            Label lbl = new Label {
                    WidthRequest = 125, 
                    Text = fld.name, 
                    HorizontalTextAlignment = TextAlignment.Center, 
                    TextColor = Colors.Black, 
                    FontAttributes = FontAttributes.Bold, 
                    BackgroundColor = Colors.LightGray
            };
            m_row.Children.Add(lbl);


            StackLayout layout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0),
                Spacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
            };


            ScrollView scroll = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                Padding = new Thickness(0),
                VerticalOptions = LayoutOptions.FillAndExpand,

            };

            string readOnlyView = filterOutChangeLog(val);
            Editor liveView = new Editor {
                BackgroundColor = Colors.White, 
                TextColor = Colors.DarkGray, 
                Text = readOnlyView, 
                IsReadOnly = true,
                WidthRequest = FeatureForm.valColWidth
            };


            // The view is sized by line count plus 4, clamped to 3..10 rows; a 2-line log gives 6
            // rows, and 20 lines give 10. With font size 12, 6 rows make a height of 12*6*1.25 =
            // 90.
            int r = readOnlyView.Split('\n').Length + 4;
            if (r < 3)
            {
                r = 3;
            }
            if (r > 10)
            {
                r = 10;
            }
            // A reported font size of 0 would give zero height, so 12 is used instead.
            if (liveView.FontSize == 0)
            {
                liveView.FontSize = 12;
            }
            scroll.HeightRequest = liveView.FontSize * r * 1.25;
            scroll.Content = liveView;
            layout.Children.Add(scroll);

            // Read-only forms get no editor, which leaves m_editor null and makes GetEdits return
            // false.
            if (!isReadOnly)
            {
                Editor editor = new Editor
                {
                    BackgroundColor = Colors.White,
                    TextColor = Colors.Black,
                    Placeholder = "Add new note",
                    AutoSize = EditorAutoSizeOption.TextChanges,
                    WidthRequest = FeatureForm.valColWidth,
                    Text = tempLogVal
                };

                editor.TextChanged += EditorTextChanged;
                m_editor = editor;
                layout.Children.Add(editor);
            }

            m_row.Children.Add(layout);
            parent.Children.Add(m_row);
        }


        /// <summary>
        /// Removes change-log blocks from the displayed text. A line starting with "--" begins a
        /// block that runs until the next line starting with "20". Example:
        /// ["note","20a","--","chg","20b","more"] becomes ["note","20b","more"]; the "20a" line
        /// directly before "--" is removed with its block. The text is rebuilt only when something
        /// was removed, and then every line ends with "\n".
        /// </summary>
        private string filterOutChangeLog(string v)
        {
            ArrayList lines = new ArrayList(v.Split('\n'));
            bool prevLineWasEntryDate = false;
            bool isInChangeLog = false;
            bool removedChangeLog = false;

            for (int i = 0; i < lines.Count; i++)
            {
                string line = (string)lines[i];
                if (line.IndexOf("--") == 0)
                {
                    // Line starts with a dash, which signifies the start of the change log.
                    isInChangeLog = true;
                    if (prevLineWasEntryDate)
                    {
                        lines.RemoveAt(i - 1);
                        // After removing the earlier line, i points at the "--" line again, and
                        // the branch below removes that line too.
                        i--; // Move back to the entry date and remove it also.
                    }
                    prevLineWasEntryDate = false;
                }
                if (line.IndexOf("20") == 0)
                {
                    prevLineWasEntryDate = true;
                    isInChangeLog = false;
                }
                else if (isInChangeLog)
                {
                    lines.RemoveAt(i);
                    i--;
                    removedChangeLog = true;
                }
            }

            if (removedChangeLog)
            {
                v = "";
                foreach (string line in lines)
                {
                    v = v + line + "\n";
                }
            }
            return v;
        }

        /// <summary>
        /// Any typing in the note editor makes the form show its Apply control.
        /// </summary>
        public void EditorTextChanged(Object sender, TextChangedEventArgs? ea)
        {
            m_form.showApply();
        }

        public void SetLockable(string val, bool initiallyLocked)
        {
            // It doesn't matter. Locks are only applicable to text fields.
        }

        /// <summary>
        /// Emits the note as "{+}" + header + CRLF + trimmed text when it changed, or when it is
        /// non-empty on a new feature or re-edit. Example: header "H" and text "  leak\r\n" give
        /// "{+}H\r\nleak", which the constructor splits back into "H" and "leak" on re-edit.
        /// </summary>
        public bool GetEdits(List<FormEdit> edits, bool isReEdit, bool isNewFtr, out string lockedValue)
        {
            lockedValue = null;
            if(m_editor == null)
            {
                return false;
            }

            if (m_initialVal != m_editor.Text || (isNewFtr && m_editor.Text.Length > 0) || (isReEdit && m_editor.Text.Length > 0))
            {
                string v = m_editor.Text.Trim("\r\n ".ToCharArray());
                v = "{+}" + m_newNoteHeader + "\r\n" + v;
                edits.Add(new FormEdit(m_fld.name, v));
                return true;
            }
            return false;
        }
        public void Cancel()
        {
        }

        public string GetName()
        {
            return m_fld.name;
        }
        public FieldDef GetFieldDef()
        {
            return m_fld;
        }

        public void PresetValue(string val)
        {
        }
    }
}
