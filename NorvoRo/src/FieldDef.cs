using System;
using System.Collections;
using System.Collections.Generic;

namespace NorvoRo
{
    /// <summary>
    /// Defines a field for a data record, table, Point, Sketch, or TaskItem
    /// </summary>
    public class FieldDef
    {
        public ArrayList sortIndex;

        public string name;
        public string type;
        public int displayLen;
        public int decimalPlaces;
        public string[] pickList;
        public string[] tableFields;
        /// <summary>
        /// Position used for display sorting by FieldDisplaySorter; it defaults to the physical
        /// index when the definition gives none.
        /// </summary>
        public int displayOrder;
        /// <summary>
        /// Index the field was created with; cleanVal treats index 0 specially, and clone passes
        /// this value through unchanged.
        /// </summary>
        public int physicalOrder;
        /// <summary>
        /// Read from and written to the definition only for LENGTH and AREA types; culturifyUnits
        /// may replace imperial codes with metric ones.
        /// </summary>
        public string units;  // units for LENGTH and AREA
        public string expression;
        public string linkTemplate;
        public int childRefLid;
        public string childRefParentKey;
        public string childRefChildKey;
        public string childRefChildLabel;
        public string autoIncPrefix;
        public string autoIncSuffix;
        public bool required;
        public string help;
        public bool hideFromPublic;
        public string defaultValue;

        public FieldDef(string def, int Index)
        {
            char[] cp = { '\u001E' };
            char[] fp = { '\u001F' };
            physicalOrder = Index;
            string[] fields = def.Split(fp);
            name = fields[0].Trim();
            // Type is upper-cased so the comparisons below against FieldTypes member names match
            // whatever the input case; FID and DATETIME are folded into NUMBER and DATE, so those
            // two names never survive parsing.
            type = fields.Length < 2 ? "TEXT" : fields[1].ToUpper();
            if (type == "FID") type = "NUMBER";
            if (type == "DATETIME") type = "DATE";
            displayLen = fields.Length < 3 ? 20 : Tools.atoi(fields[2]);
            decimalPlaces = fields.Length < 4 ? 1 : decimalPlaces = Tools.atoi(fields[3]);
            // The fifth part means something different for each type; for any type not listed it
            // is ignored, and getDef writes nothing there for such types.
            if (fields.Length >= 5)
            {
                if (type == FieldTypes.PICK.ToString() || type == FieldTypes.MULTIPICK.ToString())
                {
                    // Entries are not trimmed, so "a, b" gives "a" and " b"; getDef rejoins with
                    // commas, so an entry containing a comma would come back as two entries.
                    pickList = fields[4].Split(",".ToCharArray()); // split on commas
                }
                else if (type == FieldTypes.LOGSHEET.ToString())
                {
                    tableFields = fields[4].Split(",".ToCharArray()); // split on commas
                }
                else if (type == FieldTypes.LENGTH.ToString() || type == FieldTypes.AREA.ToString())
                {
                    units = fields[4].ToLower();
                }
                else if (type == FieldTypes.EXPRESSION.ToString())
                {
                    expression = fields[4];
                }
                else if (type == FieldTypes.EXPANDEDLINK.ToString())
                {
                    linkTemplate = fields[4];
                }
                else if (type == FieldTypes.SCADA.ToString())
                {
                    linkTemplate = fields[4];
                }
                else if (type == FieldTypes.CHILDREFS.ToString())
                {
                    string[] ss = fields[4].Split(cp);
                    childRefLid = Tools.atoi(ss[0]);
                    if (ss.Length >= 2) childRefChildKey = ss[1]; else childRefChildKey = "";
                    if (ss.Length >= 3) childRefParentKey = ss[2]; else childRefParentKey = "";
                    if (ss.Length >= 4) childRefChildLabel = ss[3]; else childRefChildLabel = "";
                }
                else if (type == FieldTypes.AUTOINC.ToString())
                {
                    string[] poss = fields[4].Split(cp);
                    autoIncPrefix = poss[0];
                    if (poss.Length >= 2) autoIncSuffix = poss[1]; else autoIncSuffix = "";
                }

            }
            if (fields.Length >= 6)
                displayOrder = Tools.atoi(fields[5]);
            else
                displayOrder = Index;
            // Any value other than exactly "1", including "true", leaves the field optional.
            if (fields.Length >= 7 && fields[6] == "1")
                required = true;
            else
                required = false;
            if (fields.Length >= 8) help = fields[7];
            // help and defaultValue stay null when their parts are absent; getDef replaces both
            // with empty strings on the object itself, and getJson does the same for help.
            if (fields.Length > 8) defaultValue = fields[8];
            if (fields.Length > 9 && fields[9] == "1") hideFromPublic = true;


        }

