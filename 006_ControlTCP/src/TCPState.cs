using System.Net.Sockets;
using ControlTCP.Models;
using MvvmHelpers;
using MvvmHelpers.Commands;
using Xamarin.Forms;

namespace ControlTCP
{
    /// <summary>
    /// Link status; only two states are tracked, with no intermediate connecting state.
    /// </summary>
    public enum TCPState
    {
        Connected,
        Disconnected
    }

    
}
