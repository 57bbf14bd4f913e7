/*
 * Holds a field name and a value for a form edit, either given directly or parsed from a
 * "name:value" tag.
 */
namespace NorvoRo
{
    public class FormEdit
    {
        public string fieldName;
        public string value;

        public FormEdit(string FieldName, string Value)
        {
            fieldName = FieldName;
            value = Value;
        }

        public FormEdit(string tag)
        {
            int i = tag.IndexOf(":");
            // The split happens only at a first colon after at least one character, so "a:b:c"
            // gives name "a" and value "b:c".
            if (i > 0)
            {
                fieldName = tag.Substring(0, i);
                value = tag.Substring(i + 1);
            }
            else
            {
                fieldName = "_?_";
                value = "";
            }
        }
    }
}