        /// <summary>
        /// Check for vraible forms of empty attachment field
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public string cleanVal(string val)
        {
            // Values for the field at physical index 0 are always passed through Tools.atoi and
            // returned as digits, before the type is checked, so an attachment value there is also
            // converted to a number.
            if (this.physicalOrder == 0)
                return Tools.atoi(val).ToString();
            // For ATTACH fields only a value wrapped as [[...]] is kept, and anything else becomes
            // ""; fields of other types return val unchanged.
            if (type == FieldTypes.ATTACH.ToString())
            {
                if (val.StartsWith("[[") && val.EndsWith("]]")) return val;
                return "";
            }

            return val;
        }



        /// <summary>
        /// Test a date string for validity and return a conformed version yyyy-mm-dd hh:mm:ss
        /// </summary>
        /// <returns></returns>
        public static string conformDate(string val)
        {
            string rtn;

            // Each component starts at -1, meaning absent; the output is built from the year
            // downward and stops at the first absent component, so "2021-03" is returned when no
            // day was found.
            int yearMod = -1, monthMod = -1, dayMod = -1, hourMod = -1, minuteMod = -1, secondMod = -1;
            string rest = "";
            if (val == "") return "";
            // A leading three-letter month abbreviation in any case selects the month-name form;
            // only the first three letters are checked, so "March" and "Mar" both give month 3.
            int spos = val.ToLower().IndexOf("jan");
            if (spos == 0) monthMod = 1;
            if (val.ToLower().IndexOf("feb") == 0) monthMod = 2;
            if (val.ToLower().IndexOf("mar") == 0) monthMod = 3;
            if (val.ToLower().IndexOf("apr") == 0) monthMod = 4;
            if (val.ToLower().IndexOf("may") == 0) monthMod = 5;
            if (val.ToLower().IndexOf("jun") == 0) monthMod = 6;
            if (val.ToLower().IndexOf("jul") == 0) monthMod = 7;
            if (val.ToLower().IndexOf("aug") == 0) monthMod = 8;
            if (val.ToLower().IndexOf("sep") == 0) monthMod = 9;
            if (val.ToLower().IndexOf("oct") == 0) monthMod = 10;
            if (val.ToLower().IndexOf("nov") == 0) monthMod = 11;
            if (val.ToLower().IndexOf("dec") == 0) monthMod = 12;

            if (monthMod > 0)
            {//mon [dd] [yyyy]
                rest = "";
                // Splitting on spaces and hyphens, "Mar 5 2021" gives day 5 and year 2021; "Mar
                // 2021" gives only year 2021; "Mar 5" gives day 5 and the current year. With one
                // part or more than three parts no year is set and the result is empty, and time
                // text is never read in this form.
                string[] parts = val.ToLower().Split(" -".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3)
                {
                    dayMod = Tools.atoi(parts[1]);
                    yearMod = Tools.atoi(parts[2]);
                }
                else if (parts.Length == 2)
                {
                    if (parts[1].Length == 4)
                        yearMod = Tools.atoi(parts[1]);
                    else
                    {
                        dayMod = Tools.atoi(parts[1]);
                        yearMod = DateTime.Now.Year;
                    }
                }
            }
            else
            {
                // Otherwise, text after the first space is held in rest as a time and the first
                // token is parsed as the date.
                spos = val.IndexOf(" ");
                if (spos > 0)
                {
                    rtn = val.Substring(0, spos).Trim();
                    rest = val.Substring(spos + 1).Trim();
                }
                else
                {
                    rtn = val;
                    rest = "";
                }

                spos = rtn.IndexOf("-");
                if (spos > 0)
                {//yyyy-mm-dd or mm-dd-yyyy
                    string[] parts = rtn.Split("-".ToCharArray());
                    for (int i = 0; i < parts.Length; i++)
                        parts[i] = parts[i].Trim();
                    // Three parts are resolved in order: a four-digit first part is yyyy-mm-dd,
                    // and a four-digit last part is mm-dd-yyyy. A first value over 12 is a
                    // two-digit year plus 2000 (21-3-5 gives 2021-03-05), and a last value over 12
                    // is mm-dd-yy plus 2000 (3-5-21 gives 2021-03-05). When all three values are
                    // 12 or less, "" is returned.
                    if (parts.Length == 3)
                    {
                        if (parts[0].Length == 4)
                        {
                            yearMod = Tools.atoi(parts[0]);
                            monthMod = Tools.atoi(parts[1]);
                            dayMod = Tools.atoi(parts[2]);
                        }
                        else if (parts[2].Length == 4)
                        {
                            yearMod = Tools.atoi(parts[2]);
                            monthMod = Tools.atoi(parts[0]);
                            dayMod = Tools.atoi(parts[1]);
                        }
                        else if (Tools.atoi(parts[0]) > 12)
                        {
                            yearMod = 2000 + Tools.atoi(parts[0]);
                            monthMod = Tools.atoi(parts[1]);
                            dayMod = Tools.atoi(parts[2]);
                        }
                        else if (Tools.atoi(parts[2]) > 12)
                        {
                            monthMod = Tools.atoi(parts[0]);
                            dayMod = Tools.atoi(parts[1]);
                            yearMod = Tools.atoi(parts[2]) + 2000;
                        }
                        else
                            return "";
                    }
                    else if (parts.Length == 2)
                    {//year-mon
                        // For two parts only yyyy-mm is accepted; for example, 2021-03 returns
                        // "2021-03".
                        if (parts[0].Length == 4)
                        {
                            yearMod = Tools.atoi(parts[0]);
                            monthMod = Tools.atoi(parts[1]);
                        }
                        else
                            return "";
                    }
                    else
                        return "";
                }
                else
                {//mm/dd/yyyy or mm/dd
                    spos = rtn.IndexOf('/');
                    if (spos > 0)
                    {

                        string[] parts = rtn.Split("/".ToCharArray());
                        for (int i = 0; i < parts.Length; i++)
                            parts[i] = parts[i].Trim();
                        if (parts.Length == 3)
                        {
                            if (parts[2].Length == 4)
                            {
                                yearMod = Tools.atoi(parts[2]);
                                monthMod = Tools.atoi(parts[0]);
                                dayMod = Tools.atoi(parts[1]);
                            }
                            else if (parts[2].Length == 2)
                            {
                                yearMod = Tools.atoi(parts[2]);
                                // Two-digit years pivot at 50: 3/5/99 becomes 1999-03-05, 3/5/21
                                // becomes 2021-03-05, and 50 itself maps to 2050.
                                if (yearMod > 50) yearMod = 1900 + yearMod; else yearMod = 2000 + yearMod;
                                monthMod = Tools.atoi(parts[0]);
                                dayMod = Tools.atoi(parts[1]);
                            }
                            else
                                return "";
                        }
                        else if (parts.Length == 2)
                        {//mon/day
                            // Month/day without a year takes the current year from the local
                            // clock.
                            yearMod = DateTime.Now.Year;
                            monthMod = Tools.atoi(parts[0]);
                            dayMod = Tools.atoi(parts[1]);
                        }
                        else
                            return "";
                    }
                    else if (rtn.Length == 4)
                    {//yyyy
                        // A bare four-character token is a year alone, so "2021" returns "2021".
                        yearMod = Tools.atoi(rtn);
                    }
                    else
                        return "";
                }
            }

            if (rest.Length > 0)
            {
                // rest is split on colons; "14:30" sets hour 14 and minute 30 and leaves seconds
                // absent, giving a result ending in " 14:30".
                string[] parts = rest.Split(":".ToCharArray());
                for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
                if (parts.Length >= 1) hourMod = Tools.atoi(parts[0]);
                if (parts.Length >= 2) minuteMod = Tools.atoi(parts[1]);
                if (parts.Length >= 3) secondMod = Tools.atoi(parts[2]);
            }

            rtn = "";
            // A missing year yields "", and a year under 1000 is rejected. A month over 12 or a
            // day over 31 rejects the whole value, while a missing month or day only shortens the
            // result.
            if (yearMod < 0) return rtn;
            if (yearMod < 1000) return "";
            rtn += yearMod.ToString();

            if (monthMod < 0) return rtn;
            if (monthMod > 12) return "";
            rtn += "-" + monthMod.ToString("00");

            if (dayMod < 0) return rtn;
            if (dayMod > 31) return "";
            rtn += "-" + dayMod.ToString("00");

            // Time parts are appended only after a complete date, each zero-padded to two digits,
            // stopping at the first absent one.
            if (hourMod < 0) return rtn;
            rtn += " " + hourMod.ToString("00");

            if (minuteMod < 0) return rtn;
            rtn += ":" + minuteMod.ToString("00");

            if (secondMod < 0) return rtn;
            rtn += ":" + secondMod.ToString("00");

            return rtn;
        }


