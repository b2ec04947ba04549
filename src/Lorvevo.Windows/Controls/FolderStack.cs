using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Lorvevo.Models;

namespace Lorvevo.Windows.Controls
{
    /// <summary>
    /// Raised by the breadcrumb when one of its folders is clicked.
    /// </summary>
    public class FolderTappedEventArgs : EventArgs
    {
        public FolderTappedEventArgs(NavigationFolder folder)
        {
            Folder = folder;
        }

        public NavigationFolder Folder { get; }
    }

    /// <summary>
    /// Breadcrumb of the album picker: shows its NavigationFolder items, and a click on a button of
    /// an item runs TappedCommand with that folder in a FolderTappedEventArgs.
    /// </summary>
    public class FolderStack : ItemsControl
    {
        public static readonly DependencyProperty TappedCommandProperty =
            DependencyProperty.Register(nameof(TappedCommand), typeof(ICommand), typeof(FolderStack));

        public ICommand TappedCommand
        {
            get { return (ICommand)GetValue(TappedCommandProperty); }
            set { SetValue(TappedCommandProperty, value); }
        }

        public FolderStack()
        {
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
        }

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is NavigationFolder folder)
            {
                TappedCommand?.Execute(new FolderTappedEventArgs(folder));
            }
        }
    }
}
