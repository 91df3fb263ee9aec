namespace Tekla.Technology.Licenses.Service.Dialogs
{
    /// <summary>
    /// Mirrors the common file dialog options so that view models can describe a dialog without
    /// using Win32 types. ShowOpenFileDialog copies these values into a
    /// Microsoft.Win32.OpenFileDialog before showing it. It writes FileName and FileNames back only
    /// when the user confirms, so after a cancel both keep the values the caller set. Multiselect
    /// comes from IOpenFileDialog. FileNames is filled by the service and is not read by it.
    /// </summary>
    public interface IFileDialog
    {
        ////Summary:
        ////    Gets or sets a value indicating whether the dialog box automatically adds
        ////    an extension to a file name if the user omits the extension.
        ////
        ////Returns:
        ////    true if the dialog box adds an extension to a file name if the user omits
        ////    the extension; otherwise, false. The default value is true.
        bool AddExtension { get; set; }
        //
        // Summary:
        //     Gets or sets a value indicating whether the dialog box displays a warning
        //     if the user specifies a file name that does not exist.
        //
        // Returns:
        //     true if the dialog box displays a warning when the user specifies a file
        //     name that does not exist; otherwise, false.
        bool CheckFileExists { get; set; }
        //
        // Summary:
        //     Gets or sets a value indicating whether the dialog box displays a warning
        //     if the user specifies a path that does not exist.
        //
        // Returns:
        //     true if the dialog box displays a warning when the user specifies a path
        //     that does not exist; otherwise, false.
        bool CheckPathExists { get; set; }
        //
        // Summary:
        //     Gets or sets the default file name extension.
        //
        // Returns:
        //     The default file name extension. The return value does not include the period.
        string DefaultExt { get; set; }
        //
        // Summary:
        //     Gets or sets a file name.
        //
        // Returns:
        //     A string containing the file name; or, string.Empty if there is no file
        //     name.
        string FileName { get; set; }
        //
        // Summary:
        //     Gets the file names of all selected files in the dialog box.
        //
        // Returns:
        //     An array of the file names.
        string[] FileNames { get; set; }
        //
        // Summary:
        //     Gets or sets a file name extension filter.
        //
        // Returns:
        //     A string that contains the file name extension filter (for example, OpenFileDialog
        //     or SaveFileDialog) or string.Empty if none is specified.
        string Filter { get; set; }
        //
        // Summary:
        //     Gets or sets the initial directory displayed by the file dialog box.
        //
        // Returns:
        //     The directory path. This may be an absolute path or a path relative to the
        //     current working directory. If not specified, the value defaults to the last
        //     directory selected by the user. If the user has not selected any file via
        //     a dialog box in the process, the default value is the current working directory.
        string InitialDirectory { get; set; }
        //
        // Summary:
        //     Gets or sets the file dialog box title.
        //
        // Returns:
        //     The file dialog box's title. If it is set to null or an empty string (""),
        //     the system uses the default title ("Open" under Windows) for the dialog box.
        string Title { get; set; }

    }
}