        /// <summary>
        /// Change units to metric if country does not = US (or ""|null)
        /// </summary>
        /// <param name="countryCode"></param>
        public void culturifyUnits(string countryCode)
        {
            // A null, empty or "US" code keeps the stored units. Any other country code converts
            // the five listed imperial codes to metric and leaves every other value, including
            // metric ones, as it is; only the unit code changes.
            if (countryCode == "US" || countryCode == "" || countryCode == null) return;
            switch (units)
            {
                case "ft": units = "m"; break;
                case "mi": units = "km"; break;
                case "sqft": units = "sqm"; break;
                case "sqmi": units = "sqkm"; break;
                case "ac": units = "ha"; break;
            }
        }

        /// <summary>
        /// create a new fieldDef. Expects fldType to be 'TEXT', 'NUMBER', between the others. 
        /// </summary>
        /// <param name="Name">name of field</param>
        /// <param name="fldType">type of field:TEXT,NUMBER etc</param>
        /// <param name="len">lenth for table view</param>
        public FieldDef(string Name, string fldType, int len, int index)
        {
            // Unlike the parsing constructor, this one stores fldType exactly as given, with no
            // upper-casing or FID/DATETIME folding. It uses 2 decimal places instead of the parsed
            // default of 1, and the name passes through Tools.cleanTagName.
            name = Tools.cleanTagName(Name).Trim();
            type = fldType;
            displayLen = len;
            decimalPlaces = 2;
            displayOrder = index;
            physicalOrder = index;
        }

