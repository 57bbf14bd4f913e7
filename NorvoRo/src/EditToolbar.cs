/*
 * Declares an EditToolbar class whose constructor does nothing.
 */
namespace NorvoRo
{
    class EditToolbar
    {
        public EditToolbar()
        {
        }
    }
}
