/*
 * Fills the about box with the program's title and the running assembly's version; the title comes
 * from key UITitleCode_LicenseBorrowTool in the current language, or else the English text given.
 */
using System.Reflection;
using System.Windows;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    /// <summary>
    /// Shows the program's title and version.
    /// </summary>
    public partial class AboutBoxWindow : Window
    {
        public AboutBoxWindow(Window owner)
        {
            InitializeComponent();
            Owner = owner;
            string title = ResourceStrings.GetCode("UITitleCode_", "License Borrow Tool");
            Title = title;
            productTextBlock.Text = title;
            versionTextBlock.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