        public FieldDef()
        {

        }

        /// <summary>
        /// Create a vanilla field definition string for storage in SuperTable Definition or generation of GroupObjects
        /// </summary>
        /// <returns></returns>
        public string getDef()
        {
            char c = '\u001E';
            char fc = '\u001F';
            string def = this.name + fc + this.type + fc + this.displayLen + fc + this.decimalPlaces + fc;
            if ((this.type == FieldTypes.PICK.ToString() || this.type == FieldTypes.MULTIPICK.ToString()) && this.pickList != null)
            {
                for (int i = 0; i < this.pickList.Length; i++)
                {
                    if (i > 0)
                        def += ",";
                    def += this.pickList[i];
                }
            }
            if (this.type == FieldTypes.LOGSHEET.ToString() && this.tableFields != null)
            {
                for (int i = 0; i < this.tableFields.Length; i++)
                {
                    if (i > 0)
                        def += ",";
                    def += this.tableFields[i];
                }
            }
            if (this.type == FieldTypes.LENGTH.ToString() || this.type == FieldTypes.AREA.ToString())
            {
                def += this.units;
            }
            if (this.type == FieldTypes.EXPRESSION.ToString())
            {
                def += this.expression;
            }
            if (this.type == FieldTypes.EXPANDEDLINK.ToString())
            {
                def += this.linkTemplate;
            }
            if (this.type == FieldTypes.SCADA.ToString())
            {
                def += this.linkTemplate;
            }
            if (type == FieldTypes.CHILDREFS.ToString())
            {
                def += childRefLid.ToString() + c + childRefChildKey + c + childRefParentKey + c + childRefChildLabel;
            }
            if (this.type == FieldTypes.AUTOINC.ToString())
            {
                def += autoIncPrefix + c + autoIncSuffix;
            }

            def += fc.ToString() + displayOrder + fc + (required ? "1" : "0");
            // Null help and defaultValue are replaced on this object, not only in the output, so
            // calling getDef changes those fields from null to empty.
            if (help == null) help = "";
            def += fc + help;
            if (defaultValue == null) defaultValue = "";
            def += fc + defaultValue;
            def += fc + (hideFromPublic ? "1" : "0");
            return def;
        }


        /// <summary>
        /// Returns a copy of the FieldDef
        /// </summary>
        /// <returns></returns>
        public FieldDef clone()
        {
            // Copies by serializing and re-parsing, so only values carried by getDef survive.
            // sortIndex is not copied, a type given through the four-argument constructor is
            // upper-cased and folded, and list or text settings that do not belong to the type are
            // dropped.
            return new FieldDef(getDef(), this.physicalOrder);
        }

