using System.Net.Sockets;
using ControlTCP.Models;
using MvvmHelpers;
using MvvmHelpers.Commands;
using Xamarin.Forms;

namespace ControlTCP
{
    /// <summary>
    /// Link status: Idle until the first connect, with no intermediate connecting state.
    /// </summary>
    public enum TCPState
    {
        Idle,
        Connected,
        Disconnected
    }

    
}
