/*
 * Declares a generic routed-event handler typed by its RoutedEventArgs subclass.
 */
using System.Windows;

namespace PelteLix
{
    

    public delegate void RoutedEventHandler<TRoutedEventArgs>(
		object sender,
        TRoutedEventArgs e)
        where TRoutedEventArgs : RoutedEventArgs;
}
