namespace Tekla.Technology.Licenses.Service.Dialogs
{
    //
    // Summary:
    //     Represents a common dialog box that prompts the user for the name of an existing
    //     file.
    public interface IOpenFileDialog : IFileDialog
    {

        //
        // Summary:
        //     Gets or sets a value indicating whether the dialog box allows multiple files
        //     to be selected.
        //
        // Returns:
        //     The default value is false.
        bool Multiselect { get; set; }
    }
}
