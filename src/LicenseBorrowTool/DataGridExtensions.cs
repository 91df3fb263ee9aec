/*
 * Attached properties that let XAML give a DataGrid's columns a data context and track whether the
 * grid is editing a cell. Setting DataContextForColumns on a grid copies the value into the
 * DataContext of each column the grid already has, which works because the static constructor
 * registers DataContext on DataGridColumn. Turning ProcessIsInEditMode on hooks the grid's edit
 * events, and these set the read-only IsInEditMode flag to true when an edit begins and to false
 * when a cell edit ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
	/// <summary>
	/// Provides additional properties to the DataGrid control
	/// </summary>
	public class DataGridExtensions
	{
		public static readonly DependencyProperty DataContextForColumnsProperty =
			DependencyProperty.RegisterAttached( 
				"DataContextForColumns", 
				typeof( object ), 
				typeof( DataGridExtensions ),
                    new UIPropertyMetadata(new PropertyChangedCallback(OnDataContextChanged)));

		/// <summary>
		/// The key is private, so only the edit handlers below can write IsInEditMode; bindings see
		/// only the read-only IsInEditModeProperty.
		/// </summary>
		private static readonly DependencyPropertyKey IsInEditModePropertyKey =
			DependencyProperty.RegisterAttachedReadOnly(
				"IsInEditMode",
				typeof( bool ),
				typeof( DataGridExtensions ),
				new UIPropertyMetadata( false ) );

		public static readonly DependencyProperty IsInEditModeProperty = IsInEditModePropertyKey.DependencyProperty;

		public static readonly DependencyProperty ProcessIsInEditModeProperty =
			DependencyProperty.RegisterAttached(
				"ProcessIsInEditMode",
				typeof( bool ),
				typeof( DataGridExtensions ),
				new FrameworkPropertyMetadata( false, ( d, e ) =>
					{
						var dataGrid = d as DataGrid;
						if( dataGrid == null )
							throw new InvalidOperationException( "ProcessIsInEditMode can only be used with instances of the DataGrid-class" );

						// WPF runs this callback only when the value changes, so setting true
						// again does not attach the handlers twice.
						if( ( bool )e.NewValue )
						{
							dataGrid.BeginningEdit += dataGrid_BeginningEdit;
							dataGrid.CellEditEnding += dataGrid_CellEditEnding;
						}
						else
						{
							dataGrid.BeginningEdit -= dataGrid_BeginningEdit;
							dataGrid.CellEditEnding -= dataGrid_CellEditEnding;
						}
					} ) );

		static DataGridExtensions()
		{
			// Columns are not in the visual tree and do not inherit DataContext; adding
			// DataGridColumn as an owner lets each column hold a DataContext value that is set
			// directly on it.
			FrameworkElement.DataContextProperty.AddOwner(typeof(DataGridColumn));
		}
        
		public static object GetDataContextForColumns( DependencyObject obj )
		{
			return obj.GetValue( DataContextForColumnsProperty );
		}
        
		public static void SetDataContextForColumns( DependencyObject obj, object value )
		{
			obj.SetValue( DataContextForColumnsProperty, value );
		}
        
        private static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DataGrid grid = d as DataGrid;

            if (grid == null)
                return;

            // Only the columns present at this moment get the value; a column added later keeps
            // its own DataContext until the attached value changes again.
            foreach (var item in grid.Columns)
                item.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
        }
        
		public static bool GetIsInEditMode( DataGrid dataGrid )
		{
			return ( bool )dataGrid.GetValue( IsInEditModeProperty );
		}

		private static void SetIsInEditMode( DataGrid dataGrid, bool value )
		{
			dataGrid.SetValue( IsInEditModePropertyKey, value );
		}

		public static bool GetProcessIsInEditMode( DataGrid dataGrid )
		{
			return ( bool )dataGrid.GetValue( ProcessIsInEditModeProperty );
		}

		public static void SetProcessIsInEditMode( DataGrid dataGrid, bool value )
		{
			dataGrid.SetValue( ProcessIsInEditModeProperty, value );
		}

		private static void dataGrid_CellEditEnding( object sender, DataGridCellEditEndingEventArgs e )
		{
			SetIsInEditMode( ( DataGrid )sender, false );
		}

		private static void dataGrid_BeginningEdit( object sender, DataGridBeginningEditEventArgs e )
		{
			SetIsInEditMode( ( DataGrid )sender, true );
		}
	}
}
