/*
 * Small lookup helpers for the main window: one fetches a brush from the window's resources by
 * key, and one checks whether a docked panel is showing.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcasterPro.Audio;
using BroadcasterPro.Models;
using BroadcasterPro.Services;
using Microsoft.Win32;

namespace BroadcasterPro
{
    public partial class MainWindow
    {
        private Brush ResourceBrush(string k) => (Brush)FindResource(k);
        /// <summary>
        /// Returns false when no panel matches the key, and also when the panel is hidden or
        /// collapsed.
        /// </summary>
        private bool IsDockPanelVisible(string key) { var b = GetDockPanel(key); return b != null && b.Visibility == Visibility.Visible; }
    }
}
