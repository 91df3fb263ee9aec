/*
 * Holds the options of an open file dialog as plain settable properties, with their starting
 * values set in the constructor.
 */
namespace Tekla.Technology.Licenses.Service.Dialogs
{
    /// <summary>
    /// Describes an open file dialog for DialogService.ShowOpenFileDialog, with the defaults that
    /// IFileDialog gives.
    /// </summary>
    public class OpenFileDialogViewModel : IOpenFileDialog
    {
        /// <summary>
        /// Strings start empty rather than null and FileNames as an empty array; CheckFileExists,
        /// CheckPathExists and Multiselect stay false, and AddExtension starts true.
        /// </summary>
        public OpenFileDialogViewModel()
        {
            AddExtension = true;
            DefaultExt = string.Empty;
            FileName = string.Empty;
            FileNames = new string[0];
            Filter = string.Empty;
            InitialDirectory = string.Empty;
            Title = string.Empty;
        }

        public bool AddExtension { get; set; }
        public bool CheckFileExists { get; set; }
        public bool CheckPathExists { get; set; }
        public string DefaultExt { get; set; }
        public string FileName { get; set; }
        public string[] FileNames { get; set; }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string Title { get; set; }
        public bool Multiselect { get; set; }
    }
}