        /// <summary>
        /// Returns a json string of the FieldDef
        /// </summary>
        /// <returns></returns>
        public string getJson()
        {
            // The JSON is assembled by hand. The name, list entries, expression, links, child-ref
            // strings, affixes and help go through Tools.cleanForJson, while type and units are
            // inserted as stored. fldIndex carries physicalOrder, and displayOrder is not
            // included.
            string rtn = "{\"name\":\"" + Tools.cleanForJson(name) + "\",\"type\":\"" + type + "\",\"len\":" + displayLen.ToString() + ",\"dec\":" + decimalPlaces.ToString() + ",\"fldIndex\":" + physicalOrder.ToString();
            rtn += ",\"required\":" + this.required.ToString().ToLower();
            // pick and tableFields are always emitted, as empty arrays when the type does not use
            // them or the list is null, so both keys are present for every field.
            rtn += ",\"pick\":[";
            if ((this.type == FieldTypes.PICK.ToString() || this.type == FieldTypes.MULTIPICK.ToString()) && this.pickList != null)
            {
                for (int i = 0; i < this.pickList.Length; i++)
                {
                    if (i > 0)
                        rtn += ",";
                    rtn += "\"" + Tools.cleanForJson(this.pickList[i]) + "\"";
                }
            }
            rtn += "]";
            rtn += ",\"tableFields\":[";
            if (this.type == FieldTypes.LOGSHEET.ToString() && this.tableFields != null)
            {
                for (int i = 0; i < this.tableFields.Length; i++)
                {
                    if (i > 0)
                        rtn += ",";
                    rtn += "\"" + Tools.cleanForJson(this.tableFields[i]) + "\"";
                }
            }
            rtn += "]";
            // The remaining type-specific keys appear only for their own type; EXPANDEDLINK and
            // SCADA both emit their template under the same link key.
            if (this.type == FieldTypes.LENGTH.ToString() || this.type == FieldTypes.AREA.ToString())
            {
                rtn += ",\"units\":\"" + this.units + "\"";
            }
            if (this.type == FieldTypes.EXPRESSION.ToString())
            {
                rtn += ",\"exp\":\"" + Tools.cleanForJson(this.expression) + "\"";
            }
            if (this.type == FieldTypes.EXPANDEDLINK.ToString())
            {
                rtn += ",\"link\":\"" + Tools.cleanForJson(this.linkTemplate) + "\"";
            }
            if (this.type == FieldTypes.SCADA.ToString())
            {
                rtn += ",\"link\":\"" + Tools.cleanForJson(this.linkTemplate) + "\"";
            }
            if (type == FieldTypes.CHILDREFS.ToString())
            {
                rtn += ",\"childRefLid\":" + childRefLid;
                rtn += ",\"childRefChildKey\":\"" + Tools.cleanForJson(childRefChildKey) + "\"";
                rtn += ",\"childRefParentKey\":\"" + Tools.cleanForJson(childRefParentKey) + "\"";
                rtn += ",\"childRefChildLabel\":\"" + Tools.cleanForJson(childRefChildLabel) + "\"";
            }
            if (this.type == FieldTypes.AUTOINC.ToString())
            {
                rtn += ",\"autoIncPrefix\":\"" + Tools.cleanForJson(autoIncPrefix) + "\"";
                rtn += ",\"autoIncSuffix\":\"" + Tools.cleanForJson(autoIncSuffix) + "\"";
            }

            if (help == null) help = "";
            rtn += ",\"help\":\"" + Tools.cleanForJson(help) + "\"";
            rtn += ",\"defaultVal\":\"" + Tools.cleanForJson(defaultValue) + "\"";
            rtn += ",\"hidePub\":" + (hideFromPublic ? "true" : "false");
            rtn += "}";
            return rtn;
        }
    }
    /// <summary>
    /// Class to sort field definitions by IndexOrder
    /// </summary>
    public class FieldDisplaySorter : IComparer
    {
        /// <summary>
        /// Orders by displayOrder ascending, for non-generic sorts such as ArrayList.Sort; both
        /// arguments must be FieldDef instances, or the cast throws InvalidCastException. Equal
        /// displayOrder values compare as 0, so this comparer does not fix their relative order.
        /// </summary>
        public int Compare(Object x, Object y)
        {
            FieldDef o1 = (FieldDef)x;
            FieldDef o2 = (FieldDef)y;
            return o1.displayOrder.CompareTo(o2.displayOrder);
        }
    }
}
