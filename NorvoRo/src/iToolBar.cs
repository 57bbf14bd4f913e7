/*
 * Contract to show a form using a stack layout, title label and bar layout, and to close it.
 */
using System.IO.Compression;

namespace NorvoRo
{
    public interface iToolBar
    {
        void ShowForm(MainPage mainPage, Microsoft.Maui.Controls.StackLayout form, Microsoft.Maui.Controls.Label title, Microsoft.Maui.Controls.AbsoluteLayout bar);
        void Close();
    }
}
