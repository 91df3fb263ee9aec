/*
 * A list box item that runs its bound ItemCommand, passing ItemCommandParameter, when Enter is
 * pressed on it, after the base key handling. Each dependency property is registered on this type
 * and backs one of the CLR wrappers below. IsDefault is only stored and is never read by this
 * class.
 */
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;

namespace Tekla.Technology.Licenses.LicenseBorrowTool
{
    public class ListBoxItemEx : ListBoxItem
    {
        public static readonly DependencyProperty ItemCommandProperty =
            DependencyProperty.Register("ItemCommand", typeof(ICommand), typeof(ListBoxItemEx));

        public static readonly DependencyProperty ItemCommandParameterProperty =
            DependencyProperty.Register("ItemCommandParameter", typeof(object), typeof(ListBoxItemEx));

        public static readonly DependencyProperty IsDefaultProperty =
            DependencyProperty.Register("IsDefault", typeof(bool), typeof(ListBoxItemEx));

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Key.Enter and Key.Return share one enum value, so both tests match the same key.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // With no command bound, pressing Enter does nothing beyond the base handling.
                if (ItemCommand != null)
                    ItemCommand.Execute(ItemCommandParameter);
            }
        }

        public ICommand ItemCommand
        {
            get { return (ICommand)GetValue(ItemCommandProperty); }
            set { SetValue(ItemCommandProperty, value); }
        }

        public object ItemCommandParameter
        {
            get { return GetValue(ItemCommandParameterProperty); }
            set { SetValue(ItemCommandParameterProperty, value); }
        }

        public bool IsDefault
        {
            // Registered without metadata, so the value reads false until it is set.
            get { return (bool)GetValue(IsDefaultProperty); }
            set { SetValue(IsDefaultProperty, value); }
        }
    }
}
