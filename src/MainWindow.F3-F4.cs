/*
 * Holds a dialog window together with its room audio editor, owner and room, and provides click
 * handlers that close the dialog or move focus to the editor's Application member.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaroNia
{
    public partial class MainWindow
    {
        private sealed class RoomAudioEditorDialog
        {
            public Window Dialog;
            public RoomAudioEditor Editor;
            public MainWindow Owner;
            public RoomDto Room;

            public void OnCloseClick(object sender, RoutedEventArgs e)
            {
                Dialog.Close();
            }

            public void OnFocusApplicationClick(object sender, RoutedEventArgs e)
            {
                Editor.Application.Focus();
            }
        }
    }
}
