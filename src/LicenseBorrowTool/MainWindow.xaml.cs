/*
 * Code-behind for the main window: it shapes how its data grids edit, runs the keyboard and mouse
 * flow of popup drop-down lists, and saves settings on close. The parts are found by name: a
 * toggle button named X owns popup X_Popup, whose list box is X_Popup_ListBox. The list box is
 * disabled while its popup is closed. A click or Enter on the button enables it, and focus then
 * moves to its selected item. Row edits are committed when the current cell changes or the
 * selection empties, and cancelled on Escape or on a button click inside the grid.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Tekla.Technology.Licenses.LicenseBorrowTool.Properties;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            try
            {
                // The class handler applies to every DatePicker, and it is registered before the
                // XAML loads, so each picker in this window has its watermark replaced when it
                // loads.
                EventManager.RegisterClassHandler(typeof(DatePicker), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnDatePickerLoaded));
                InitializeComponent();
            }
            catch
            {
                // If construction throws, the splash screen is closed over one second and the
                // reference is cleared; the exception is swallowed.
                if (App.LbtSplashScreen != null)
                {
                    App.LbtSplashScreen.Close(TimeSpan.FromSeconds(1));
                    App.LbtSplashScreen = null;
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Writes the user settings to storage, including the Server value that
            // ConnectToServerViewModel reads when it starts.
            Settings.Default.Save();
        }

        private void DataGridCurrentCellChanged(object sender, EventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid != null)
            {
                // When the attached edit-mode flag is set, the row being edited is committed
                // first, and then an edit begins on the new current cell, so moving between cells
                // keeps the current cell in edit mode.
                if (DataGridExtensions.GetIsInEditMode(grid))
                {
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                grid.BeginEdit();
            }
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataGrid grid = e.Source as DataGrid;
            if (grid != null)
            {
                // Once no cells are selected, any pending row edit is committed rather than left
                // open.
                if (grid.SelectedCells == null || grid.SelectedCells.Count == 0)
                {
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
            }
        }

        /// <summary>
        /// Searches the visual tree depth first. Each child is tested, and if it is not a T its
        /// whole subtree is searched before the next sibling, so the first match in that order is
        /// returned. The start node itself is not tested. Returns null for a null start or when
        /// nothing matches.
        /// </summary>
        private static T GetChildOfType<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj == null)
            {
                return null;
            }

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                T result = (child as T) ?? GetChildOfType<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private void OnDatePickerLoaded(object sender, RoutedEventArgs e)
        {
            DatePicker datePicker = sender as DatePicker;
            if (datePicker == null)
            {
                return;
            }

            // The text box and its template parts only exist once the template is applied, which
            // is why this runs on Loaded. If any part is missing, the default watermark stays.
            DatePickerTextBox textBox = GetChildOfType<DatePickerTextBox>(datePicker);
            if (textBox == null)
            {
                return;
            }

            ContentControl watermark = textBox.Template.FindName("PART_Watermark", textBox) as ContentControl;
            if (watermark == null)
            {
                return;
            }

            watermark.Content = ResourceStrings.GetCode("UICode_", "Select a date");
        }

        private void DataGrid_Initialized(object sender, EventArgs e)
        {
            DataGrid grid = sender as DataGrid;
            if (grid != null)
            {
                // Setting DataContext to null and back to the same object makes every binding in
                // the grid evaluate again against it.
                object context = grid.DataContext;
                grid.DataContext = null;
                grid.DataContext = context;
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            // The sender is assumed to be a ListBox. Its popup is looked up in the list box's name
            // scope and closed as soon as an item is selected.
            Popup popup = listBox.FindName("PART_Popup") as Popup;
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }

        private void DataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DataGrid grid = sender as DataGrid;
                // Escape cancels the whole row only while an edit is open. Marking the key handled
                // stops it from routing any further.
                if (grid != null && DataGridExtensions.GetIsInEditMode(grid))
                {
                    grid.CancelEdit(DataGridEditingUnit.Row);
                    e.Handled = true;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Walks up the visual tree from the clicked element to the enclosing DataGrid. For
                // a click outside any grid, element ends as null and nothing happens.
                DependencyObject element = e.OriginalSource as DependencyObject;
                while (element != null && !(element is DataGrid))
                {
                    element = VisualTreeHelper.GetParent(element);
                }

                DataGrid grid = element as DataGrid;
                if (grid != null && DataGridExtensions.GetIsInEditMode(grid))
                {
                    // Discards the pending row edit of that grid. Any exception is swallowed, so
                    // the click handler never throws.
                    grid.CancelEdit(DataGridEditingUnit.Row);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scrolling first gives the selected item a chance to get a container. With no selection,
        /// no container or a disabled item, focus falls back to the list box itself.
        /// </summary>
        private static void FocusSelectedItem(ListBox listBox)
        {
            if (listBox.SelectedIndex >= 0)
            {
                listBox.ScrollIntoView(listBox.Items[listBox.SelectedIndex]);
                ListBoxItem item = listBox.ItemContainerGenerator.ContainerFromIndex(listBox.SelectedIndex) as ListBoxItem;
                if (item != null && item.IsEnabled)
                {
                    item.Focus();
                    return;
                }
            }
            listBox.Focus();
        }

        private void PART_Popup_Opened(object sender, EventArgs e)
        {
            Popup popup = sender as Popup;
            if (popup != null)
            {
                ListBox listBox = popup.FindName(popup.Name + "_ListBox") as ListBox;
                if (listBox != null)
                {
                    // When the popup opens, keyboard focus moves into the list at its selected
                    // item.
                    FocusSelectedItem(listBox);
                }
            }
        }

        private void PART_Popup_KeyUp(object sender, KeyEventArgs e)
        {
            // Enter closes the popup and disables its list box. Handled stays false, so the key
            // keeps routing to other handlers.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                Popup popup = sender as Popup;
                if (popup != null)
                {
                    popup.IsOpen = false;
                    ListBox listBox = popup.FindName(popup.Name + "_ListBox") as ListBox;
                    if (listBox != null)
                    {
                        listBox.IsEnabled = false;
                    }
                }
                e.Handled = false;
            }
        }

        private void PART_Popup_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Popup popup = sender as Popup;
            if (popup != null)
            {
                popup.IsOpen = false;
            }
            // Any left-button release on the popup closes it, and the event is left unhandled so
            // it keeps routing.
            e.Handled = false;
        }

        private void PART_Button_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ToggleButton button = sender as ToggleButton;
                if (button != null)
                {
                    Popup popup = button.FindName(button.Name + "_Popup") as Popup;
                    if (popup != null)
                    {
                        // Escape on the button closes the popup and gives focus back to the
                        // button.
                        popup.IsOpen = false;
                        button.Focus();
                    }
                }
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                ToggleButton button = sender as ToggleButton;
                if (button != null)
                {
                    Popup popup = button.FindName(button.Name + "_Popup") as Popup;
                    if (popup != null)
                    {
                        ListBox listBox = popup.FindName(popup.Name + "_ListBox") as ListBox;
                        if (listBox != null)
                        {
                            // Enter on the button enables the list and moves focus into it at the
                            // selected item. The key is marked handled so it routes no further.
                            e.Handled = true;
                            listBox.IsEnabled = true;
                            FocusSelectedItem(listBox);
                        }
                    }
                }
            }
        }

        private void PART_Popup_Closed(object sender, EventArgs e)
        {
            Popup popup = sender as Popup;
            if (popup != null)
            {
                ListBox listBox = popup.FindName(popup.Name + "_ListBox") as ListBox;
                if (listBox != null)
                {
                    // A disabled list box cannot take focus, so it stays out of keyboard
                    // navigation until the button enables it again.
                    listBox.IsEnabled = false;
                }
            }
        }

        private void PART_Button_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ToggleButton button = sender as ToggleButton;
            if (button != null)
            {
                Popup popup = button.FindName(button.Name + "_Popup") as Popup;
                if (popup != null)
                {
                    ListBox listBox = popup.FindName(popup.Name + "_ListBox") as ListBox;
                    if (listBox != null)
                    {
                        // This preview runs before the toggle button handles the release itself,
                        // so the list box is already enabled when the click is processed.
                        listBox.IsEnabled = true;
                    }
                }
            }
        }

        private void ActivatedLicensesDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            e.Column.Width = DataGridLength.SizeToCells;
            double cellsWidth = e.Column.ActualWidth;
            e.Column.Width = DataGridLength.SizeToHeader;
            if (cellsWidth > e.Column.ActualWidth)
            {
                e.Column.Width = DataGridLength.SizeToCells;
            }
            // The column ends on Auto, which sizes it to the larger of its header and its cells,
            // so its width follows the edited value.
            e.Column.Width = DataGridLength.Auto;
        }

        private void ActivatedLicensesDataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!e.Row.IsEnabled)
            {
                // A disabled row never enters edit mode; cancelling here stops the edit before any
                // cell editor appears.
                e.Cancel = true;
            }
        }
    }
}
