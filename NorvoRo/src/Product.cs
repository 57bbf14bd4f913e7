/*
 * Declares a string callback delegate and enums of products, field types and form names; each enum
 * member's integer value follows its declared order.
 */
namespace NorvoRo
{
    public delegate void PickListCallBack(string val);
    public enum Product
    {
        GarroTor,
        Subsurface
    };

    public enum FieldTypes
    {
   	    TEXT, NUMBER, DATE, PICK, LOG, ATTACH, LENGTH, AREA, EXPRESSION, CENTROID, EXPANDEDLINK, CREATEBY, CREATEDATE, 
	    EDITBY, EDITDATE, CHILDREFS, AUTOINC, LOGSHEET, SCADA, MULTIPICK
    };

    public enum FormNames
    {
        None, Restore, MainMenu, MapList, Deny, Gps
    };
}
