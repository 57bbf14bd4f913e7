using Microsoft.Maui.Controls;

namespace NorvoRo
{
    /// <summary>
    /// Read-only form control for an AREA field: the entity's area in the field's units, as
    /// Geom.getArea gives it; written on a new or re-edited feature, whose record is rewritten.
    /// </summary>
    public class AreaControl : LengthControl
    {
        public AreaControl(FeatureForm form, StackLayout parent, FieldDef fld, Ent E)
            : base(parent, fld, Geom.getArea(E, fld.units))
        {
        }
    }
}
