/*
 * Declares the handler signature for events that carry PositionRoutedEventArgs.
 */
namespace PelteLix
{
    public delegate void PositionRoutedEventHandler(object sender, PositionRoutedEventArgs e);  
}
