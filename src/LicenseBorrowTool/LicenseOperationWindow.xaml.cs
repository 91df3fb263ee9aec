// File: LicenseOperationWindow.xaml.cs
// Project: LicenseBorrowTool

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Tekla.Technology.Licenses.LicenseBorrowTool.ViewModel;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    public partial class LicenseOperationWindow
    {
        public LicenseOperationWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// While the view model does not let the window close, the close is cancelled and the view
        /// model tells the user why.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            ViewModelBase viewModel = DataContext as ViewModelBase;
            if (viewModel != null && !viewModel.CanExecuteClosing())
            {
                e.Cancel = true;
                viewModel.CancelClosing();
            }
        }

        /// <summary>
        /// Finds the row of the clicked button by walking up the visual tree, because the button
        /// sits inside a cell template. Clicks outside any row change nothing.
        /// </summary>
        private void ShowRowDetailsToggleButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                //Get button in cell and get row from button's parent cell presenter style
                DependencyObject dep = (DependencyObject)e.OriginalSource;

                while ((dep != null) && !(dep is DataGridRow))
                {
                    dep = VisualTreeHelper.GetParent(dep);
                }

                // Only when the click is inside a row
                if (dep != null && dep is DataGridRow)
                {
                    var row = (DataGridRow)dep;
                    row.DetailsVisibility = row.DetailsVisibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.Print(ex.Message);
            }
        }
        /// <summary>
        /// Animates the bar over one second to the value held in Tag, so it does not jump to the
        /// new bound value. A Tag that is not a double is ignored.
        /// </summary>
        private void ProgressBarTargetUpdated(object sender, DataTransferEventArgs e)
        {
            var progressBar = sender as ProgressBar;
            if (progressBar != null && progressBar.Tag is double)
            {
                var duration = new Duration(TimeSpan.FromSeconds(1));
                var doubleanimation = new DoubleAnimation((double)progressBar.Tag, duration);
                progressBar.BeginAnimation(RangeBase.ValueProperty, doubleanimation);
            }
        }

        private void ProgressBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var progressBar = sender as ProgressBar;

            // Start progressbar fade out animation when it reaches 100%
            if (e.NewValue == progressBar.Maximum)
            {
                var duration = new Duration(TimeSpan.FromSeconds(0.5));
                // HoldEnd keeps the opacity at zero after the fade, so the bar stays hidden until
                // another opacity animation replaces this one.
                var doubleanimation = new DoubleAnimation(1, 0, duration, FillBehavior.HoldEnd);
                progressBar.BeginAnimation(OpacityProperty, doubleanimation);
            }
        }
    }
}
